/*
 * Names the actions a customer row can offer, including merge.
 */
namespace JobTracker.Client.Core.Enums.Customers;

public enum CustomerRowAction
{
    Open,
    Edit,
    CreateJob,
    Archive,
    Restore,
    Merge
}
