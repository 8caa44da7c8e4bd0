/*
 * Input record for recording a job completion, sent as JSON with optional stock usage and the item
 * ids accounted for.
 */
using System.Text.Json.Serialization;

namespace JobTracker.Shared.DTOs.Jobs;

public sealed record JobCompletionInputDto
{
    public Guid CompletionId { get; init; }
    public string WorkDone { get; init; } = string.Empty;
    public Guid? PerformedByAccountId { get; init; }
    public string PerformedBy { get; init; } = string.Empty;

    /// <summary>
    /// Left out of the serialized JSON when null, so a null StockUsage is sent as an absent
    /// property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<JobStockUsageInputDto>? StockUsage { get; init; }

    public IReadOnlyList<Guid> AccountedItemIds { get; init; } = [];
}
