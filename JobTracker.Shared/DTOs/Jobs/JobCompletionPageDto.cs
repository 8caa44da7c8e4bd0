/*
 * One page of job completions, where HasMore signals further pages and PageNumber defaults to 1.
 */
namespace JobTracker.Shared.DTOs.Jobs;

public sealed class JobCompletionPageDto
{
    public IReadOnlyList<JobCompletionDto> Items { get; init; } = [];
    public bool HasMore { get; init; }
    public int PageNumber { get; init; } = 1;
}
