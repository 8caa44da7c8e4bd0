/*
 * A permission group with its id, name, description and list of rules, the rule list empty by
 * default.
 */
namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationPermissionGroupDto
{
    public Guid PermissionGroupId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public List<OrganizationPermissionRuleDto> Rules { get; init; } = [];
}
