/*
 * Lists the placeholder names an invoice spreadsheet template may use, which are the shared
 * sales-document fields plus invoice-only ones, and validates template bytes against that list
 * with InvoiceNumber as the number field.
 */
namespace JobTracker.Shared.Printing;

public static class InvoiceTemplateFormat
{
    #region Methods

    public static IReadOnlyList<string> Placeholders { get; } = [.. SalesDocumentTemplateFormat.SharedFields,
        "InvoiceNumber", "DocumentHeading", "Due", "TaxNumber", "RecipientHeading",
        "TermsHeading", "InvoiceDiscount", "LineInvoiceDiscount", "Correction",
        "AmountPaid", "BalanceDue", "SettlementStatus", "PaidHeading", "BalanceHeading"];
    public static string? Validate(byte[] bytes) => SalesDocumentTemplateFormat.Validate(
        bytes, Placeholders, "InvoiceNumber");

    #endregion
}
