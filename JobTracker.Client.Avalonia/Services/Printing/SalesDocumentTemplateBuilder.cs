/*
 * Builds a one-sheet XLSX layout in memory for a quote, invoice, receipt or credit note and
 * returns the saved bytes. The layout holds literal labels and {Name} placeholders. Starter and
 * CreditNote both call Build. Build picks wording from two flags, invoice and receipt, and every
 * other kind gets the quote text. The creditNote flag changes only the totals block of the invoice
 * layout. Most text goes through the local PlaceText, which merges, styles and sets a row height,
 * so the order of calls on a row matters.
 */
using System.IO;
using JobTracker.Shared.Printing;
using GemBox.Spreadsheet;
namespace JobTracker.Client.Avalonia.Services.Printing;
public static class SalesDocumentTemplateBuilder
{
    /// <summary>
    /// Only Invoice and Receipt are tested in Build, so any other kind passed here produces the
    /// quote layout.
    /// </summary>
    public static byte[] Starter(DocumentTemplateKind kind = DocumentTemplateKind.Quote) => Build(kind, false);
    /// <summary>
    /// Uses the invoice layout, but with creditNote set, so the paid and balance rows give way to a
    /// plain Total row.
    /// </summary>
    internal static byte[] CreditNote() => Build(DocumentTemplateKind.Invoice, true);

