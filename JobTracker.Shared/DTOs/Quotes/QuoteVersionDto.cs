using JobTracker.Shared.Numbering;
using System;
using System.Text.Json.Serialization;

namespace JobTracker.Shared.DTOs.Quotes;

/// <summary>
/// The state of an issued version of a quote.
/// </summary>
public sealed record QuoteVersionDto
{
    /// <summary>
    /// Number of the invoice linked to this version; null if none.
    /// </summary>
    public string? ActiveInvoiceNumber { get; init; }

    /// <summary>
    /// External reference of the invoice; null if there is no invoice number.
    /// </summary>
    [JsonIgnore]
    public string? ActiveInvoiceReference => ActiveInvoiceNumber == null ? null : DocumentNumbers.InvoiceReference(ActiveInvoiceNumber);

    /// <summary>
    /// Sequential number of the version.
    /// </summary>
    public int Version { get; init; }

    /// <summary>
    /// When this version was issued.
    /// </summary>
    public DateTime IssuedUtc { get; init; }

    /// <summary>
    /// A null AcceptedUtc or DeclinedUtc means the version has not been accepted or declined; the
    /// record itself does not stop both from being set.
    /// </summary>
    public DateTime? AcceptedUtc { get; init; }
    public string? AcceptedByName { get; init; }

    public DateTime? ExpiresUtc { get; init; }

    public DateTime? DeclinedUtc { get; init; }
    public string? DeclineReason { get; init; }
}
