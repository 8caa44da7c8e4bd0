/*
 * Quote states Draft, Issued, Accepted and Declined, numbered 0 to 3.
 */
namespace JobTracker.Shared.Enums.Quotes;

public enum QuoteStatus { Draft, Issued, Accepted, Declined }
