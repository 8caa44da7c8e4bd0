/*
 * Shorter form of a permission group that carries only its id, name and description.
 */
namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationPermissionGroupSummaryDto
{
    public Guid PermissionGroupId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
}
