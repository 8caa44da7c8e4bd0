/*
 * Carries one job item as an identifier paired with its name.
 */
namespace JobTracker.Shared.DTOs.Jobs;

public sealed record JobItemDto
{
    public Guid ItemId { get; init; }
    public string Name { get; init; } = string.Empty;
}
