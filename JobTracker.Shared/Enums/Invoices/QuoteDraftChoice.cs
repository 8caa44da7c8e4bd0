/*
 * Choice about a quote draft; None, value 0, is the default.
 */
namespace JobTracker.Shared.Enums.Invoices;

public enum QuoteDraftChoice { None, Keep, Discard }
