using JobTracker.Shared.Enums.Jobs;

namespace JobTracker.Shared.Jobs;

/// <summary>Status changes allowed around job completion.</summary>
public static class JobWorkflow
{
    /// <summary>A completed job may be reopened or closed, and a closed job may be completed again.</summary>
    public static bool CanChangeAfterCompletion(JobStatus from, JobStatus to) =>
        from == JobStatus.Completed && to is JobStatus.Open or JobStatus.Closed
        || from == JobStatus.Closed && to == JobStatus.Completed;
}
