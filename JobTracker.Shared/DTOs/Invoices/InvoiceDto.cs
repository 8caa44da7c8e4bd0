/*
 * Carries a complete invoice between layers by extending the summary record with source flags,
 * customer identifiers, document details and totals, supplier details, issue and void dates, and
 * lists of links and payments. Each InvoiceLinkDto derives its display Label and Purpose text from
 * its own properties.
 */
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Enums.Invoices;

namespace JobTracker.Shared.DTOs.Invoices;

/// <summary>Full invoice. The repeated customer–supplier details are deliberate; nothing is inherited from a later customer or supplier profile.</summary>
public sealed record InvoiceDto : InvoiceSummaryDto
{
    public string SourceFingerprint { get; init; } = string.Empty;
    public bool ChooseCompletionQuote { get; init; }
    public bool RequiresAcceptance { get; init; }
    public Guid? CompletionId { get; init; }
    public bool HasQuoteSource { get; init; }
    public bool IsDeleted { get; init; }
    public Guid? CustomerId { get; init; }
    public Guid? ContactCustomerId { get; init; }
    public SalesDocumentDetailsDto Details { get; init; } = new();
    public QuoteTotalsDto Totals { get; init; } = new();
    public PriceTaxBasis DisplayTaxBasis { get; init; }
    public string TemplateVersion { get; init; } = string.Empty;
    public string? DocumentLogoVersion { get; init; }
    public string SupplierName { get; init; } = string.Empty;
    public string? SupplierAddress { get; init; }
    public string? SupplierEmail { get; init; }
    public string? SupplierPhone { get; init; }
    public string TaxNumber { get; init; } = string.Empty;
    public DateOnly? IssueDate { get; init; }
    public DateOnly? VoidDate { get; init; }
    public string? VoidReason { get; init; }
    /// <summary>
    /// Both collections default to empty rather than null, so callers can enumerate them without a
    /// null check unless a caller explicitly sets null.
    /// </summary>
    public IReadOnlyList<InvoiceLinkDto> Links { get; init; } = [];
    public IReadOnlyList<InvoicePaymentDto> Payments { get; init; } = [];
}

public sealed record InvoiceLinkDto
{
    public InvoiceLinkKind Kind { get; init; }
    public Guid RecordId { get; init; }
    public string Reference { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public int? SuppliedVersion { get; init; }
    public int? QuoteVersion { get; init; }
    /// <summary>
    /// This flag is left out of System.Text.Json serialization, so a link that is deserialized
    /// always reads false here.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool CanRemoveBeforeSave { get; init; }
    public string Label => $"{Reference} · {Title}";
    /// <summary>
    /// QuoteVersion wins over SuppliedVersion: with QuoteVersion 3 and SuppliedVersion 2 this reads
    /// "Source quote, version 3"; with neither set it falls back to "Reference".
    /// </summary>
    public string Purpose => QuoteVersion is { } qv ? $"Source quote, version {qv}"
             : SuppliedVersion is { } sv ? $"Completed work, quote version {sv}" : "Reference";
}
