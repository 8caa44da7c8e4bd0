/*
 * Names the actions a job row can offer, from open to review.
 */
namespace JobTracker.Client.Core.Enums.Jobs;

public enum JobRowAction
{
    Open,
    Edit,
    Complete,
    Reopen,
    Archive,
    Restore,
    Convert,
    Close,
    ReturnForReview
}
