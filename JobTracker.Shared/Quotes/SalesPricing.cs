/*
 * Provides pricing helpers shared by QuoteCalculation and document display. They validate currency
 * labels and unit prices, convert prices between tax-inclusive and tax-exclusive bases, build
 * headings, and work out the per-line and summary amounts shown in a chosen display basis. The
 * display methods start from results QuoteCalculation has already computed and rebuild
 * pre-discount amounts, so that in Summary the subtotal minus the discount equals the stored Total
 * or net.
 */
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Enums.Quotes;
using JobTracker.Shared.Limits;

namespace JobTracker.Shared.Quotes;

public static class SalesPricing
{
    public const int CurrencyLabelLength = 24, UnitPrecision = 14;
    /// <summary>A currency label is non-blank text of at most <see cref="CurrencyLabelLength"/> characters with no outer spaces.</summary>
    public static bool ValidCurrencyLabel(string? code) => !string.IsNullOrWhiteSpace(code)
        && code.Length <= CurrencyLabelLength && code == code.Trim();
    public static bool ValidUnitPrice(decimal value) => value is >= 0
        and <= QuoteLimits.MaximumAmount && decimal.Round(value, UnitPrecision) == value;
    public static decimal UnitPrice(decimal price, PriceTaxBasis from, PriceTaxBasis to,
        decimal rate)
    {
        // Converts by multiplying or dividing by 1 + rate/100 and rounding to 14 places, and
        // returns the price unchanged when the bases match or the rate is zero. Example: 11
        // inclusive at 10% becomes 10 exclusive.
        if (from == to || rate == 0) return price;
        var factor = 1 + rate / 100m;
        return decimal.Round(to == PriceTaxBasis.TaxInclusive ? price * factor : price / factor,
            UnitPrecision, MidpointRounding.AwayFromZero);
    }
    public static decimal DisplayLineTotal(QuoteLineTotalDto line, PriceTaxBasis display) =>
        display == PriceTaxBasis.TaxInclusive ? line.Total : line.Net;
    /// <summary>
    /// An unregistered seller gets a bare "Total"; a registered one gets, for example, "Total excl.
    /// Tax" for the label Tax.
    /// </summary>
    public static string LineTotalHeading(string label, bool registered, PriceTaxBasis display) =>
        registered ? "Total " + (display == PriceTaxBasis.TaxInclusive ? "incl." : "excl.") + " " + label : "Total";
    /// <summary>
    /// The rate prints with up to four decimals and no trailing zeros, so a rate of 12.5 gives "Tax
    /// (12.5%)".
    /// </summary>
    public static string TaxHeading(string label, decimal rate) => $"{label} ({rate:0.####}%)";
    /// <summary>
    /// Only a positive fixed-amount discount with a stated basis overrides the line's own tax
    /// basis; percentages and zero amounts follow the line.
    /// </summary>
    public static PriceTaxBasis DiscountBasis(QuoteLineDto line) => line.Discount is
        { Kind: DiscountKind.FixedAmount, Value: > 0, Basis: { } stated } ? stated : line.TaxBasis;
    public static decimal LineSubtotal(QuoteLineDto line, QuoteLineTotalDto result, decimal rate,
        PriceTaxBasis display, bool hasOverallDiscount = false)
    {
        // Net plus QuoteDiscount restores the net before the overall discount. For inclusive
        // display with an overall discount in play, inclusive-basis lines rebuild their gross from
        // unit price and quantity less the line discount, as QuoteCalculation priced them, and all
        // other lines add rounded tax.
        var exclusive = result.Net + result.QuoteDiscount;
        if (display == PriceTaxBasis.TaxExclusive) return exclusive;
        if (result.QuoteDiscount == 0 && !hasOverallDiscount) return result.Total;
        return DiscountBasis(line) == PriceTaxBasis.TaxInclusive
            ? QuoteCalculation.Money(UnitPrice(line.UnitPrice, line.TaxBasis,
                PriceTaxBasis.TaxInclusive, rate) * line.Quantity) - result.LineDiscount
            : exclusive + QuoteCalculation.Money(exclusive * rate / 100m);
    }
    public static decimal LineDiscount(QuoteLineDto line, QuoteLineTotalDto result, decimal rate,
        PriceTaxBasis display, bool hasOverallDiscount = false)
    {
        var basis = DiscountBasis(line);
        // When the bases differ and the discount is nonzero, the undiscounted priced amount in the
        // discount basis is converted to the display basis and rounded, and the displayed line
        // subtotal is subtracted from it.
        return basis == display || result.LineDiscount == 0 ? result.LineDiscount :
            QuoteCalculation.Money(UnitPrice(QuoteCalculation.Money(UnitPrice(line.UnitPrice,
                line.TaxBasis, basis, rate) * line.Quantity), basis, display, rate))
            - LineSubtotal(line, result, rate, display, hasOverallDiscount);
    }
    public static (decimal Subtotal, decimal Discount) Summary(SalesDocumentDetailsDto details,
        QuoteTotalsDto totals, PriceTaxBasis display)
    {
        // Lines with no matching LineId in totals are skipped in the loop below.
        var lines = totals.Lines.ToDictionary(result => result.LineId);
        var includeTax = display == PriceTaxBasis.TaxInclusive;
        var subtotal = includeTax ? totals.Total : totals.Subtotal;
        var hasOverallDiscount = details.Discount.Value > 0;
        var discount = 0m;
        foreach (var line in details.Lines) if (lines.TryGetValue(line.LineId, out var result))
        {
            discount += LineDiscount(line, result, details.TaxRate, display, hasOverallDiscount);
            if (includeTax && hasOverallDiscount) subtotal += LineSubtotal(line, result, details.TaxRate,
                display, true) - result.Total;
        }
        // For inclusive display with an overall discount, each line's Total is swapped for its
        // pre-overall-discount gross. The discount is then the displayed subtotal minus Total, so
        // subtracting it gives Total exactly. Exclusive display adds the line discounts to both
        // Subtotal and the overall Discount.
        var displayedSubtotal = subtotal + discount;
        return (displayedSubtotal, includeTax ? displayedSubtotal - totals.Total
            : totals.Discount + discount);
    }
}
