/*
 * Validates a sales document and computes its totals in two stages. TryCalculate checks the title,
 * recipient, email and line text, then hands off to TryCalculatePrices for the numeric checks and
 * pricing. Each line is priced in its discount basis, has its own discount removed, and is reduced
 * to a tax-exclusive net. The document discount is then spread across the lines in whole cents,
 * and per-line net and tax are summed into QuoteTotalsDto. Any failure returns false with a
 * user-facing message and an empty totals object.
 */
using System.Net.Mail;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Enums.Quotes;
using JobTracker.Shared.Limits;

namespace JobTracker.Shared.Quotes;

public static class QuoteCalculation
{
    #region Methods

    public static bool TryCalculate(SalesDocumentDetailsDto details, out QuoteTotalsDto totals, out string error)
    {
        totals = new();
        if (details is null || string.IsNullOrWhiteSpace(details.Title) || details.Title.Length > QuoteLimits.Title)
        {
            error = "Enter a document title.";
            return false;
        }
        if (!SalesPricing.ValidCurrencyLabel(details.CurrencyCode))
        {
            error = "Set the currency under Organisation settings > Pricing and inventory.";
            return false;
        }
        error = "Check the recipient, document details and expiry date.";
        if (details.Recipient?.Name is not { Length: <= QuoteLimits.Name } || details.Recipient.Phone?.Length > 500 ||
            details.Recipient.Email?.Length > 500 || details.Recipient.Address?.Length > 2000 ||
            details.Description is not { Length: <= QuoteLimits.Description } || details.Terms is not { Length: <= 10000 } ||
            string.IsNullOrWhiteSpace(details.TaxLabel) || details.TaxLabel.Length > 40 ||
            details.ValidUntil is { Year: < 1900 or > 9998 }) return false;
        var email = details.Recipient.Email?.Trim();
        // The trimmed address must parse and match MailAddress.Address exactly, so forms that
        // MailAddress accepts but rewrites, such as a display name with the address in angle
        // brackets, are rejected.
        if (!string.IsNullOrEmpty(email) && (!MailAddress.TryCreate(email, out var mail) || mail.Address != email))
        {
            error = "Enter a valid email address, or leave it blank.";
            return false;
        }
        error = "Give each line a description and unit.";
        if (details.Lines is null || details.Lines.Any(static line => line is null ||
            string.IsNullOrWhiteSpace(line.Description) || line.Description.Length > QuoteLimits.LineDescription ||
            string.IsNullOrWhiteSpace(line.Unit) || line.Unit.Length > 30 || line.CatalogueItemId == Guid.Empty ||
            line.InternalPriceNote?.Length > 1000 || line.InternalPriceNote?.Contains('\0') == true)) return false;
        return TryCalculatePrices(details, out totals, out error);
    }

