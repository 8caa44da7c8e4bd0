/*
 * Wraps the list of job members, defaulting to an empty list.
 */
namespace JobTracker.Shared.DTOs.Jobs;

public sealed class JobMembersDto
{
    public IReadOnlyList<JobMemberDto> Members { get; init; } = Array.Empty<JobMemberDto>();
}
