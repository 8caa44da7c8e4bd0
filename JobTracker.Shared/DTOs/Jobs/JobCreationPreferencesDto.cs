/*
 * Holds preferences used when creating a job; the date offset starts at the shared JobLimits
 * default unless set.
 */
using JobTracker.Shared.DTOs.Addresses;
using JobTracker.Shared.Limits;

namespace JobTracker.Shared.DTOs.Jobs;

public sealed record JobCreationPreferencesDto
{
    public bool PrintJobCard { get; init; }

    public int DefaultDateOffsetDays { get; init; } = JobLimits.DefaultDateOffsetDays;
}
