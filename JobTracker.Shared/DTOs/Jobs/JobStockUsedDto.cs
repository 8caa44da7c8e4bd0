namespace JobTracker.Shared.DTOs.Jobs;

/// <summary>
/// Flat use-list row: one piece of stock consumed against a quote line,
/// with the quote reference, description, unit, and quantity.
/// </summary>
public sealed class JobStockUsedDto
{
    /// <summary>Parent quote id.</summary>
    public Guid QuoteId { get; init; }

    /// <summary>Immutable quote number ("YYYYMMDD-seq"); empty for ad hoc quotes.</summary>
    public string QuoteNumber { get; init; } = string.Empty;

    /// <summary>Formatted reference (<see cref="Numbering.DocumentNumbers.QuoteReference"/>) for display; empty for ad hoc quotes.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Always)]
    public string QuoteReference => Numbering.DocumentNumbers.QuoteReference(QuoteNumber);

    /// <summary>Accepted version the usage was made against.</summary>
    public int AcceptedVersion { get; init; }

    /// <summary>Accepted quote line id.</summary>
    public Guid LineId { get; init; }

    /// <summary>Inventory item used; null only if the item row is absent.</summary>
    public Guid? ItemId { get; init; }

    /// <summary>Line description (the inventory item's, when line-backed).</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Unit of measure.</summary>
    public string Unit { get; init; } = string.Empty;

    /// <summary>Units used (positive).</summary>
    public decimal Quantity { get; init; }
}
