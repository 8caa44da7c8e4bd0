/*
 * Labels where a job's date falls relative to today.
 */
namespace JobTracker.Client.Core.Enums.Jobs;

public enum JobDateState
{
    None,
    Overdue,
    Today,
    Upcoming,
    Yesterday,
    Tomorrow
}
