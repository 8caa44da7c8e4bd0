namespace JobTracker.Shared.Enums.Invoices;

/// <summary>The renderer-loaded invoice's authority snapshot. Payment taxonomy is deliberately closed; future adjustments belong to a future interface, not this one.</summary>
public enum InvoiceAction { Issue, RecordPayment, ReversePayment, Void, CorrectPayment, Delete }
