/*
 * Input record carrying the account to assign a job to, which may be null.
 */
namespace JobTracker.Shared.DTOs.Jobs;

public sealed record JobAssignmentInputDto
{
    public Guid? AccountId { get; init; }
}
