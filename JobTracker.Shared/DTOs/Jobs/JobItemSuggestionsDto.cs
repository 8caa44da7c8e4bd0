/*
 * Carries suggested job items tagged with a revision number, defaulting to empty.
 */
namespace JobTracker.Shared.DTOs.Jobs;

public sealed record JobItemSuggestionsDto
{
    public long Revision { get; init; }
    public IReadOnlyList<JobItemDto> Items { get; init; } = Array.Empty<JobItemDto>();
}
