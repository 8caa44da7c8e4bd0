/*
 * Status choices with explicit values; 2 is skipped, so Closed is 5.
 */
namespace JobTracker.Shared.Enums.Jobs;

public enum JobStatusChoice
{
    Open = 0,
    Completed = 1,
    ItemsOutstanding = 3,
    NeedsDetails = 4,
    Closed = 5
}
