namespace JobTracker.Client.Avalonia.Enums.Printing;

public enum InvoiceDocumentKind
{
    Invoice,
    CreditNote,
    Receipt
}
