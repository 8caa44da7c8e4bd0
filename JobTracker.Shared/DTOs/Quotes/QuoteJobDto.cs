using JobTracker.Shared.Numbering;

namespace JobTracker.Shared.DTOs.Quotes;

/// <summary>
/// A job on the quote, as the quote detail page needs it: its stable identity and its display fields
/// (a quote holds several jobs).
///
/// The customer context rides along: CustomerName is who the job is for, and CustomerDiffers flags a
/// job whose customer is not the quote's customer.
/// </summary>
public sealed record QuoteJobDto
{
    /// <summary>Job identity (GUID/UUIDv7).</summary>
    public Guid JobId { get; init; }

    /// <summary>
    /// Job number (e.g. 20030); display it via JobReference.
    /// </summary>
    public string JobNumber { get; init; } = string.Empty;

    /// <summary>The decorated external reference, derived from JobNumber.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string JobReference => DocumentNumbers.JobReference(this.JobNumber);

    /// <summary>
    /// Job title presented to users.
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Who the job is for (its own customer).</summary>
    public string CustomerName { get; init; } = string.Empty;

    /// <summary>
    /// True when the job belongs to a different customer than the quote itself; false when they match.
    /// </summary>
    public bool CustomerDiffers { get; init; }
}
