/*
 * Invoice states numbered Draft 0 through Void 4; Draft is the default.
 */
namespace JobTracker.Shared.Enums.Invoices;

public enum InvoiceStatus { Draft, Unpaid, PartlyPaid, Paid, Void }
