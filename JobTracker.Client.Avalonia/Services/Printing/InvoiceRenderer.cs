/*
 * Builds printable invoices, credit notes and receipts. It fills a dictionary of named placeholder
 * values and hands it, with a spreadsheet template, to SpreadsheetSalesDocumentRenderer.
 * CustomerFields supplies the shared recipient, supplier and money values, which Create and
 * CreateReceipt then override. Create picks the document kind from the correction flag and the
 * issue date, and negates lines and totals for a credit note. A caller template is passed on only
 * after validation, and credit notes always use the built-in credit-note template. CreateReceipt
 * renders one row per unreversed payment. Example builds a sample invoice from the sample quote.
 */
using JobTracker.Client.Avalonia.Enums.Printing;
using JobTracker.Client.Avalonia.Models.Printing;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Printing;

namespace JobTracker.Client.Avalonia.Services.Printing;

public static class InvoiceRenderer
{
    /// <summary>Representative invoice-number style preview for designer blueprint thumbnails.</summary>
    public static InvoiceDto Example()
    {
        // Reuses the sample quote's number, details and totals. Paid is 75, which matches the two
        // payments of 50 and 25.
        var quote = QuoteTemplateBuilder.Example();
        return new InvoiceDto
        {
            InvoiceNumber = quote.Quote.QuoteNumber, Status = InvoiceStatus.PartlyPaid,
            CurrencyCode = quote.Quote.Details.CurrencyCode, IssueDate = new DateOnly(2026, 10, 28),
            DueDate = new DateOnly(2026, 11, 11), SupplierName = quote.CompanyName,
            SupplierAddress = quote.CompanyAddress, SupplierPhone = quote.CompanyPhone, SupplierEmail = quote.CompanyEmail,
            CustomerName = quote.Quote.Details.Recipient.Name, TaxNumber = "123‑456‑789",
            Details = quote.Quote.Details with { Terms = "Payment is due within 14 days. Please include the invoice number as your payment reference." },
            Totals = quote.Quote.Totals, Total = quote.Quote.Totals.Total, Paid = 75m,
            Payments = new[]
            {
                new InvoicePaymentDto { Date = new DateOnly(2026, 10, 29), Amount = 50m, Reference = "Bank transfer" },
                new InvoicePaymentDto { Date = new DateOnly(2026, 11, 2), Amount = 25m, Reference = "Card payment" },
            },
        };
    }

