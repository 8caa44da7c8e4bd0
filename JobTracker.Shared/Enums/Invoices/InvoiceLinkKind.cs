/*
 * Kind of document an invoice links to: a job or a quote.
 */
namespace JobTracker.Shared.Enums.Invoices;

public enum InvoiceLinkKind { Job, Quote }
