/*
 * Bundles an organization's access view: permission categories, groups and members, with a numeric
 * revision, a catalog revision string and an optional snapshot of the caller's effective
 * permissions.
 */
using CyvaTia.Security.Permissions.Snapshots;

namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationAccessDto
{
    public long Revision { get; init; }
    public string CatalogRevision { get; init; } = string.Empty;
    public EffectivePermissionSnapshot? CallerPermissionSnapshot { get; init; }
    public List<OrganizationPermissionCategoryDto> Categories { get; init; } = [];
    public List<OrganizationPermissionGroupDto> Groups { get; init; } = [];
    public List<OrganizationAccessMemberDto> Members { get; init; } = [];
}
