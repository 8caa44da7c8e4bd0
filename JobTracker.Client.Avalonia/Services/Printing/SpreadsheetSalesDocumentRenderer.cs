/*
 * Fills an xlsx sales-document template with a document's lines and totals and turns it into a
 * printable document. Render builds one map of shared heading and total strings, then one map per
 * line that starts as a copy of it, and passes them to RenderRows. RenderRows reloads the template
 * for each chunk of rows, copies the anchor row once per line, and fills each cell from its line's
 * map or the shared map. It then hides footer rows left blank and renders the sheet; text that
 * does not fit goes into an overflow map appended as continuation pages. Pages from every chunk
 * are joined into one document and renumbered at the end.
 */
using System.Globalization;
using GemBox.Spreadsheet;
using JobTracker.Client.Avalonia.Enums.Printing;
using JobTracker.Client.Avalonia.Models.Printing;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Printing;
using JobTracker.Shared.Quotes;

namespace JobTracker.Client.Avalonia.Services.Printing;

internal static class SpreadsheetSalesDocumentRenderer
{
    /// <summary>
    /// Runs once, before the class is first used, so the GemBox calls below have a license set.
    /// </summary>
    static SpreadsheetSalesDocumentRenderer() => SpreadsheetInfo.SetLicense("FREE-LIMITED-KEY");

    public static PrintDocument Render(
        byte[] template,
        SalesDocumentDetailsDto details, QuoteTotalsDto totals, PriceTaxBasis display,
        Dictionary<string, string> values, string kind, string reference, byte[]? logo, JobCardPaper paper,
        CancellationToken ct, IReadOnlyDictionary<string, string>? requiredTotals = null)
    {
        var summary = SalesPricing.Summary(details, totals, display);
        values["ItemTotalHeading"] = SalesPricing.LineTotalHeading(details.TaxLabel, details.TaxRegistered, display);
        // Every tax field is an empty string when the business is not tax registered, so its
        // placeholders print blank; an empty ItemTaxHeading also lets RenderRows hide the tax
        // column.
        values["TaxLabel"] = details.TaxRegistered ? details.TaxLabel : "";
        values["TaxRate"] = details.TaxRegistered ? Number(details.TaxRate) : "";
        values["Tax"] = details.TaxRegistered ? Money(totals.Tax) : "";
        values["ItemTaxHeading"] = details.TaxRegistered ? details.TaxLabel : "";
        values["DisplaySubtotal"] = Money(summary.Subtotal);
        // With no discount, the heading and amount are both blank; otherwise the amount is shown
        // negated, e.g. a discount of 12.5 prints as "-12.50".
        values["DiscountHeading"] = summary.Discount == 0 ? "" : "Total discount";
        values["DisplayDiscount"] = summary.Discount == 0 ? "" : Money(-summary.Discount);
        values["TaxHeading"] = details.TaxRegistered ? SalesPricing.TaxHeading(details.TaxLabel, details.TaxRate) : "";
        values["TaxAmount"] = details.TaxRegistered ? Money(totals.Tax) : "";

        var rows = new List<Dictionary<string, string>>();
        // ToDictionary throws on a duplicate LineId, and the lookup below throws if a detail line
        // has no matching totals entry.
        var byId = totals.Lines.ToDictionary(line => line.LineId);
        foreach (var line in details.Lines)
        {
            var lineTotals = byId[line.LineId];
            // The discount is worked out on the tax-exclusive basis, whatever the display basis,
            // and is told whether the document-wide discount is positive.
            var lineDiscount = SalesPricing.LineDiscount(line, lineTotals, details.TaxRate, PriceTaxBasis.TaxExclusive, details.Discount.Value > 0);
            // Each row copies the shared values, so non-line placeholders in a line row still
            // resolve; LineNumber is 1-based because it is read before the row is added.
            rows.Add(new Dictionary<string, string>(values)
            {
                ["LineNumber"] = (rows.Count + 1).ToString(CultureInfo.InvariantCulture),
                ["LineDescription"] = line.Description,
                ["LineQuantity"] = Number(line.Quantity),
                ["LineUnit"] = line.Unit,
                ["LineUnitPrice"] = Money(SalesPricing.UnitPrice(line.UnitPrice, line.TaxBasis, PriceTaxBasis.TaxExclusive, details.TaxRate)),
                ["LinePriceBasis"] = details.TaxRegistered ? "excl. " + details.TaxLabel : "",
                ["LineSubtotal"] = Money(SalesPricing.LineSubtotal(line, lineTotals, details.TaxRate, display, details.Discount.Value > 0)),
                ["LineDiscount"] = lineDiscount == 0 ? "" : Money(lineDiscount),
                ["LineInvoiceDiscount"] = Money(lineTotals.QuoteDiscount),
                ["LineQuoteDiscount"] = Money(lineTotals.QuoteDiscount),
                ["LineNet"] = Money(lineTotals.Net),
                ["LineTax"] = details.TaxRegistered ? Money(lineTotals.Tax) : "",
                ["LineTotal"] = Money(lineTotals.Total),
                ["LineDisplayTotal"] = Money(SalesPricing.DisplayLineTotal(lineTotals, display)),
            });
        }

        // With no lines, a single blank row keeps the template's line row from printing raw
        // placeholders and makes RenderRows run its loop once.
        if (rows.Count == 0)
        {
            var blank = new Dictionary<string, string>(values);
            foreach (var field in SalesDocumentTemplateFormat.SharedFields.Where(static field => field.StartsWith("Line", StringComparison.Ordinal)))
                blank[field] = string.Empty;
            // Makes sure both discount keys exist and are blank, whether or not SharedFields lists
            // them.
            blank["LineInvoiceDiscount"] = blank["LineQuoteDiscount"] = string.Empty;
            rows.Add(blank);
        }

        // "Item" prefixes the overflow labels of line cells, e.g. "Item 3 - ". With paginateLedger
        // left false, all rows must fit in one pass.
        return RenderRows(template, rows, values, anchor: "LineDescription", rowLabel: "Item", kind, reference, logo, paper, ct, requiredTotals: requiredTotals);
    }

