using JobTracker.Shared.Enums.Quotes;
using JobTracker.Shared.Numbering;

namespace JobTracker.Shared.DTOs.Quotes;

/// <summary>
/// Full quote detail returned by the API: the quote's own fields, its details and aggregated totals,
/// the revision's issued stock requirements, every job on the quote and the current revision's versions.
///
/// The jobs carry the customer context too — the quote's customer and contact are the root defaults
/// and each job may differ.
///
/// The jobs collection lists every job bound to the quote, each identified by a stable JobId.
/// </summary>
public sealed record QuoteDto
{
    /// <summary>Quote identifier (GUID / UUIDv7).</summary>
    public Guid QuoteId { get; init; }

    /// <summary>Organisation the quote belongs to.</summary>
    public Guid OrganizationId { get; init; }

    /// <summary>
    /// Quote number (e.g. 3030); display it via QuoteReference.
    /// </summary>
    public string QuoteNumber { get; init; } = string.Empty;

    /// <summary>
    /// The decorated external reference, derived from QuoteNumber.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string QuoteReference => DocumentNumbers.QuoteReference(this.QuoteNumber);

    /// <summary>
    /// Revision counter of this quote.
    /// </summary>
    public long Revision { get; init; }

    /// <summary>
    /// Document version number.
    /// </summary>
    public int Version { get; init; }
    
    /// <summary>
    /// Issuance lifecycle status.
    /// </summary>
    public QuoteStatus Status { get; init; }

    /// <summary>
    /// Customer the quote is for; null when no customer is recorded.
    /// </summary>
    public Guid? CustomerId { get; init; }

    /// <summary>
    /// The named contact person the quote is for; null when no contact is recorded.
    /// </summary>
    public Guid? ContactCustomerId { get; init; }

    /// <summary>The configuration, pricing and job details captured for the quote.</summary>
    public QuoteDetailsDto Details { get; init; } = new();

    /// <summary>The aggregated totals of the quote.</summary>
    public QuoteTotalsDto Totals { get; init; } = new();

    /// <summary>
    /// UTC timestamp of the most recent stock check.
    /// </summary>
    public DateTime CheckedAtUtc { get; init; }

    /// <summary>UTC timestamp when the quote record was first created.</summary>
    public DateTime CreatedUtc { get; init; }

    /// <summary>UTC timestamp of the last update to the quote record.</summary>
    public DateTime UpdatedUtc { get; init; }

    /// <summary>
    /// UTC timestamp when the customer accepted; null while the quote is unaccepted.
    /// </summary>
    public DateTime? AcceptedUtc { get; init; }

    /// <summary>The name recorded at accept time.</summary>
    public string? AcceptedByName { get; init; }

    /// <summary>
    /// The expiry; null until a validity period is recorded.
    /// </summary>
    public DateTime? ExpiresUtc { get; init; }

    /// <summary>
    /// UTC timestamp when the customer declined; null while the quote is undeclined.
    /// </summary>
    public DateTime? DeclinedUtc { get; init; }

    /// <summary>The free-text reason the customer gave when declining.</summary>
    public string? DeclineReason { get; init; }

    /// <summary>
    /// The issued stock requirements for this quote's current revision; empty when there are none.
    /// </summary>
    public IReadOnlyList<QuoteStockRequirementDto> StockRequirements { get; init; } = [];

    /// <summary>
    /// Every job on the quote, each with its stable JobId. Empty until a job is bound.
    /// </summary>
    public IReadOnlyList<QuoteJobDto> Jobs { get; init; } = [];

    /// <summary>
    /// The current revision's versions of the quote.
    /// </summary>
    public IReadOnlyList<QuoteVersionDto> Versions { get; init; } = [];
}
