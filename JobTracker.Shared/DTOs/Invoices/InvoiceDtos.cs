/*
 * Records that carry invoice data between layers and are serialized with System.Text.Json. Each
 * summary holds stored values and computes its reference, local time, balance and display text
 * from them, and a page wraps a list of summaries with a flag for further results.
 */
using System.Text.Json.Serialization;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Numbering;

namespace JobTracker.Shared.DTOs.Invoices;

public record InvoiceSummaryDto
{
    public Guid OrganizationId { get; init; }

    public Guid InvoiceId { get; init; }

    public string InvoiceNumber { get; init; } = string.Empty;

    public string InvoiceReference => DocumentNumbers.InvoiceReference(InvoiceNumber);

    public bool HasPaymentHistory { get; init; }

    public int? LinkedQuoteVersion { get; init; }

    public long Revision { get; init; }

    public InvoiceStatus Status { get; init; }

    public DateTime UpdatedUtc { get; init; }

    /// <summary>
    /// SpecifyKind makes the value count as UTC even when its Kind is Local, which ToLocalTime
    /// would otherwise return unchanged.
    /// </summary>
    public DateTime UpdatedLocal => DateTime.SpecifyKind(UpdatedUtc, DateTimeKind.Utc).ToLocalTime();

    public DateOnly? DueDate { get; init; }

    /// <summary>
    /// Kept out of JSON output; this is the short date in the current culture, and empty when
    /// DueDate is null.
    /// </summary>
    [JsonIgnore]
    public string DueDateDisplay => DueDate?.ToString("d") ?? string.Empty;

    public string Title { get; init; } = string.Empty;

    public string CustomerName { get; init; } = string.Empty;

    public string CurrencyCode { get; init; } = string.Empty;

    public decimal Total { get; init; }

    public decimal Paid { get; init; }

    /// <summary>
    /// Void invoices always report zero; otherwise Total 100 and Paid 40 give 60, and overpayment
    /// gives a negative balance.
    /// </summary>
    public decimal Balance => Status == InvoiceStatus.Void ? 0 : Total - Paid;

    /// <summary>
    /// Only PartlyPaid gets a spaced label; other statuses show their enum name.
    /// </summary>
    public string StatusDisplay => Status == InvoiceStatus.PartlyPaid ? "Partly paid" : Status.ToString();
}

public sealed record InvoicePageDto
{
    public IReadOnlyList<InvoiceSummaryDto> Items { get; init; } = Array.Empty<InvoiceSummaryDto>();

    public bool HasMore { get; init; }
}

public sealed record InvoicePaymentDto
{
    public Guid PaymentId { get; init; }

    public DateOnly Date { get; init; }

    public decimal Amount { get; init; }

    public string Reference { get; init; } = string.Empty;

    public Guid? ReplacesPaymentId { get; init; }

    public DateTime? ReversedUtc { get; init; }

    public string? ReversalReason { get; init; }

    /// <summary>
    /// Both suffixes can appear together when a corrected receipt is later reversed.
    /// </summary>
    public string Label
        => $"{Date:d} · {Amount:N2} {Reference}"
            + (ReplacesPaymentId is null ? string.Empty : " (corrected receipt)")
            + (ReversedUtc is null ? string.Empty : $" (reversed: {ReversalReason})");
}

public sealed record InvoiceOriginDto
(
    InvoiceLinkKind Kind,
    Guid RecordId,
    long Revision,
    int? QuoteVersion = null,
    QuoteDraftChoice DraftChoice = QuoteDraftChoice.None,
    Guid? CompletionId = null,
    Guid? CompletionQuoteId = null
);
