/*
 * Describes addresses and address lookups for an organization. One type holds an address whose
 * parts and coordinates are all optional. A request type carries search text, purpose, session
 * token and an optional context. The context narrows a search by point, radius and region codes.
 */
namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationAddressDto
{
    /// <summary>
    /// Every field is nullable, so a partial match can still be held.
    /// </summary>
    public string? ProviderId { get; init; }
    public string? FormattedAddress { get; init; }
    public string? AddressLine1 { get; init; }
    public string? AddressLine2 { get; init; }
    public string? Locality { get; init; }
    public string? AdministrativeArea { get; init; }
    public string? PostalCode { get; init; }
    public string? Country { get; init; }
    public string? CountryCode { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
}

public sealed record OrganizationAddressSearchRequestDto
{
    public Guid OrganizationId { get; init; }
    public AddressLookupPurpose Purpose { get; init; }
    public string SearchText { get; init; } = string.Empty;
    public string SessionToken { get; init; } = string.Empty;
    public OrganizationAddressSearchContextDto? Context { get; init; }
}

public sealed class OrganizationAddressSearchContextDto
{
    /// <summary>
    /// Latitude, longitude and radius are independent nullables, and nothing here requires them to
    /// be set together.
    /// </summary>
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public double? RadiusMeters { get; init; }
    public string? PreferredRegionCode { get; init; }
    /// <summary>
    /// Defaults to an empty array, so it is not null unless a caller sets null explicitly.
    /// </summary>
    public string[] RegionCodes { get; init; } = [];
}
