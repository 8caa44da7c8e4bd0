/*
 * Holds job and field counts, a token and a list of matched fields as an immutable record.
 */
namespace JobTracker.Shared.DTOs.Customers;

public sealed record CustomerUpdatePreviewDto
{
    public int                         LinkedJobs       { get; init; }
    public int                         MatchingOpenJobs { get; init; }
    public int                         MatchingFields   { get; init; }
    public int                         CompletedJobs    { get; init; }
    public int                         ArchivedJobs     { get; init; }
    /// <summary>
    /// Token defaults to an empty string and Fields to a new empty list, so neither is null unless
    /// it is set to null.
    /// </summary>
    public string                      Token            { get; init; } = string.Empty;
    public List<CustomerFieldMatchDto> Fields           { get; init; } = [ ];
}
