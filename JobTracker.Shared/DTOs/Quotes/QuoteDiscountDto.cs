/*
 * Describes one quote discount as a kind, an optional tax basis and a value.
 */
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Enums.Quotes;
using System.Text.Json.Serialization;

namespace JobTracker.Shared.DTOs.Quotes;

public sealed record QuoteDiscountDto {
    public DiscountKind Kind { get; init; }

    /// <summary>
    /// Left out of the JSON output when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PriceTaxBasis? Basis { get; init; }

    public decimal Value { get; init; }
}
