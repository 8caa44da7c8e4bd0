using System;
using System.Collections.Generic;
using GemBox.Spreadsheet;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using JobTracker.Shared.Printing;
using Math = System.Math;

namespace JobTracker.Client.Avalonia.Services.Printing;

// Turns every overlong field in one sales document into ordinary rows (whole rows only).
internal sealed class SalesDocumentTextFlow
{
    private const double SheetOverhead   = 2;
    private const double AvailableHeight = 409;
    private const int    MaximumRow      = 149;

    private readonly ExcelWorksheet _sheet;
    private readonly List<Field> _fields;

    public SalesDocumentTextFlow(ExcelWorksheet sheet)
    {
        _sheet  = sheet;
        _fields = [];
    }

    // Fills the placeholders of a text cell and remembers the field when its wrapped text is
    // taller than its rows. Returns false for cells without such placeholders.
    public bool Fill(ExcelCell cell, IReadOnlyDictionary<string, string> values, bool separateContact)
    {
        if (cell.Value is not string placeholders ||
            (!placeholders.Contains("{Description}", StringComparison.Ordinal)
             && !placeholders.Contains("{Terms}", StringComparison.Ordinal)
             && !placeholders.Contains("{CustomerName}", StringComparison.Ordinal)
             && !placeholders.Contains("{ContactLine}", StringComparison.Ordinal)
             && !placeholders.Contains("{PostalAddress}", StringComparison.Ordinal)))
        { return false; }

        // Only the anchor cell (the top-left of the merged block) is filled.
        var merged = cell.MergedRange;
        // Cells in a merged block other than the anchor return true and are left as they are.
        if (merged is not null && (cell.Row.Index != merged.FirstRowIndex || cell.Column.Index != merged.FirstColumnIndex))
        { return true; }

        string text = SpreadsheetTemplateFormat.Placeholder().Replace(placeholders, token =>
        {
            string key = token.Groups[1].Value;
            // Unless the contact is shown separately, a non-empty contact line is added under the
            // customer name in the same cell.
            if (key == "CustomerName" && !separateContact && values["ContactLine"].Length > 0)
            {
                return values[key] + "\n" + values["ContactLine"];
            }

            return values[key];
        }).ReplaceLineEndings("\n");
        cell.Value = text;
        cell.Style.WrapText = true;

        double width = SpreadsheetDocumentLayout.VisibleWidth(_sheet, cell);
        // Empty text, a column too narrow to measure and a hidden row need no measuring.
        if (text.Length == 0 || width < 2 || cell.Row.Hidden)
        {
            return true;
        }

        ExcelFont font = cell.Style.Font;
        var typeface   = new Typeface(
            new FontFamily(font.Name),
            font.Italic ? FontStyle.Italic : FontStyle.Normal,
            font.Weight >= 700 ? FontWeight.Bold : FontWeight.Normal);
        double fontSize = font.Size / 20.0;    // twentieths of a point → points

        // Measured with Avalonia's text layout; nothing is drawn.
        using var layout = new TextLayout(
            text,
            typeface,
            fontSize,
            Brushes.Black,
            textWrapping: TextWrapping.Wrap,
            maxWidth: Math.Max(1, width - 6 - cell.Style.Indent * fontSize));
        string[] lines = [.. layout.TextLines.Select(line =>
        {
            int start  = Math.Min(line.FirstTextSourceIndex, text.Length);
            // The line break is dropped and the length is clamped, so the substring always stays
            // inside the text.
            int length = Math.Clamp(line.Length - line.NewLineLength, 0, text.Length - start);
            return text.Substring(start, length).TrimEnd(' ', '\t');
        })];
        // Line height is at least 1.35 times the font size and is rounded up to whole points.
        double lineHeight = Math.Ceiling(Math.Max(layout.TextLines.Max(line => line.Height), fontSize * 1.35));

        // Measure what is free before growing.
        int    first     = cell.Row.Index;
        int    last      = merged?.LastRowIndex ?? first;
        double available = Enumerable.Range(first, last - first + 1)
            .Where(row => !_sheet.Rows[row].Hidden)
            .Sum(row => _sheet.Rows[row].GetHeight(LengthUnit.Point));
        // Two points are allowed for the cell's own margin, matching SheetOverhead.
        if (lines.Length * lineHeight + SheetOverhead <= available) { return true; }

        // Heading under which text that does not fit is handed back.
        string heading = placeholders.Contains("{Description}", StringComparison.Ordinal)
            ? "Work summary"
            : placeholders.Contains("{Terms}", StringComparison.Ordinal)
                ? "Terms and notes"
                : "Customer details";
        _fields.Add(new Field(first, last, cell.Column.Index, merged?.Width ?? 1, cell.Style, lines, lineHeight, available, heading));
        return true;
    }