    public static PrintDocument Create(InvoiceDto invoice, bool correction, JobCardPaper paper,
        CancellationToken ct = default, byte[]? template = null, byte[]? logo = null)
    {
        // A credit note needs an invoice that is both Void and was issued; drafts and live
        // invoices throw here.
        if (correction && (invoice.Status != InvoiceStatus.Void || !invoice.IssueDate.HasValue))
            throw new InvalidOperationException("A credit note is available for a voided issued invoice.");
        // Credit notes always use the dedicated credit-note layout.
        template = correction ? null : template;
        // Only a non-credit-note template reaches validation, because the line above clears it for
        // corrections.
        if (template is not null)
        {
            var problem = InvoiceTemplateFormat.Validate(template);
            if (problem is not null) throw new InvalidOperationException(problem);
        }
        var details = invoice.Details;
        var totals = invoice.Totals;
        // For a credit note the void date is used; when that date is null the Date field reads
        // "Draft".
        var date = correction ? invoice.VoidDate : invoice.IssueDate;
        // Correction gives "Credit note", an issued invoice gives "Invoice", and one with no issue
        // date gives "Draft invoice"; the heading is this text in upper case.
        var kind = correction ? "Credit note" : invoice.IssueDate.HasValue ? "Invoice" : "Draft invoice";
        if (correction)
        {
            // Prices are kept and only quantities flip sign, so a quantity of 3 prints as -3.
            details = details with { Lines = details.Lines.Select(line => line with { Quantity = -line.Quantity }).ToArray() };
            // Total is computed from the negated Net and Tax, so it is the negated invoice total;
            // the template's totals come from these fields.
            totals = new QuoteTotalsDto
            {
                Subtotal = -totals.Subtotal, Discount = -totals.Discount, Net = -totals.Net, Tax = -totals.Tax,
                Lines = totals.Lines.Select(line => line with
                {
                    LineDiscount = -line.LineDiscount, QuoteDiscount = -line.QuoteDiscount, Net = -line.Net, Tax = -line.Tax,
                }).ToArray(),
            };
        }
        var values = CustomerFields(invoice);
        values["DocumentHeading"] = kind.ToUpperInvariant();
        values["Date"] = date?.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "Draft";
        // The Due text appears only on a non-credit invoice that is Unpaid or PartlyPaid and has a
        // due date, for example "Due 11 Nov 2026".
        values["Due"] = !correction && invoice.Status is InvoiceStatus.Unpaid or InvoiceStatus.PartlyPaid && invoice.DueDate.HasValue
            ? $"Due {invoice.DueDate.Value:d MMM yyyy}" : string.Empty;
        // A credit note cites the invoice reference, its issue date and the void reason; a voided
        // invoice printed normally just says "Invoice voided".
        values["Correction"] = correction
            ? $"Full credit for {invoice.InvoiceReference}, issued {invoice.IssueDate:d MMM yyyy}. {invoice.VoidReason}"
            : invoice.Status == InvoiceStatus.Void ? "Invoice voided" : string.Empty;
        values["RecipientHeading"] = correction ? "Credited to" : "Bill to";
        // Terms and their heading are blanked for credit notes, and the heading is also blank when
        // the terms are whitespace.
        values["TermsHeading"] = !correction && !string.IsNullOrWhiteSpace(details.Terms) ? "Terms" : string.Empty;
        values["Terms"] = correction ? string.Empty : details.Terms;
        values["Description"] = details.Description;
        // Invoice amounts are stored as positive document totals; present the discount as a line
        // adjustment so the arithmetic reads Subtotal - Discount = Net, plus VAT, equals Total.
        values["InvoiceDiscount"] = SpreadsheetSalesDocumentRenderer.Money(-totals.Discount);
        values["Subtotal"] = SpreadsheetSalesDocumentRenderer.Money(totals.Subtotal);
        values["Net"] = SpreadsheetSalesDocumentRenderer.Money(totals.Net);
        // Replaces the stored invoice total from CustomerFields with the possibly negated computed
        // total.
        values["Total"] = SpreadsheetSalesDocumentRenderer.Money(totals.Total);
        // Only a non-credit invoice with an issue date counts as issued, which controls the paid
        // and balance rows below.
        var issuedInvoice = !correction && invoice.IssueDate.HasValue;
        values["PaidHeading"] = issuedInvoice && invoice.Paid != 0m ? "Amount paid" : string.Empty;
        if (values["PaidHeading"].Length == 0) values["AmountPaid"] = string.Empty; // hide an empty ledger value
        values["BalanceHeading"] = issuedInvoice ? "Balance owing" : "Total";
        // Drafts and credit notes show the document total in the balance slot under the heading
        // "Total", and clear the settlement status.
        if (!issuedInvoice)
        {
            values["BalanceDue"] = SpreadsheetSalesDocumentRenderer.Money(totals.Total);
            values["SettlementStatus"] = "";
        }
        // Labels that carry the currency code, such as "Balance owing EUR". They are passed only
        // for a custom template on an issued invoice, and the paid label is added only when
        // something was paid.
        var starterTotals = new Dictionary<string, string> { ["BalanceDue"] = $"Balance owing {details.CurrencyCode}" };
        if (invoice.Paid != 0m) starterTotals.Add("AmountPaid", $"Amount paid {details.CurrencyCode}");
        // Template priority: the caller's template, then the credit-note template for corrections,
        // then the starter invoice template.
        return SpreadsheetSalesDocumentRenderer.Render(template ?? (correction ? SalesDocumentTemplateBuilder.CreditNote()
                : SalesDocumentTemplateBuilder.Starter(DocumentTemplateKind.Invoice)), details, totals,
            invoice.DisplayTaxBasis, values, kind, invoice.InvoiceReference, logo, paper, ct,
            template is not null && issuedInvoice ? starterTotals : null);
    }

