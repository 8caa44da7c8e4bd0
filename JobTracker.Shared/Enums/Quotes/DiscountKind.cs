/*
 * Discount kinds; None, value 0, is the default.
 */
namespace JobTracker.Shared.Enums.Quotes;

public enum DiscountKind { None, Percentage, FixedAmount }
