/*
 * Describes an organization invitation: the invited email, optional position and phone, status,
 * creator name, permission groups, and its creation, expiry and last delivery attempt times.
 */
using JobTracker.Shared.Enums.Organizations;

namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationInviteDto
{
    public Guid OrganizationInviteId { get; init; }
    public string Email { get; init; } = string.Empty;
    public string? PositionTitle { get; init; }
    public string? WorkPhone { get; init; }
    public OrganizationInviteStatus Status { get; init; }
    public string CreatedByDisplayName { get; init; } = string.Empty;
    /// <summary>
    /// The permission group list starts empty rather than null.
    /// </summary>
    public List<OrganizationPermissionGroupSummaryDto> PermissionGroups { get; init; } = [];
    public DateTime CreatedUtc { get; init; }
    public DateTime ExpiresUtc { get; init; }
    public DateTime? LastDeliveryAttemptUtc { get; init; }
}
