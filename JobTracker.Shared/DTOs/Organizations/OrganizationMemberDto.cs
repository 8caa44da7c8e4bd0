/*
 * Describes one organization member: the account, optional profile image version, display name,
 * email, optional position and phone, owner flag and join time.
 */
namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationMemberDto
{
    public Guid AccountId { get; init; }
    public string? ProfileImageVersion { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string? PositionTitle { get; init; }
    public string? WorkPhone { get; init; }
    public bool IsOwner { get; init; }
    public DateTime JoinedUtc { get; init; }
    /// <summary>
    /// Permission groups default to an empty list, not null.
    /// </summary>
    public List<OrganizationPermissionGroupSummaryDto> PermissionGroups { get; init; } = [];
}
