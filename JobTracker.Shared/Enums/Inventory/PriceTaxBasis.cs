/*
 * Whether a price excludes or includes tax; TaxExclusive is the default.
 */
namespace JobTracker.Shared.Enums.Inventory;

public enum PriceTaxBasis { TaxExclusive, TaxInclusive }
