/*
 * Validates a quote template, builds its placeholder values from the quote, and passes them with
 * the quote's lines and totals to SpreadsheetSalesDocumentRenderer.Render, labelled "Quote" and
 * the quote reference.
 */
using GemBox.Spreadsheet;
using JobTracker.Client.Avalonia.Enums.Printing;
using JobTracker.Client.Avalonia.Models.Printing;
using JobTracker.Shared.DTOs.Quotes;

namespace JobTracker.Client.Avalonia.Services.Printing;

public static class SpreadsheetQuoteRenderer
{
    /// <summary>
    /// Registers the library licence before this class renders anything.
    /// </summary>
    static SpreadsheetQuoteRenderer() => SpreadsheetInfo.SetLicense("FREE-LIMITED-KEY");

    public static PrintDocument Create(byte[] template, QuoteDocumentDto source, byte[] logo,
        JobCardPaper paper, CancellationToken ct = default)
    {
        var templateError = Shared.Printing.QuoteTemplateFormat.Validate(template);
        // An invalid template stops rendering with the validator's own message.
        if (templateError is not null) throw new InvalidOperationException(templateError);
        return SpreadsheetSalesDocumentRenderer.Render(template, source.Quote.Details, source.Quote.Totals, source.DisplayTaxBasis,
            Values(source), "Quote", source.Quote.QuoteReference, logo, paper, ct, null);
    }

    /// <summary>
    /// Optional contact and company fields become empty strings, so paired cells trim cleanly and
    /// empty values are never copied to continuation pages. The dictionary covers every placeholder
    /// the template may use, because FillCell fails on a missing name.
    /// </summary>
    private static Dictionary<string, string> Values(QuoteDocumentDto document)
    {
        var quote = document.Quote;
        var details = quote.Details;
        var totals = quote.Totals;
        return new()
        {
            ["QuoteNumber"] = quote.QuoteReference,
            ["Revision"] = quote.Version.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["Status"] = quote.Status.ToString(),
            ["ValidUntil"] = quote.ExpiresUtc is { } expires ? DateTime.SpecifyKind(expires.AddTicks(-1), DateTimeKind.Utc).ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : details.ValidUntil?.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "30 days after issue",
            ["Title"] = details.Title,
            ["Description"] = details.Description,
            ["Terms"] = details.Terms,
            ["Currency"] = details.CurrencyCode,
            ["Date"] = (document.DocumentDateUtc == default ? quote.CreatedUtc : document.DocumentDateUtc).ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
            ["CustomerName"] = details.CustomerName ?? details.Recipient.Name,
            ["ContactLine"] = SpreadsheetSalesDocumentRenderer.ContactLine(details.CustomerName, details.Recipient.Name),
            ["Phone"] = details.Recipient.Phone ?? "",
            ["Email"] = details.Recipient.Email ?? "",
            ["PostalAddress"] = details.Recipient.Address ?? "",
            ["CompanyName"] = document.CompanyName,
            ["CompanyAddress"] = document.CompanyAddress ?? "",
            ["CompanyPhone"] = document.CompanyPhone ?? "",
            ["CompanyEmail"] = document.CompanyEmail ?? "",
            ["CompanyWebsite"] = document.CompanyWebsite ?? "",
            ["CompanyLogo"] = "",
            ["TaxNumber"] = SpreadsheetSalesDocumentRenderer.RegistrationNumber(details, details.TaxNumber),
            ["Subtotal"] = SpreadsheetSalesDocumentRenderer.Money(totals.Subtotal),
            ["QuoteDiscount"] = SpreadsheetSalesDocumentRenderer.Money(totals.Discount),
            ["Net"] = SpreadsheetSalesDocumentRenderer.Money(totals.Net),
            ["Total"] = SpreadsheetSalesDocumentRenderer.Money(totals.Total)
        };
    }
}
