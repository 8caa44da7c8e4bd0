/*
 * Carries a set of job counts for a dashboard, each held as an init-only long, together with a
 * local date.
 */
using JobTracker.Shared.DTOs.Addresses;

namespace JobTracker.Shared.DTOs.Jobs;

public sealed class JobDashboardDto
{
    /// <summary>
    /// Only the calendar date is stored, with no time or time zone.
    /// </summary>
    public DateOnly LocalDate { get; init; }

    public long AwaitingReview { get; init; }

    public long MyJobs { get; init; }

    public long Today { get; init; }

    public long Tomorrow { get; init; }

    public long ThisWeek { get; init; }

    public long LastWeek { get; init; }

    public long NextWeek { get; init; }

    public long Overdue { get; init; }

    public long NeedsDetails { get; init; }
}
