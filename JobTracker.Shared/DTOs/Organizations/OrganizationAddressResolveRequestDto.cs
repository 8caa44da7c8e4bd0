/*
 * Request to resolve the address suggestion named by ProviderId for an organization, lookup
 * purpose and session token.
 */
namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationAddressResolveRequestDto
{
    public Guid OrganizationId { get; init; }
    public AddressLookupPurpose Purpose { get; init; }
    public string ProviderId { get; init; } = string.Empty;
    public string SessionToken { get; init; } = string.Empty;
}
