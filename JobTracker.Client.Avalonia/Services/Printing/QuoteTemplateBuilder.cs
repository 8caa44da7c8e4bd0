/*
 * Provides two helpers for quote templates: a starter template taken from the shared sales
 * document builder for the quote kind, and a sample quote document for previews. The sample is
 * built in order: its details come first, then the shared quote calculation derives totals from
 * them, and finally details and totals are wrapped with fixed company fields in the returned
 * document.
 */
using JobTracker.Shared.Printing;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Quotes;

namespace JobTracker.Client.Avalonia.Services.Printing;

public static class QuoteTemplateBuilder
{
    /// <summary>
    /// The quote starter adds nothing of its own; the bytes come entirely from the shared builder
    /// for the quote kind.
    /// </summary>
    public static byte[] Starter() =>
        SalesDocumentTemplateBuilder.Starter(DocumentTemplateKind.Quote);

    /// <summary>
    /// Builds fixed sample data for previewing quote templates; new GUIDs are generated on each
    /// call.
    /// </summary>
    public static QuoteDocumentDto Example()
    {
        // The details are complete before calculation because the totals are derived from them;
        // before any discount, the two lines come to 3 × 90 = 270 and 6 × 180 = 1080.
        QuoteDetailsDto details = new()
        {
            Title = "Office Wi-Fi upgrade",
            Description = "Install wireless access points and test coverage throughout the office.",
            Recipient = new CustomerSnapshotDto
            {
                Name = "Alex Morgan",
                Phone = "021 555 0100",
                Email = "alex@example.test",
                Address = "12 Sample Street\nExampletown"
            },
            CurrencyCode = "NZD", TaxLabel = "GST", TaxRegistered = true,
            TaxRate = 15, TaxNumber = "123-456-789",
            Discount = new() { Kind = DiscountKind.Percentage, Value = 5 },
            Lines = [
                new()
                {
                    // The second line has its own fixed-amount discount on top of the quote-wide
                    // percentage, so the preview shows both discount kinds.
                    LineId = Guid.NewGuid(), Description = "Network setup and testing",
                    Unit = "hour", Quantity = 3, UnitPrice = 90
                },
                new()
                {
                    LineId = Guid.NewGuid(), Description = "Wireless access point",
                    Unit = "each", Quantity = 6, UnitPrice = 180,
                    Discount = new() { Kind = DiscountKind.FixedAmount, Value = 30 }
                }
            ],
            Terms = "Please contact us to confirm the scope and arrange a suitable date."
        };
        // Totals come from the shared calculation rather than being written by hand, so the
        // preview matches real quotes; if the sample data fails validation, the error is thrown.
        if (!Shared.Quotes.QuoteCalculation.TryCalculate(
                details, out var totals, out var error))
            throw new InvalidOperationException(error);

        // The totals are paired with the same details object they were calculated from, so the
        // preview's figures match its lines.
        return new()
        {
            CompanyName = "Example Services",
            CompanyAddress = "42 Example Road",
            CompanyPhone = "0800 555 010",
            CompanyEmail = "office@example.test",
            Quote = new()
            {
                QuoteId = Guid.NewGuid(), QuoteNumber = "261028123",
                Version = 1, Status = QuoteStatus.Draft,
                CreatedUtc = new(2026, 10, 28), Details = details,
                Totals = totals
            }
        };
    }
}
