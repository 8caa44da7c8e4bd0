/*
 * Job fields, implicitly numbered from 0 (Title) to 19 (AssignedTo), so inserting a member shifts
 * every later value.
 */
namespace JobTracker.Shared.Enums.Jobs;

public enum JobField
{
    Title,
    Description,
    Notes,
    CustomerName,
    Phone,
    Email,
    CustomerAddress,
    Setting,
    JobAddress,
    Schedule,
    Status,
    LinkedCustomer,
    LinkedContact,
    Items,
    WorkDone,
    PerformedBy,
    AccountedItems,
    Archived,
    CustomerReference,
    AssignedTo
}
