/*
 * Job list columns with explicit values 0 to 13; the numbers, not member order, fix each column's
 * value.
 */
namespace JobTracker.Shared.Enums.Jobs;

public enum JobListColumn
{
    Date = 0,
    Job = 1,
    /// <summary>Job work setting display.</summary>
    Setting = 2,
    Status = 3,
    JobNumber = 4,
    Customer = 5,
    Phone = 6,
    Email = 7,
    JobAddress = 8,
    PostalAddress = 9,
    Created = 10,
    Updated = 11,
    CustomerReference = 12,
    AssignedTo = 13
}