    // The lines that do not fit go into new rows below their field; a print area ending there
    // grows with them. Rows are added bottom-up so every earlier field keeps its place.
    public void ExpandRows(IDictionary<string, string> overflow)
    {
        // Nothing was recorded as overlong, so the sheet stays unchanged.
        if (_fields.Count == 0) { return; }

        // Fields ending on the same row share the inserted rows.
        var groups = _fields
            .GroupBy(field => field.LastRow)
            .OrderByDescending(group => group.Key)
            .ToArray();
        // A used range already past MaximumRow makes this negative, so even batch 1 fails and text
        // is handed back.
        int capacity = MaximumRow - _sheet.GetUsedCellRange(false).LastRowIndex;

        // Each extra row holds `batch` lines; while the extra rows do not fit below the used
        // range, every row takes one more line.
        int batch = 1;
        // Groups share inserted rows, so each group costs only its largest need, and the sum must
        // fit between the used range and MaximumRow.
        while (groups.Sum(group => group.Max(field => field.ExtraRows(batch))) > capacity)
        {
            batch++;
            // The batch may grow only while some room is left below the used range and no field's
            // tallest row, at most batch lines plus SheetOverhead, exceeds AvailableHeight.
            if (capacity >= 0 && !_fields.Any(field => Math.Min(batch, field.Lines.Length) * field.LineHeight
                                      + SheetOverhead > AvailableHeight))
            {
                continue;
            }

            // A row would exceed the maximum row height: each field keeps what fits in place
            // and the rest is handed back under its heading.
            foreach (Field field in _fields.OrderBy(field => field.FirstRow).ThenBy(field => field.Column))
            {
                // Here the field keeps only what its original rows hold at one line per row, and
                // nothing is inserted for any field.
                int kept = Math.Min(field.Lines.Length, field.FirstCount(1));
                if (kept == field.Lines.Length) { continue; }
                _sheet.Cells[field.FirstRow, field.Column].Value = string.Join("\n", field.Lines, 0, kept);
                string notes = string.Join("\n", field.Lines, kept, field.Lines.Length - kept);
                // Several fields can share a heading, so later text is appended to what is already
                // carried under it.
                overflow[field.Heading] = overflow.TryGetValue(field.Heading, out string carried)
                    ? carried + "\n" + notes
                    : notes;
            }
            return;
        }

        foreach (IGrouping<int, Field> group in groups)
        {
            int add = group.Max(field => field.ExtraRows(batch));
            if (add > 0)
            {
                // Insert the rows and stretch every print area that ends on this row.
                var names = _sheet.NamedRanges
                    .Where(name => name.Name.EndsWith("Print_Area", StringComparison.OrdinalIgnoreCase)
                        && name.Range is { } area
                        && area.LastRowIndex == group.Key
                        && group.Any(field => field.Column >= area.FirstColumnIndex
                                              && field.Column <= area.LastColumnIndex))
                    .Select(name => (name, area: name.Range!))
                    .ToArray();
                // The print areas are collected before the insert and rewritten after it so that
                // each ends on the last new row.
                _sheet.Rows.InsertEmpty(group.Key + 1, add);
                foreach (var (name, area) in names)
                {
                    name.Range = _sheet.Cells.GetSubrangeAbsolute(
                        area.FirstRowIndex, area.FirstColumnIndex, group.Key + add, area.LastColumnIndex);
                }
            }

            foreach (Field field in group)
            {
                int kept = Math.Min(field.Lines.Length, field.FirstCount(batch));
                _sheet.Cells[field.FirstRow, field.Column].Value = string.Join("\n", field.Lines, 0, kept);
                var lastRow = _sheet.Rows[field.LastRow];
                // The last row is left out of the sum, so only it is enlarged to make the kept
                // lines fit.
                double present = Enumerable.Range(field.FirstRow, field.LastRow - field.FirstRow)
                    .Where(row => !_sheet.Rows[row].Hidden)
                    .Sum(row => _sheet.Rows[row].GetHeight(LengthUnit.Point));
                lastRow.SetHeight(Math.Max(lastRow.GetHeight(LengthUnit.Point), kept * field.LineHeight + SheetOverhead - present), LengthUnit.Point);
                int remaining = kept;
                int target    = field.LastRow + 1;
                while (remaining < field.Lines.Length)
                {
                    int count     = Math.Min(batch, field.Lines.Length - remaining);
                    var continued = _sheet.Cells.GetSubrangeRelative(target, field.Column, field.Width, 1);
                    if (field.Width > 1) { continued.Merged = true; }
                    continued.Style = field.Style;
                    continued.Value = string.Join("\n", field.Lines, remaining, count);
                    // The count adds a full batch at a time; the loop still stops once it passes
                    // the line count.
                    remaining += batch;
                    target++;
                }
            }

            // The first row is auto-fitted only when every field in the group occupies that single
            // row, so merged blocks keep their heights.
            if (group.All(field => field.FirstRow == group.Key)) { _sheet.Rows[group.Key].AutoFit(true); }
            for (int row = group.Key + 1; row <= group.Key + add; row++) { _sheet.Rows[row].AutoFit(true); }
        }
    }

    private sealed record Field(int FirstRow, int LastRow, int Column, int Width, CellStyle Style, string[] Lines, double LineHeight, double InitialHeight, string Heading)
    {
        /// <summary>
        /// Lines the field's original rows already hold, never fewer than one batch. With
        /// InitialHeight 40, LineHeight 13 and batch 1 this is (40 - 2) / 13 = 2 lines.
        /// </summary>
        public int FirstCount(int batch) => Math.Max(batch, (int)((InitialHeight - SheetOverhead) / LineHeight));

        /// <summary>
        /// Rows needed for the remaining lines, rounded up. With 10 lines, 2 kept in place and
        /// batch 3, this is (8 + 2) / 3 = 3 rows.
        /// </summary>
        public int ExtraRows(int batch) => (Math.Max(0, Lines.Length - FirstCount(batch)) + batch - 1) / batch;
    }
}
