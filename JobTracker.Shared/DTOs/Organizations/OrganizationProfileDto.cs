/*
 * Full organization profile: contact details, logo and document logo versions, primary and postal
 * addresses, and creation and update times.
 */
using JobTracker.Shared.DTOs.Addresses;

namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationProfileDto
{
    public Guid OrganizationId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? ContactEmail { get; init; }
    public string? Phone { get; init; }
    public string? Mobile { get; init; }
    public string? Fax { get; init; }
    public string? WebsiteUrl { get; init; }
    public string? LogoImageVersion { get; init; }
    public string? DocumentLogoVersion { get; init; }
    /// <summary>
    /// PrimaryAddress defaults to a new OrganizationAddressDto, so it is not null unless explicitly
    /// set to null.
    /// </summary>
    public OrganizationAddressDto PrimaryAddress { get; init; } = new();
    public AddressDetailsDto? PrimaryAddressDetails { get; init; }
    /// <summary>
    /// The postal address is kept as free text plus optional structured details, and
    /// PostalAddressSameAsPrimary is a separate flag beside them.
    /// </summary>
    public string? PostalAddress { get; init; }
    public AddressDetailsDto? PostalAddressDetails { get; init; }
    public bool PostalAddressSameAsPrimary { get; init; }
    public DateTime CreatedUtc { get; init; }
    public DateTime UpdatedUtc { get; init; }
}
