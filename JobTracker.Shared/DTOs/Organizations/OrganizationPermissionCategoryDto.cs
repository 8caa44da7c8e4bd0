/*
 * A permission category identified by Key, with a name, a description and its permission
 * definitions in a list that starts empty.
 */
namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationPermissionCategoryDto
{
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public List<OrganizationPermissionDefinitionDto> Permissions { get; init; } = [];
}
