using System.Text.Json.Serialization;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Enums.Quotes;
using JobTracker.Shared.Numbering;
using JobTracker.Shared.Preferences;

namespace JobTracker.Shared.DTOs.Quotes;

/// <summary>
/// One line of a quote: what is quoted, the catalogue data it was copied from,
/// and the basis for this line's own discount calculation.
/// </summary>
public sealed record QuoteLineDto
{
    public Guid LineId { get; init; }

    /// <summary>The catalogue item, or null for a free (non-inventory) line.</summary>
    public Guid? CatalogueItemId { get; init; }

    /// <summary>What was copied from the catalogue when the line was added.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public QuoteCatalogueSnapshotDto? CatalogueSnapshot { get; init; }

    /// <summary>
    /// True when the user has deliberately overridden the price the snapshot
    /// was copied with. Absent in older saved quotes, which therefore read false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsCustomized { get; init; }

    /// <summary>
    /// An operator's private note on why this line's price was set this way.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InternalPriceNote { get; init; }

    public string Description { get; init; } = string.Empty;

    public string Unit { get; init; } = "each";

    /// <summary>
    /// Defaults to 1 so a line built or read without a quantity still counts once.
    /// </summary>
    public decimal Quantity { get; init; } = 1m;

    public decimal UnitPrice { get; init; }

    public PriceTaxBasis TaxBasis { get; init; }

    public QuoteDiscountDto Discount { get; init; } = new();
}

/// <summary>
/// A line's finished maths.
/// </summary>
public sealed record QuoteLineTotalDto
{
    public Guid LineId { get; init; }

    /// <summary>
    /// LineDiscount is this line's own discount, while QuoteDiscount is this line's share of a
    /// discount set on the whole quote.
    /// </summary>
    public decimal LineDiscount { get; init; }

    public decimal QuoteDiscount { get; init; }

    public decimal Net { get; init; }

    public decimal Tax { get; init; }

    /// <summary>
    /// Computed on read rather than stored, so it always matches Net and Tax; with Net 100 and Tax
    /// 15 it is 115.
    /// </summary>
    public decimal Total => Net + Tax;
}

/// <summary>
/// One page of saved quotes. <see cref="HasMore"/> tells the caller whether
/// another page follows.
/// </summary>
public sealed record QuotePageDto
{
    public int PageNumber { get; init; } = 1;

    /// <summary>
    /// Paging is driven by this flag rather than a total count, so callers keep asking for the next
    /// page until it reads false.
    /// </summary>
    public bool HasMore { get; init; }

    public IReadOnlyList<QuoteSummaryDto> Items { get; init; } = [];
}

/// <summary>The Quotes register's user-visible list columns.</summary>
public sealed record QuoteListPreferencesDto : DocumentListPreferences<QuoteListColumn>
{
    /// <summary>
    /// The first list gives the default visible columns in display order; Updated is passed
    /// separately to the base.
    /// </summary>
    public QuoteListPreferencesDto()
        : base([
                QuoteListColumn.Quote, QuoteListColumn.Title, QuoteListColumn.Recipient,
                QuoteListColumn.Status, QuoteListColumn.Revision, QuoteListColumn.Currency,
                QuoteListColumn.Total,
            ],
            QuoteListColumn.Updated)
    {
    }
}

/// <summary>
/// One accepted quote line's view of the stock it needs.
/// </summary>
public sealed class QuoteStockRequirementDto
{
    public Guid QuoteId { get; init; }

    public string QuoteNumber { get; init; } = string.Empty;

    /// <summary>
    /// Ignored by the serializer because it is derived from QuoteNumber on every read and has no
    /// setter to bind on input.
    /// </summary>
    [JsonIgnore]
    public string QuoteReference => DocumentNumbers.QuoteReference(QuoteNumber);

    public int AcceptedVersion { get; init; }

    public Guid LineId { get; init; }

    /// <summary>The catalogue item, or null for a free (non-inventory) line.</summary>
    public Guid? ItemId { get; init; }

    public string Description { get; init; } = string.Empty;

    public string Unit { get; init; } = string.Empty;

    public decimal RequiredQuantity { get; init; }

    public decimal SuppliedQuantity { get; init; }

    // The live item's stock and flags, none snapshotted onto the quote itself.
    public decimal QuantityOnHand { get; init; }

    public bool IsActive { get; init; }

    public bool IsArchived { get; init; }

    /// <summary>
    /// Clamped at zero, so over-supply never reads as a negative need: required 10, supplied 12
    /// gives 0, not -2.
    /// </summary>
    public decimal OutstandingQuantity => Math.Max(0m, RequiredQuantity - SuppliedQuantity);

    /// <summary>
    /// How much of the outstanding quantity is not covered by stock on hand.
    /// 0 for a free (non-inventory) line, and 0 when the item is not active.
    /// </summary>
    public decimal Shortage => ItemId is null || !IsActive
        ? 0m
        : Math.Max(0m, OutstandingQuantity - QuantityOnHand);
}