    /// <summary>Shared row renderer. <paramref name="rows"/> each carry their own column values; cells outside the line rows take <paramref name="values"/>.</summary>
    internal static PrintDocument RenderRows(
        byte[] template,
        IReadOnlyList<Dictionary<string, string>> rows, Dictionary<string, string> values,
        string anchor, string rowLabel, string kind, string reference, byte[]? logo, JobCardPaper paper,
        CancellationToken ct, bool paginateLedger = false, IReadOnlyDictionary<string, string>? requiredTotals = null)
    {
        // Gathers the pages of all chunks; the catch at the end disposes it if any step fails.
        PrintDocument? document = null;
        try
        {
            var offset = 0;
            // Each pass loads a fresh copy of the template, because filling a pass changes the
            // sheet.
            while (offset < rows.Count)
            {
                ct.ThrowIfCancellationRequested();
                using var templateStream = new MemoryStream(template, writable: false);
                using MemoryStream? logoStream = logo is { Length: > 0 } ? new MemoryStream(logo, writable: false) : null;
                var source = ExcelFile.Load(templateStream, LoadOptions.XlsxDefault);
                var sheet = source.Worksheets[0];
                // GetUsedCellRange returns null for an empty sheet.
                var used = sheet.GetUsedCellRange(false) ?? throw new InvalidOperationException("The template is empty.");
                var hasContactLine = used.Any(cell => !cell.Row.Hidden && !cell.Column.Hidden && cell.Value is string text && text.Contains("{ContactLine}", StringComparison.Ordinal));
                // First throws if the template has no anchor placeholder; the row holding the
                // anchor is the first line row.
                var anchorCell = used.First(cell => cell.Value is string text && text.Contains("{" + anchor + "}", StringComparison.Ordinal));
                var firstLine = anchorCell.Row.Index;
                // GetValueOrDefault gives null for a missing key, so the column is considered only
                // when the key exists and is empty.
                if (values.GetValueOrDefault("ItemTaxHeading") == "")
                {
                    var taxHeader = used.FirstOrDefault(cell => cell.Value is string text && text == "{ItemTaxHeading}");
                    // The column is hidden only if every cell in it is empty or a tax placeholder;
                    // merged ranges are judged by their top-left cell.
                    if (taxHeader is not null && used.Where(cell => cell.Column.Index == taxHeader.Column.Index && (cell.MergedRange is null || cell.Column.Index == cell.MergedRange.FirstColumnIndex && cell.Row.Index == cell.MergedRange.FirstRowIndex)).All(cell => cell.Value is null or "" or "{ItemTaxHeading}" or "{LineTax}"))
                    {
                        // The anchor column takes over the hidden column's width, so the table
                        // keeps its total width.
                        used.First(cell => cell.Row.Index == firstLine && cell.Value is string text && text.Contains("{" + anchor + "}", StringComparison.Ordinal)).Column.Width += taxHeader.Column.Width;
                        taxHeader.Column.Hidden = true;
                    }
                }
                // The sheet may grow to 150 rows, e.g. a last used row index of 40 leaves 110 rows
                // for lines.
                var rowsThatFit = 150 - used.LastRowIndex;
                var chunk = Math.Min(rows.Count - offset, rowsThatFit);
                // Without paginateLedger every row must fit in one chunk; a chunk below 1 means
                // the template already reaches the limit.
                if (chunk < 1 || (!paginateLedger && chunk < rows.Count)) throw new InvalidOperationException("Use a shorter template. The expanded document must fit within 150 worksheet rows.");
                // Inserts chunk − 1 copies of the anchor row beneath it, e.g. a chunk of 5 adds 4
                // copies so that lines fill rows firstLine to firstLine+4.
                if (chunk > 1) sheet.Rows.InsertCopy(firstLine + 1, chunk - 1, sheet.Rows[firstLine]);

                var overflow = new Dictionary<string, string>();
                // This runs in every pass, because each pass starts from a fresh template.
                if (requiredTotals is not null) AddMissingTotals(sheet, values, requiredTotals, overflow);

                var hidden = new HashSet<int>();
                // These footer placeholders mark rows that are hidden if they end up blank once
                // filled.
                bool InFooter(string text) => text is "{Correction}" or "{TaxHeading}" or "{ContactLine}" or "{PaidHeading}" or
                    "{DiscountHeading}" or "{ReceiptTaxHeading}" or "{TermsHeading}" or "{Terms}" or "{PostalAddress}" or
                    "{Phone}  {Email}";
                var writer = new SalesDocumentTextFlow(sheet);
                // The used range is read again here so that it covers the inserted rows and any
                // added total lines.
                foreach (var cell in sheet.GetUsedCellRange(false))
                {
                    ct.ThrowIfCancellationRequested();
                    if (cell.Value is string text && InFooter(text)) hidden.Add(cell.Row.Index);
                    var offsetInChunk = cell.Row.Index - firstLine;
                    // Rows firstLine to firstLine+chunk−1 use their own line's map, e.g. with
                    // offset 110, row firstLine+2 uses rows[112]; other rows use the shared
                    // values.
                    var rowValues = offsetInChunk >= 0 && offsetInChunk < chunk ? rows[offset + offsetInChunk] : values;
                    // When the text flow fills the cell, FillCell is skipped.
                    if (writer.Fill(cell, rowValues, hasContactLine)) continue;
                    if (offsetInChunk >= 0 && offsetInChunk < chunk)
                        SpreadsheetDocumentLayout.FillCell(sheet, cell, rows[offset + offsetInChunk], logoStream, overflow, $"{rowLabel} {offset + offsetInChunk + 1} - ", true);
                    else
                        SpreadsheetDocumentLayout.FillCell(sheet, cell, values, logoStream, overflow, "", false);
                }
                // Only recorded footer rows where every allocated cell is blank after filling are
                // hidden.
                foreach (var index in hidden.Where(index => sheet.Rows[index].AllocatedCells.All(cell => string.IsNullOrWhiteSpace(Convert.ToString(cell.Value, CultureInfo.InvariantCulture))))) sheet.Rows[index].Hidden = true;
                writer.ExpandRows(overflow);
                var rendered = SpreadsheetDocumentLayout.Render(source, paper, kind, reference, ct);
                try
                {
                    // Continuation pages for overflow text are added to this chunk's rendering
                    // before it is merged.
                    if (overflow.Count > 0) DocumentContinuationRenderer.Append(rendered, kind, reference, overflow);
                    if (document is null) document = rendered;
                    else
                    {
                        var first = document.Pages.Count;
                        document.Pages.AddRange(rendered.Pages);
                        // Spreadsheet page keys are shifted by the pages already held, e.g. with 2
                        // pages held, rendered page 0 becomes key 2.
                        foreach (var (index, bytes) in rendered.SpreadsheetPages) document.SpreadsheetPages.Add(first + index, bytes);
                    }
                }
                finally { if (!ReferenceEquals(document, rendered)) rendered.Dispose(); }
                offset += chunk;
            }
            // This is reached only when RenderRows is given no rows at all.
            if (document is null) throw new InvalidOperationException("There are no entries to print.");
            // Numbers pages 1 to n across all chunks and gives each page the same total.
            for (var i = 0; i < document.Pages.Count; i++) { document.Pages[i].Number = i + 1; document.Pages[i].Total = document.Pages.Count; }
            return document;
        }
        catch { document?.Dispose(); throw; }
    }

