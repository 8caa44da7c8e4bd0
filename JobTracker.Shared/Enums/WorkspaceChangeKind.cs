namespace JobTracker.Shared.Enums;

/// <summary>Coarse server-owned cache identity. Barcode is intentionally absent from workspace refreshes.</summary>
public enum WorkspaceChangeKind
{
    /// <summary>
    /// Sent as the Kind of WorkspaceChangedEvent. A new kind takes the next value, 17, and existing
    /// values keep their numbers.
    /// </summary>
    Jobs = 0,
    Customers = 1,
    ItemSuggestions = 2,
    JobPreferences = 3,
    JobCardTemplate = 4,
    CustomerPreferences = 5,
    OrganizationAdministration = 6,
    OrganizationActivity = 7,
    JobCreationPreferences = 8,
    PersonalPreferences = 9,
    Releases = 10,
    Inventory = 11,
    Quotes = 12,
    QuoteTemplate = 13,
    Invoices = 14,
    InvoiceTemplate = 15,
    ReceiptTemplate = 16
}
