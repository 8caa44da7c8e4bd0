/*
 * One page of jobs with its number, a more-pages flag and a pending intake count.
 */
namespace JobTracker.Shared.DTOs.Jobs;

public sealed class JobPageDto
{
    public IReadOnlyList<JobDto> Items { get; init; } = Array.Empty<JobDto>();
    public int PageNumber { get; init; } = 1;
    public bool HasMore { get; init; }

    public long PendingIntakeCount { get; init; }
}