    /// <summary>
    /// Renders a receipt listing the invoice's unreversed payments, one row per payment.
    /// </summary>
    public static PrintDocument CreateReceipt(InvoiceDto invoice, JobCardPaper paper,
        CancellationToken ct = default, byte[]? template = null, byte[]? logo = null)
    {
        // Reversed payments are dropped, and the rest are ordered by date so the last element is
        // the latest payment.
        var payments = invoice.Payments.Where(payment => !payment.ReversedUtc.HasValue)
            .OrderBy(payment => payment.Date).ToArray();
        // Drafts, and invoices whose payments are all reversed, cannot produce a receipt.
        if (!invoice.IssueDate.HasValue || payments.Length == 0)
            throw new InvalidOperationException("Record a payment before printing a receipt.");
        if (template is not null)
        {
            var problem = ReceiptTemplateFormat.Validate(template);
            if (problem is not null) throw new InvalidOperationException(problem);
        }
        var values = CustomerFields(invoice);
        values["DocumentHeading"] = "RECEIPT";
        // The tax heading and amount are blank unless the invoice details are tax registered; the
        // heading combines the tax label and the formatted rate.
        values["ReceiptTaxHeading"] = !invoice.Details.TaxRegistered ? "" :
            invoice.Details.TaxLabel + " on invoice (" + SpreadsheetSalesDocumentRenderer.Number(invoice.Details.TaxRate) + "%)";
        values["TaxAmount"] = !invoice.Details.TaxRegistered ? "" : SpreadsheetSalesDocumentRenderer.Money(invoice.Totals.Tax);
        // The receipt is dated by its latest unreversed payment.
        values["Date"] = payments[^1].Date.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        // Each row is a full copy of the shared values plus its own payment date, reference and
        // amount.
        var rows = payments.Select(payment => new Dictionary<string, string>(values)
        {
            ["PaymentDate"] = payment.Date.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
            ["PaymentReference"] = payment.Reference,
            ["PaymentAmount"] = SpreadsheetSalesDocumentRenderer.Money(payment.Amount),
        }).ToArray();
        // PaymentAmount is named as the row amount key, and paginateLedger lets the payment rows
        // continue across pages.
        return SpreadsheetSalesDocumentRenderer.RenderRows(template ?? SalesDocumentTemplateBuilder.Starter(DocumentTemplateKind.Receipt), rows, values,
            "PaymentAmount", "Payment", "Receipt", invoice.InvoiceReference, logo, paper, ct, paginateLedger: true);
    }

    /// <summary>
    /// Builds the shared values both documents start from; the money fields use the invoice's
    /// stored Total, Paid and Balance.
    /// </summary>
    private static Dictionary<string, string> CustomerFields(InvoiceDto invoice)
    {
        var details = invoice.Details;
        var values = new Dictionary<string, string>
        {
            ["InvoiceNumber"] = invoice.InvoiceReference,
            ["Currency"] = details.CurrencyCode,
            ["Title"] = details.Title,
            ["CustomerName"] = string.IsNullOrWhiteSpace(invoice.CustomerName) ? details.Recipient.Name : invoice.CustomerName,
            ["ContactLine"] = SpreadsheetSalesDocumentRenderer.ContactLine(invoice.CustomerName, details.Recipient.Name),
            ["Phone"] = details.Recipient.Phone ?? string.Empty, ["Email"] = details.Recipient.Email ?? string.Empty,
            ["PostalAddress"] = details.Recipient.Address ?? string.Empty,
            ["CompanyName"] = invoice.SupplierName, ["CompanyAddress"] = invoice.SupplierAddress ?? string.Empty,
            ["CompanyPhone"] = invoice.SupplierPhone ?? string.Empty, ["CompanyEmail"] = invoice.SupplierEmail ?? string.Empty,
            ["CompanyLogo"] = string.Empty,
            ["TaxNumber"] = SpreadsheetSalesDocumentRenderer.RegistrationNumber(details, invoice.TaxNumber),
            ["Total"] = SpreadsheetSalesDocumentRenderer.Money(invoice.Total),
            ["AmountPaid"] = SpreadsheetSalesDocumentRenderer.Money(invoice.Paid),
            ["BalanceDue"] = SpreadsheetSalesDocumentRenderer.Money(invoice.Balance),
        };
        // Statuses outside the four listed leave the settlement text empty.
        values["SettlementStatus"] = invoice.Status switch
        {
            InvoiceStatus.Paid => "Paid in full",
            InvoiceStatus.PartlyPaid => "Partly paid",
            InvoiceStatus.Void => "Invoice voided",
            InvoiceStatus.Unpaid => "Unpaid",
            _ => string.Empty,
        };
        return values;
    }
}
