/*
 * Builds the quote placeholder list from the shared sales-document fields plus quote-only ones,
 * and validates templates with QuoteNumber as the number field.
 */
namespace JobTracker.Shared.Printing;

public static class QuoteTemplateFormat
{
    #region Methods

    public static IReadOnlyList<string> Placeholders { get; } = [.. SalesDocumentTemplateFormat.SharedFields,
        "QuoteNumber", "Revision", "Status", "ValidUntil", "CompanyWebsite", "TaxNumber",
        "QuoteDiscount", "LineQuoteDiscount"];
    public static string? Validate(byte[] bytes) => SalesDocumentTemplateFormat.Validate(
        bytes, Placeholders, "QuoteNumber");

    #endregion
}
