using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.DTOs.Quotes;

namespace JobTracker.Client.Avalonia.Models.Printing;

/// <summary>
/// Pre-filled message for a saved document whose PDF will be attached manually.
/// </summary>
/// <param name="Address">The saved recipient email address.</param>
/// <param name="Kind">The document type shown to the recipient.</param>
/// <param name="Reference">The human-readable document reference.</param>
/// <param name="BusinessName">The optional signing business name.</param>
public sealed record DocumentEmailDraft(
    string? Address,
    string Kind,
    string Reference,
    string? BusinessName)
{
    /// <summary>
    /// Builds a draft from the authoritative quote contact and reference.
    /// </summary>
    public static DocumentEmailDraft? From(QuoteDocumentDto? saved)
    {
        // A null document gives no draft, so the email action can be hidden or disabled.
        return saved is null
            ? null
            : new DocumentEmailDraft(
                saved.Quote.Details.Recipient.Email,
                "quote",
                saved.Quote.QuoteReference,
                saved.CompanyName);
    }

    /// <summary>
    /// Builds a draft from the authoritative invoice contact and reference.
    /// </summary>
    public static DocumentEmailDraft? From(InvoiceDto? saved)
    {
        return saved is null
            ? null
            : new DocumentEmailDraft(
                saved.Details.Recipient.Email,
                "invoice",
                saved.InvoiceReference,
                saved.SupplierName);
    }

    /// <summary>
    /// Automatic mail subject.
    /// </summary>
    public string Subject => $"Your {Kind} {Reference}";

    /// <summary>
    /// Automatic plain-text message body.
    /// </summary>
    public string Body =>
        $"Hi,\r\n\r\nPlease find your {Kind} {Reference} attached."
        + (string.IsNullOrWhiteSpace(BusinessName)
            ? string.Empty
            : "\r\n\r\nKind regards,\r\n" + BusinessName.Trim());
}
