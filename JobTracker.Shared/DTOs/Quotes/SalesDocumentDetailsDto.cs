/*
 * Gathers the content of a quote-style sales document: recipient snapshot, text fields, currency
 * and tax settings, discount and lines. Defaults leave a new instance with no null members except
 * ValidUntil.
 */
using JobTracker.Shared.DTOs.Customers;
using System.Text.Json.Serialization;

namespace JobTracker.Shared.DTOs.Quotes;

public record SalesDocumentDetailsDto
{
    public CustomerSnapshotDto Recipient { get; init; } = new();
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Terms { get; init; } = string.Empty;

    /// <summary>
    /// Left out of serialized JSON when null, so a document with no expiry date has no ValidUntil
    /// field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateOnly? ValidUntil { get; init; }

    public string CurrencyCode { get; init; } = string.Empty;
    public string TaxLabel { get; init; } = "Tax";
    public bool TaxRegistered { get; init; }
    public decimal TaxRate { get; init; }
    public QuoteDiscountDto Discount { get; init; } = new();
    public IReadOnlyList<QuoteLineDto> Lines { get; init; } = [];
}
