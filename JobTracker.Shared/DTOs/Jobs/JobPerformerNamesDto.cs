namespace JobTracker.Shared.DTOs.Jobs;

/// <summary>
/// Display names of all active staff assigned as performers to a job, in stable sort order.
/// </summary>
public sealed record JobPerformerNamesDto
{
    /// <summary>Performer display names, ordered ascending. Empty when no performers are assigned.</summary>
    public IReadOnlyList<string> Names { get; init; } = Array.Empty<string>();
}
