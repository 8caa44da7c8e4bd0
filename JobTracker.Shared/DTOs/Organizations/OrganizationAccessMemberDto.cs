/*
 * Describes one member of an organization's access list: the member's identity, an owner flag, the
 * ids of the permission groups they belong to, and rules granted to them directly.
 */
namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationAccessMemberDto
{
    public Guid AccountId { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public bool IsOwner { get; init; }
    public List<Guid> PermissionGroupIds { get; init; } = [];
    public List<OrganizationPermissionRuleDto> DirectRules { get; init; } = [];
}
