using JobTracker.Shared.Enums.Quotes;
using JobTracker.Shared.Numbering;
using System;
using System.Text.Json.Serialization;

namespace JobTracker.Shared.DTOs.Quotes;

/// <summary>
/// A compact read model for the list/overview page.
/// </summary>
public sealed record QuoteSummaryDto
{
    /// <summary>
    /// QuoteId and OrganizationId default to Guid.Empty when absent from the payload, so an unset
    /// id is not null.
    /// </summary>
    public Guid QuoteId { get; init; }
    public Guid OrganizationId { get; init; }

    /// <summary>
    /// Human-friendly quote number.
    /// </summary>
    public string QuoteNumber { get; init; } = string.Empty;

    /// <summary>
    /// External reference of the quote, derived from the quote number.
    /// </summary>
    [JsonIgnore]
    public string QuoteReference => DocumentNumbers.QuoteReference(QuoteNumber);

    /// <summary>
    /// Revision of the quote header.
    /// </summary>
    public long Revision { get; init; }

    /// <summary>
    /// Current version number.
    /// </summary>
    public int Version { get; init; }

    public QuoteStatus Status { get; init; }
    public string Title { get; init; } = string.Empty;
    public string RecipientName { get; init; } = string.Empty;
    /// <summary>
    /// Text fields default to empty strings, so a list page gets "" rather than null for a missing
    /// title, recipient or currency code.
    /// </summary>
    public string CurrencyCode { get; init; } = string.Empty;

    public DateTime CreatedUtc { get; init; }
    public DateTime UpdatedUtc { get; init; }

    /// <summary>
    /// Expiry of the quote, if any.
    /// </summary>
    public DateTime? ExpiresUtc { get; init; }

    /// <summary>
    /// Total value of the quote.
    /// </summary>
    public decimal Total { get; init; }
}
