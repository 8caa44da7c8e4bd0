/*
 * One permission definition: a Key plus a display name and description, all empty strings by
 * default.
 */
namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationPermissionDefinitionDto
{
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
}
