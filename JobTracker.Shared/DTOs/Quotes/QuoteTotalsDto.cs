using System;
using System.Collections.Generic;

namespace JobTracker.Shared.DTOs.Quotes;

/// <summary>
/// Aggregate totals for a quote. Total adds tax on top of Net.
/// </summary>
public sealed record QuoteTotalsDto
{
    public decimal Subtotal { get; init; }
    public decimal Discount { get; init; }
    public decimal Net { get; init; }
    public decimal Tax { get; init; }

    /// <summary>
    /// Computed and not serialized from input; Subtotal and Discount are ignored, so Net must
    /// already include the discount. Example: Net 100 and Tax 20 give Total 120.
    /// </summary>
    public decimal Total => Net + Tax;

    /// <summary>
    /// Per-line breakdown.
    /// </summary>
    public IReadOnlyList<QuoteLineTotalDto> Lines { get; init; } = Array.Empty<QuoteLineTotalDto>();
}
