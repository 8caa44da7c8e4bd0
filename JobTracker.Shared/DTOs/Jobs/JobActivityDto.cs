/*
 * Carries one job activity entry with its actor, UTC time and field changes, the change list
 * starting empty rather than null.
 */
namespace JobTracker.Shared.DTOs.Jobs;

public sealed class JobActivityDto
{
    public Guid ActivityId { get; init; }
    public string Description { get; init; } = string.Empty;
    public DateTime CreatedUtc { get; init; }
    public string ActorName { get; init; } = string.Empty;
    public List<JobFieldChangeDto> Changes { get; init; } = [];
}
