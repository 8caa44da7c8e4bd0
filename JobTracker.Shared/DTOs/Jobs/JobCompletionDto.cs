/*
 * Describes one recorded completion of a job: the work done, who performed and who recorded it,
 * the job revision, the stock used and the items.
 */
namespace JobTracker.Shared.DTOs.Jobs;

public sealed class JobCompletionDto
{
    public Guid CompletionId { get; init; }
    public string WorkDone { get; init; } = string.Empty;
    /// <summary>
    /// PerformedByAccountId is optional, while PerformedBy is a plain name string that defaults to
    /// empty.
    /// </summary>
    public Guid? PerformedByAccountId { get; init; }
    public Guid RecordedByAccountId { get; init; }
    public DateTime RecordedUtc { get; init; }
    public string PerformedBy { get; init; } = string.Empty;
    public string RecordedByName { get; init; } = string.Empty;
    public long JobRevision { get; init; }

    /// <summary>
    /// Both the stock and item lists default to empty collections, not null.
    /// </summary>
    public IReadOnlyList<JobStockUsedDto> StockUsed { get; init; } =
        [];

    public IReadOnlyList<JobCompletionItemDto> Items { get; init; } =
        [];
}
