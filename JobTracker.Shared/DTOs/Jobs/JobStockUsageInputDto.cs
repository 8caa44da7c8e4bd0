namespace JobTracker.Shared.DTOs.Jobs;

/// <summary>
/// Creation payload for a piece of stock consumed against a job's accepted-quote line.
/// </summary>
public sealed record JobStockUsageInputDto
{
    /// <summary>The job's accepted quote id.</summary>
    public Guid QuoteId { get; init; }

    /// <summary>The version that was accepted; must still be the quote's accepted version.</summary>
    public int AcceptedVersion { get; init; }

    /// <summary>The accepted quote line the usage is against.</summary>
    public Guid LineId { get; init; }

    /// <summary>The inventory item used; null falls back to the line's resolved item (override wins).</summary>
    public Guid? ItemId { get; init; }

    /// <summary>Units used (positive).</summary>
    public decimal Quantity { get; init; }
}
