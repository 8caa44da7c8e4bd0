/*
 * One page of job activities, where HasMore signals further pages and PageNumber defaults to 1.
 */
namespace JobTracker.Shared.DTOs.Jobs;

public sealed class JobActivityPageDto
{
    public IReadOnlyList<JobActivityDto> Items { get; init; } = [];
    public bool HasMore { get; init; }
    public int PageNumber { get; init; } = 1;
}
