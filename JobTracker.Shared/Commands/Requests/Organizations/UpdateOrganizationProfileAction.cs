/*
 * Request command that replaces an organization's profile. It holds the name, contact channels and
 * a primary address with optional structured details. The postal address may instead be marked as
 * the same as the primary one.
 */
using JobTracker.Shared.DTOs.Addresses;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class UpdateOrganizationProfileAction : IRequestCommand<CommandResponse<OrganizationProfileDto>>
{
  public Guid OrganizationId { get; init; }
  public string Name { get; init; } = string.Empty;
  public string? ContactEmail { get; init; }
  public string? Phone { get; init; }
  public string? Mobile { get; init; }
  public string? Fax { get; init; }
  public string? WebsiteUrl { get; init; }
  /// <summary>
  /// Starts as a new OrganizationAddressDto, so it is not null unless a caller sets it so.
  /// </summary>
  public OrganizationAddressDto PrimaryAddress { get; init; } = new();
  public AddressDetailsDto? PrimaryAddressDetails { get; init; }
  public string? PostalAddress { get; init; }
  public AddressDetailsDto? PostalAddressDetails { get; init; }
  /// <summary>
  /// Sent alongside PostalAddress and its details, which stay as the caller set them.
  /// </summary>
  public bool PostalAddressSameAsPrimary { get; init; }
}
