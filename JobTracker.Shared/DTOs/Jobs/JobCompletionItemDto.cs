/*
 * One item on a job completion, with a flag for whether it was accounted for.
 */
namespace JobTracker.Shared.DTOs.Jobs;

public sealed record JobCompletionItemDto
{
    public Guid ItemId { get; init; }
    public string Name { get; init; } = string.Empty;
    public bool IsAccountedFor { get; init; }
}
