/*
 * Groups an organization's members, its invitations and the assignable permission groups, with
 * each list starting empty.
 */
namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationMembersDto
{
    public List<OrganizationMemberDto> Members { get; init; } = [];
    public List<OrganizationInviteDto> Invitations { get; init; } = [];
    public List<OrganizationPermissionGroupSummaryDto> AssignablePermissionGroups { get; init; } = [];
}