    private static byte[] Build(DocumentTemplateKind kind, bool creditNote)
    {
        // The license is set before the ExcelFile is created, and this happens again on every
        // build.
        SpreadsheetInfo.SetLicense("FREE-LIMITED-KEY");
        bool invoice = kind == DocumentTemplateKind.Invoice;
        bool receipt = kind == DocumentTemplateKind.Receipt;
        ExcelFile file = new(); ExcelWorksheet sheet = file.Worksheets.Add(kind.ToString());
        // Both width sets add up to 554 pt, so the printed width is the same for every kind.
        // Receipts widen column B for the merged date column, and the other kinds widen column A
        // for line descriptions.
        double[] widths = receipt ? [25, 221, 42, 46, 85, 61, 74] : [197, 34, 70, 60, 58, 55, 80];
        for (int i = 0; i < widths.Length; i++) sheet.Columns[i].SetWidth(widths[i], LengthUnit.Point);
        // Styling A1:G26 covers every row the layout writes to.
        sheet.Cells.GetSubrange("A1:G26").Style.Font.Name = "Arial";
        // GemBox font sizes are in twentieths of a point, so 180 is 9 pt. The other sizes passed
        // to PlaceText follow the same unit.
        sheet.Cells.GetSubrange("A1:G26").Style.Font.Size = 180;
        sheet.Cells.GetSubrange("A1:G26").Style.VerticalAlignment = VerticalAlignmentStyle.Center;
        // This sets a 19 pt baseline for every row. Each later PlaceText call overrides the height of its
        // first row, and the last call on a row wins. For example, E7:G7 at 36 replaces A7:D7's
        // 27.
        for (int r = 0; r < 26; r++) sheet.Rows[r].SetHeight(19, LengthUnit.Point);
        PlaceText("A1:D1", invoice || receipt ? "{DocumentHeading}" : "QUOTE", 32, 420, true);
        PlaceText("E1:G1", receipt ? "Invoice {InvoiceNumber}" : invoice ? "{InvoiceNumber}" : "{QuoteNumber}", 32, 340, true);
        sheet.Cells["E1"].Style.HorizontalAlignment = HorizontalAlignmentStyle.Right;
        PlaceText("A2:D2", "{CompanyName}", 23, 280, true);
        // The logo area spans rows 2–4, but PlaceText sets only row 2's height. Rows 3 and 4 keep the
        // heights set by the A3 and A4 calls.
        PlaceText("E2:G4", "{CompanyLogo}", 23, 180);
        sheet.Cells["E2"].Style.HorizontalAlignment = HorizontalAlignmentStyle.Right;
        PlaceText("A3:D3", "{CompanyPhone}  {CompanyEmail}", 24);
        PlaceText("A4:D4", "{CompanyAddress}", 24);
        PlaceText("A5:G5", invoice || receipt ? "{TaxNumber}" : "{CompanyWebsite}  {TaxNumber}", 16, 165);
        PlaceText("A6:D6", "{Date}", 30, 360, true);
        // For receipts the empty text still gets merged, styled and given a 30 pt row, which keeps
        // row 6 the same height as the date cell.
        PlaceText("E6:G6", receipt ? "" : invoice ? "{Due}" : "Valid until {ValidUntil}", 30, 200, true);
        PlaceText("A7:D7", receipt ? "Received from  {CustomerName}" : invoice ? "{RecipientHeading}  {CustomerName}" : "Prepared for  {CustomerName}", 27, 225, true);
        PlaceText("E7:G7", invoice || receipt ? "" : "{Status}  |  Revision {Revision}", 36);
        PlaceText("A8:G8", "{ContactLine}", 18);
        PlaceText("A9:G9", "{PostalAddress}", 22);
        PlaceText("A10:G10", "{Phone}  {Email}", 20);
        PlaceText("A11:G11", "{Title}", 28, 230, true);
        if (receipt)
        {
            PlaceText("A12:G12", "Payments received", 24, 215, true);
            PlaceText("A14:B14", "Date received", 24, bold: true);
            PlaceText("C14:E14", "Payment reference", 24, bold: true);
            PlaceText("F14:G14", "Amount", 24, bold: true);
            PlaceText("A15:B15", "{PaymentDate}", 24);
            PlaceText("C15:E15", "{PaymentReference}", 24);
            PlaceText("F15:G15", "{PaymentAmount}", 24);
            // Receipts align their amount cells here because the D–G alignment further down skips
            // receipts.
            sheet.Cells["F14"].Style.HorizontalAlignment = sheet.Cells["F15"].Style.HorizontalAlignment = HorizontalAlignmentStyle.Right;
            PlaceText("A17:F17", "Invoice total", 22);
            PlaceText("G17:G17", "{Total}", 22);
            PlaceText("A18:F18", "{ReceiptTaxHeading}", 22);
            PlaceText("G18:G18", "{TaxAmount}", 22);
            PlaceText("A19:F19", "Balance owing", 22);
            PlaceText("G19:G19", "{BalanceDue}", 22);
            PlaceText("A21:F21", "Amount received", 30, 240, true);
            PlaceText("G21:G21", "{AmountPaid}", 30, 240, true);
        }
        else
        {
            PlaceText("A12:G12", "{Description}", 45, 180);
            string[] headers = ["Description", "Qty", "Unit", "Price", "Discount", "{ItemTaxHeading}", "{ItemTotalHeading}"];
            string[] values = ["{LineDescription}", "{LineQuantity}", "{LineUnit}", "{LineUnitPrice}", "{LineDiscount}", "{LineTax}", "{LineDisplayTotal}"];
            for (int c = 0; c < headers.Length; c++)
            {
                // Indexes are zero-based, so row 13 is sheet row 14 (the shaded header) and row 14
                // is sheet row 15, which holds the line placeholders.
                sheet.Cells[13, c].Value = headers[c]; sheet.Cells[13, c].Style.Font.Weight = ExcelFont.BoldWeight;
                sheet.Cells[14, c].Value = values[c]; sheet.Cells[14, c].Style.WrapText = true;
            }
            // These cells are written directly rather than through PlaceText, so their row heights have to
            // be set here.
            sheet.Rows[13].SetHeight(27, LengthUnit.Point); sheet.Rows[14].SetHeight(24, LengthUnit.Point);
            PlaceText("A17:F17", "Subtotal", 22); PlaceText("G17:G17", "{DisplaySubtotal}", 22);
            PlaceText("A18:F18", "{DiscountHeading}", 22); PlaceText("G18:G18", "{DisplayDiscount}", 22);
            PlaceText("A19:F19", "{TaxHeading}", 22); PlaceText("G19:G19", "{TaxAmount}", 22);
            // An ordinary invoice shows paid in row 20 and balance in row 21. A quote or credit
            // note leaves row 20 empty and puts Total in row 21.
            if (invoice && !creditNote)
            {
                PlaceText("A20:F20", "{PaidHeading}", 22); PlaceText("G20:G20", "{AmountPaid}", 22);
                PlaceText("A21:F21", "{BalanceHeading}", 30, 240, true); PlaceText("G21:G21", "{BalanceDue}", 30, 240, true);
            }
            else
            {
                // Rows[19] is sheet row 20. It shrinks to a 4 pt gap so Total sits close to the
                // tax row.
                sheet.Rows[19].SetHeight(4, LengthUnit.Point);
                PlaceText("A21:F21", "Total", 30, 240, true); PlaceText("G21:G21", "{Total}", 30, 240, true);
            }
            if (invoice) PlaceText("A23:G23", "{Correction}", 25, 165);
            PlaceText("A25:G25", invoice ? "{TermsHeading}" : "Terms", 25, 210, true);
            PlaceText("A26:G26", "{Terms}", 45, 180);
            // Multi-line description and terms text starts at the top of its cell, overriding the
            // centre alignment set on A1:G26.
            foreach (string id in new[] { "A12", "A26" }) sheet.Cells[id].Style.VerticalAlignment = VerticalAlignmentStyle.Top;
        }
        // These are sheet rows 13, 16 and 24, squeezed into 8 pt spacers. No PlaceText call
        // targets them, and this runs after all the other heights are set.
        foreach (int r in new[] { 12, 15, 23 }) sheet.Rows[r].SetHeight(8, LengthUnit.Point);
        PlaceText("A22:G22", "All amounts in {Currency}", 20, 160); sheet.Cells["A22"].Style.HorizontalAlignment = HorizontalAlignmentStyle.Right;
        // Row 14 (table header) and row 21 (final amount) are shaded in every kind.
        foreach (string r in new[] { "A14:G14", "A21:G21" }) sheet.Cells.GetSubrange(r).Style.FillPattern.SetSolid(SpreadsheetColor.FromArgb(234, 237, 239));
        if (!receipt) { sheet.Cells.GetSubrange("D14:G14").Style.HorizontalAlignment = HorizontalAlignmentStyle.Right; sheet.Cells.GetSubrange("D15:G15").Style.HorizontalAlignment = HorizontalAlignmentStyle.Right; }
        // Labels and amounts in the totals block are right-aligned so each label sits against its
        // amount.
        for (int r = 17; r <= 21; r++) { sheet.Cells[$"A{r}"].Style.HorizontalAlignment = HorizontalAlignmentStyle.Right; sheet.Cells[$"G{r}"].Style.HorizontalAlignment = HorizontalAlignmentStyle.Right; }
        // GemBox print margins are in inches.
        sheet.PrintOptions.LeftMargin = sheet.PrintOptions.RightMargin = .4; sheet.PrintOptions.TopMargin = sheet.PrintOptions.BottomMargin = .5;
        using MemoryStream stream = new(); file.Save(stream, SaveOptions.XlsxDefault); return stream.ToArray();

        // Only ranges wider or taller than one cell are merged, so G17:G17 style ranges stay
        // single cells. Setting Value on the range puts the text in its top-left cell. Only the
        // first row's height changes.
        void PlaceText(string range, string text, double height = 22, int font = 180, bool bold = false)
        {
            CellRange cells = sheet.Cells.GetSubrange(range); if (cells.Width > 1 || cells.Height > 1) cells.Merged = true; cells.Value = text; cells.Style.Font.Size = font; cells.Style.Font.Weight = bold ? ExcelFont.BoldWeight : ExcelFont.NormalWeight; cells.Style.WrapText = true; sheet.Rows[cells.FirstRowIndex].SetHeight(height, LengthUnit.Point);
        }
    }
}