    /// <summary>Adds a labelled line for each required total that has no visible placeholder in the template, or puts it in the overflow when a print area is set or the sheet is full.</summary>
    private static void AddMissingTotals(ExcelWorksheet sheet, Dictionary<string, string> values, IReadOnlyDictionary<string, string> required, Dictionary<string, string> overflow)
    {
        var usedCells = sheet.GetUsedCellRange(false);
        // Print areas are the named ranges whose names end in "Print_Area", compared
        // case-insensitively.
        var areas = sheet.NamedRanges.Where(range => range.Name.EndsWith("Print_Area", StringComparison.OrdinalIgnoreCase))
            .Select(range => range.Range).ToArray();
        // Collects the names of placeholders in visible cells, and only within a print area when
        // one is defined.
        var present = usedCells.Where(cell => !cell.Row.Hidden && !cell.Column.Hidden && (areas.Length == 0 || areas.Any(area => area is not null && cell.Row.Index >= area.FirstRowIndex && cell.Row.Index <= area.LastRowIndex && cell.Column.Index >= area.FirstColumnIndex && cell.Column.Index <= area.LastColumnIndex))).Select(cell => cell.Value).OfType<string>().SelectMany(text => SpreadsheetTemplateFormat.Placeholder().Matches(text)).Select(match => match.Groups[1].Value).ToHashSet();
        var row = usedCells.LastRowIndex + 1;
        foreach (var (field, label) in required)
        {
            if (present.Contains(field)) continue;
            // With a print area, new rows would fall outside it, so the value goes to overflow
            // instead; the same happens once row 150 is reached. values[field] throws if the field
            // has no value.
            if (areas.Length > 0 || row >= 150) overflow[label] = values[field];
            else
            {
                var cell = sheet.Cells.GetSubrangeRelative(row, usedCells.FirstColumnIndex, usedCells.Width, 1);
                cell.Merged = true;
                // Writes the placeholder rather than the value, so the cell loop in RenderRows
                // fills it in later.
                cell.Value = label + "  {" + field + "}";
                cell.Style.Font.Weight = ExcelFont.BoldWeight;
                cell.Style.HorizontalAlignment = HorizontalAlignmentStyle.Right;
                sheet.Rows[row++].SetHeight(22, LengthUnit.Point);
            }
        }
    }

    /// <summary>
    /// Returns empty unless the business is registered and the number is not blank, e.g. label
    /// "GST" and number "123" give "GST number  123".
    /// </summary>
    internal static string RegistrationNumber(SalesDocumentDetailsDto details, string number)
        => !details.TaxRegistered || string.IsNullOrWhiteSpace(number) ? string.Empty : details.TaxLabel + " number  " + number;

    /// <summary>The contact line, written when the contact differs from the customer.</summary>
    internal static string ContactLine(string customer, string contact)
        => !string.IsNullOrWhiteSpace(customer) && !string.IsNullOrWhiteSpace(contact) && !string.Equals(customer.Trim(), contact.Trim(), StringComparison.OrdinalIgnoreCase)
            ? "Contact: " + contact : string.Empty;

    /// <summary>
    /// Prints two decimals with comma grouping, e.g. 1234.5 gives "1,234.50".
    /// </summary>
    internal static string Money(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);
    /// <summary>
    /// Prints up to four decimals with no trailing zeros or grouping, e.g. 2.50 gives "2.5" and
    /// 1.23456 gives "1.2346".
    /// </summary>
    internal static string Number(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);
}