    public static bool TryCalculatePrices(SalesDocumentDetailsDto details, out QuoteTotalsDto totals, out string error)
    {
        totals = new();
        error = "Check the tax rate in Organisation settings.";
        // Amount limits the rate to zero or more with at most four decimal places, and the extra
        // comparison caps it at 100 percent.
        if (!Amount(details.TaxRate) || details.TaxRate > 100) return false;
        error = "Use up to 100 lines with positive quantities (up to four decimal places) and nonnegative unit prices.";
        // Line ids must be non-empty and distinct, because the results are returned per LineId and
        // looked up by it later.
        if (details.Lines is null || details.Lines.Count > QuoteLimits.Lines || details.Lines.Any(static line => line is null ||
            line.LineId == Guid.Empty || !Enum.IsDefined(line.TaxBasis) || !Amount(line.Quantity) ||
            line.Quantity == 0 || !SalesPricing.ValidUnitPrice(line.UnitPrice)) || details.Lines.Select(line => line.LineId).Distinct().Count() != details.Lines.Count) return false;
        var net = new decimal[details.Lines.Count];
        var discounts = new decimal[net.Length];
        var discountedBasis = new decimal[net.Length];
        for (var i = 0; i < net.Length; i++)
        {
            var line = details.Lines[i];
            var discountBasis = SalesPricing.DiscountBasis(line);
            var priced = Money(line.Quantity * SalesPricing.UnitPrice(line.UnitPrice, line.TaxBasis, discountBasis, details.TaxRate));
            if (priced > QuoteLimits.MaximumAmount)
            {
                error = "A line total is too large.";
                return false;
            }
            // TryDiscount fails on a null discount, so every line must carry one, using Kind None
            // and Value 0 when there is no discount.
            if (!TryDiscount(line.Discount, priced, out discounts[i]))
            {
                error = $"The discount on line {i + 1} cannot exceed that line’s value.";
                return false;
            }
            discountedBasis[i] = priced - discounts[i];
            net[i] = Money(discountedBasis[i] / (discountBasis == PriceTaxBasis.TaxInclusive
                ? 1m + details.TaxRate / 100m : 1m));
        }
        var subtotal = net.Sum();
        if (subtotal > QuoteLimits.MaximumAmount)
        {
            error = "The total is too large.";
            return false;
        }
        var factor = 1m + details.TaxRate / 100m;
        var grossDiscount = details.Discount?.Basis == PriceTaxBasis.TaxInclusive;
        // For a tax-inclusive overall discount, the weights are gross amounts: the entered
        // inclusive amount for inclusive lines, and net plus rounded tax for the others. For an
        // exclusive discount, the nets themselves are the weights.
        var weights = grossDiscount ? details.Lines.Select((line, i) => SalesPricing.DiscountBasis(line) == PriceTaxBasis.TaxInclusive
            ? discountedBasis[i] : net[i] + Money(net[i] * details.TaxRate / 100m)).ToArray() : net;
        var discountBase = weights.Sum();
        if (!TryDiscount(details.Discount, discountBase, out var discount))
        {
            error = "The overall discount cannot exceed the subtotal after line discounts.";
            return false;
        }
        // With a zero base every share is zero, and TryDiscount already forces the discount itself
        // to zero in that case.
        var shares = weights.Select(value => discountBase == 0 ? 0 : discount * value / discountBase).ToArray();
        var allocated = shares.Select(value => Math.Floor(value * 100m) / 100m).ToArray();
        var residualPennies = (int)decimal.Round((discount - allocated.Sum()) * 100m);
        foreach (var index in Enumerable.Range(0, net.Length).OrderByDescending(index => shares[index] - allocated[index]).ThenBy(index => index).Take(residualPennies))
            allocated[index] += .01m;
        var lines = details.Lines.Select((line, index) =>
        {
            // With a gross discount, net is derived from the discounted gross and tax takes the
            // rest, so the two add up to that gross exactly. With a net discount, an inclusive
            // line given no share keeps its tax as the difference from its entered amount, and
            // every other line gets rounded tax on its new net.
            var exclusive = grossDiscount
                ? Money((weights[index] - allocated[index]) / factor)
                : net[index] - allocated[index];
            var tax = grossDiscount
                ? weights[index] - allocated[index] - exclusive
                : SalesPricing.DiscountBasis(line) == PriceTaxBasis.TaxInclusive && allocated[index] == 0
                    ? discountedBasis[index] - exclusive
                    : Money(exclusive * details.TaxRate / 100m);
            return new QuoteLineTotalDto
            {
                LineId = line.LineId, LineDiscount = discounts[index],
                QuoteDiscount = net[index] - exclusive, Net = exclusive, Tax = tax
            };
        }).ToArray();
        totals = new()
        {
            Subtotal = subtotal,
            Discount = lines.Sum(line => line.QuoteDiscount),
            Net = lines.Sum(line => line.Net), Tax = lines.Sum(line => line.Tax), Lines = lines
        };
        // The summed total is checked last, and totals is reset on failure so no partly filled
        // result is returned.
        if (totals.Total > QuoteLimits.MaximumAmount)
        {
            totals = new();
            error = "The total including tax is too large.";
            return false;
        }
        error = string.Empty; return true;
    }

    private static bool TryDiscount(QuoteDiscountDto? discount, decimal basis, out decimal value)
    {
        value = default;
        if (discount is null || !Enum.IsDefined(discount.Kind) ||
            discount.Basis is { } discountBasis && !Enum.IsDefined(discountBasis) || !Amount(discount.Value))
            return false;
        if (discount.Kind == DiscountKind.None) return discount.Value == 0;
        if (discount.Kind == DiscountKind.Percentage && discount.Value > 100) return false;
        value = discount.Kind == DiscountKind.Percentage ? Money(basis * discount.Value / 100m) : discount.Value;
        // Percentages are rounded to cents, so 12.5% of 19.99 is 2.49875 and gives 2.50. Fixed
        // amounts must already be in whole cents. In both cases the value must not exceed the
        // basis.
        return value <= basis && Money(value) == value;
    }

    /// <summary>
    /// Rounds to cents with halves away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    public static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    private static bool Amount(decimal value) => value is >= 0 and <= QuoteLimits.MaximumAmount && decimal.Round(value, 4) == value;

    #endregion
}
