/*
 * Names the job dashboard sections, grouped by date, ownership or review.
 */
namespace JobTracker.Client.Core.Enums.Jobs;

public enum JobDashboardSection
{
    Today,
    Tomorrow,
    ThisWeek,
    Overdue,
    NeedsDetails,
    All,
    LastWeek,
    NextWeek,
    MyJobs,
    AwaitingReview
}
