/*
 * Holds placeholder lists and validation for sales-document spreadsheet templates. Receipts keep
 * their own full list, while quotes and invoices extend SharedFields. Each Validate chains its
 * checks with ??, so a later check runs only when the earlier one returns null, and the first
 * non-null message is the result.
 */
namespace JobTracker.Shared.Printing;

public static class ReceiptTemplateFormat
{
    #region Methods

    /// <summary>
    /// This list does not include SharedFields, so line placeholders such as LineDescription are
    /// absent, and payments use their own repeating row instead.
    /// </summary>
    public static IReadOnlyList<string> Placeholders { get; } = [
        "DocumentHeading", "InvoiceNumber", "Date", "Currency", "Title", "CustomerName",
        "ContactLine", "Phone", "Email", "PostalAddress", "CompanyName", "CompanyAddress",
        "CompanyPhone", "CompanyEmail", "CompanyLogo", "TaxNumber", "ReceiptTaxHeading",
        "TaxAmount", "PaymentDate", "PaymentReference", "PaymentAmount", "Total",
        "AmountPaid", "BalanceDue", "SettlementStatus"
    ];
    public static string? Validate(byte[] bytes) =>
        SpreadsheetTemplateFormat.Validate(bytes, Placeholders, "InvoiceNumber",
            "PaymentDate", "PaymentAmount", "AmountPaid", "BalanceDue")
        ?? SpreadsheetTemplateFormat.ValidateRepeatingRow(bytes, "Payment", "PaymentAmount");

    #endregion
}

public static class SalesDocumentTemplateFormat
{
    #region Methods

    /// <summary>
    /// Every caller gets the same repeating Line row check, keyed on LineDescription, after the
    /// general field check passes.
    /// </summary>
    public static string? Validate(byte[] bytes, IReadOnlyList<string> fields, string numberField) =>
        SpreadsheetTemplateFormat.Validate(bytes, fields, numberField)
        ?? SpreadsheetTemplateFormat.ValidateRepeatingRow(bytes, "Line", "LineDescription");

    #endregion

    public static IReadOnlyList<string> SharedFields { get; } = [
        "Title", "Description", "Terms", "Currency", "Date", "CustomerName",
        "ContactLine", "Phone", "Email", "PostalAddress", "CompanyName",
        "CompanyAddress", "CompanyPhone", "CompanyEmail", "CompanyLogo",
        "Subtotal", "Net", "TaxLabel", "TaxRate", "Tax", "Total", "LineNumber", "LineDescription", "LineQuantity", "LineUnit",
        "LineUnitPrice", "LinePriceBasis", "LineDiscount", "LineNet", "LineTax", "LineTotal",
        "LineSubtotal", "LineDisplayTotal", "ItemTotalHeading", "ItemTaxHeading", "DisplaySubtotal",
        "DiscountHeading", "DisplayDiscount", "TaxHeading", "TaxAmount"
    ];
}
