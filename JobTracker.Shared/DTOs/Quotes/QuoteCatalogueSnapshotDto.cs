using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Quotes;

namespace JobTracker.Shared.DTOs.Quotes;

/// <summary>
/// Captures a catalogue item's name, unit and price at quote time, so later catalogue edits do not
/// change the quote line.
/// </summary>
public sealed record QuoteCatalogueSnapshotDto {
    /// <summary>
    /// A rate of zero or less never reads as inclusive, so the price stays exclusive unless
    /// chargeTax is false.
    /// </summary>
    public static QuoteCatalogueSnapshotDto FromItem(
            CatalogueDetailsDto item,
            decimal rate,
            bool chargeTax = true) {
        // The item reads as tax-inclusive when its stored inclusive rate matches the quoted rate.
        bool inclusiveReading = rate > 0
                && item.InclusiveSellingRate == rate;

        // A null selling price passes through unconverted and stays null.
        decimal? unitPrice = item.SellingPrice;
        // Convert the tax-exclusive selling price to the inclusive price when tax is not
        // charged separately, or when the item reads as tax-inclusive.
        if ((!chargeTax || inclusiveReading) && unitPrice is not null) {
            // With chargeTax false the inclusive price is stored but tagged TaxExclusive, so no
            // tax is added on top later.
            unitPrice = SalesPricing.UnitPrice(
                    unitPrice.Value,
                    PriceTaxBasis.TaxExclusive,
                    PriceTaxBasis.TaxInclusive,
                    rate);
            // Round a calculated inclusive price to 4 dp.
            if (inclusiveReading) {
                // Only the inclusive reading is rounded; the untaxed conversion keeps full
                // precision.
                unitPrice = decimal.Round(unitPrice.Value, 4, MidpointRounding.AwayFromZero);
            }
        }

        // TaxBasis is inclusive only when tax is charged and the stored inclusive rate matched.
        return new QuoteCatalogueSnapshotDto {
            Description = item.Name,
            Unit = item.Unit,
            UnitPrice = unitPrice,
            TaxBasis = chargeTax && inclusiveReading
                    ? PriceTaxBasis.TaxInclusive
                    : PriceTaxBasis.TaxExclusive
        };
    }

    public string Description { get; init; } = string.Empty;

    public string Unit { get; init; } = string.Empty;

    public decimal? UnitPrice { get; init; }

    public PriceTaxBasis TaxBasis { get; init; }
}
