/*
 * Desktop window kinds numbered from 1 upward, so Job is 2, Member 16, and 0 names none.
 */
namespace JobTracker.Shared.Enums.Accounts;

public enum DesktopWindowKind
{
    Workspace = 1,
    Job,
    Customer,
    QuickJob,
    JobCompletion,
    JobCards,
    CustomerPicker,
    CustomerMerge,
    Quote,
    QuotePreview,
    QuotePicker,
    CustomerCreate,
    Invoice,
    InvoicePreview,
    DocumentLinkPicker,
    Member
}
