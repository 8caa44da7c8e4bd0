/*
 * Job lifecycle states Open, Completed and Closed, explicitly numbered 0 to 2.
 */
namespace JobTracker.Shared.Enums.Jobs;

public enum JobStatus
{
    Open = 0,
    Completed = 1,
    Closed = 2
}
