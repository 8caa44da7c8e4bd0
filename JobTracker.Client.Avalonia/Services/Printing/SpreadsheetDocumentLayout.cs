/*
 * Fills the placeholder cells of a template worksheet and turns the finished sheet into page
 * images inside a PrintDocument. FillCell measures the visible box of a cell or merged range with
 * VisibleWidth and the summed row heights. It places the logo through PlaceLogo and fits text with
 * WrapUnit and TextHeight. Text that still does not fit is copied into the caller's overflow
 * dictionary and replaced with a short pointer note. Render paginates the sheet as it stands, so
 * cells must be filled before it is called for their values to appear.
 */
using GemBox.Spreadsheet;
using JobTracker.Client.Avalonia.Enums.Printing;
using JobTracker.Client.Avalonia.Models.Printing;
using JobTracker.Shared.Printing;
using SkiaSharp;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JobTracker.Client.Avalonia.Services.Printing;

internal static class SpreadsheetDocumentLayout
{
    public static void FillCell(
        ExcelWorksheet sheet,
        ExcelCell cell,
        IReadOnlyDictionary<string, string> values,
        MemoryStream? logo,
        IDictionary<string, string> overflow,
        string prefix = "",
        bool expandRow = false)
    {
        // Cells that are not strings or hold no placeholder are left exactly as they are.
        if (cell.Value is not string source || !SpreadsheetTemplateFormat.Placeholder().IsMatch(source)) return;
        var merged = cell.MergedRange;
        // A merged range keeps its value in its top-left cell, so every other cell of the range is
        // skipped and the range is filled only once.
        if (merged is not null && (cell.Row.Index != merged.FirstRowIndex || cell.Column.Index != merged.FirstColumnIndex)) return;

        var width = VisibleWidth(sheet, cell);
        // A zero width means every column of the box is hidden; in that case, or when the row is
        // hidden, the placeholder text stays untouched.
        if (width <= 0 || cell.Row.Hidden) return;

        // The box height is the sum of the point heights of every row the range spans, so two 15pt
        // rows give a 30pt box.
        var height = Enumerable.Range(merged?.FirstRowIndex ?? cell.Row.Index, (merged?.LastRowIndex ?? cell.Row.Index) - (merged?.FirstRowIndex ?? cell.Row.Index) + 1)
            .Sum(index => sheet.Rows[index].GetHeight(LengthUnit.Point));
        // The logo placeholder must be the cell's only content, and the cell is cleared even when
        // no logo bytes were supplied.
        if (source.Trim() == "{CompanyLogo}")
        {
            cell.Value = null;
            if (logo is not null && logo.Length > 0) PlaceLogo(sheet, cell, logo, width, height);
            return;
        }

        // Each name is looked up with the dictionary indexer, so a placeholder name missing from
        // values throws KeyNotFoundException.
        var text = SpreadsheetTemplateFormat.Placeholder().Replace(source, match => values[match.Groups[1].Value]);
        // These paired templates leave a double space at one end when one value is empty: an empty
        // phone and an email of "a@b" give "  a@b", which trims to "a@b".
        if (source is "{Phone}  {Email}" or "{CompanyPhone}  {CompanyEmail}" or "{CompanyWebsite}  {TaxNumber}")
            text = text.Trim();
        cell.Style.WrapText = true;
        var wrapsUnit = expandRow && source.Trim() == "{LineUnit}";
        if (wrapsUnit) text = WrapUnit(text, width, cell.Style.Font);
        if (expandRow)
        {
            var needed = TextHeight(text, width, cell.Style.Font);
            // Growth is capped at 400pt for wrapped unit cells and 140pt otherwise, and it never
            // shrinks the box. If 180pt is needed in a 15pt row, the row becomes 140pt. Only the
            // cell's own row is resized.
            height = Math.Max(height, Math.Min(wrapsUnit ? 400 : 140, needed));
            sheet.Rows[cell.Row.Index].SetHeight(height, LengthUnit.Point);
        }
        // An unbreakable word wider than the box makes TextHeight infinite, so such text always
        // ends up here.
        if (TextHeight(text, width, cell.Style.Font) > height)
        {
            foreach (Match match in SpreadsheetTemplateFormat.Placeholder().Matches(source))
            {
                var value = match.Groups[1].Value;
                // The label is the prefix plus the name split at each lower-to-upper boundary, so
                // "CustomerName" becomes "Customer Name". Empty values are not copied, and a
                // repeated label overwrites the earlier entry.
                if (values[value].Length > 0) overflow[prefix + Regex.Replace(value, "([a-z])([A-Z])", "$1 $2")] = values[value];
            }
            text = prefix.Length > 0 ? "See line details below." : "See continued details.";
        }
        cell.Value = text;
    }

    /// <summary>
    /// Hidden columns add nothing, so a box whose columns are all hidden measures 0.
    /// </summary>
    internal static double VisibleWidth(ExcelWorksheet sheet, ExcelCell cell)
    {
        var first = cell.MergedRange?.FirstColumnIndex ?? cell.Column.Index;
        var last = cell.MergedRange?.LastColumnIndex ?? first;
        return Enumerable.Range(first, last - first + 1).Where(index => !sheet.Columns[index].Hidden)
            .Sum(index => sheet.Columns[index].GetWidth(LengthUnit.Point));
    }

    /// <summary>
    /// One centimetre converted to points is taken from both dimensions, and the image is then
    /// scaled uniformly to fit. For a 200x100pt box and a 100x100px image, the scale is min(2, 1) =
    /// 1, the slack is 100pt, and a centred cell shifts the picture 50pt right.
    /// </summary>
    private static void PlaceLogo(ExcelWorksheet sheet, ExcelCell cell, MemoryStream logo, double width, double height)
    {
        var border = LengthUnitConverter.Convert(1, LengthUnit.Centimeter, LengthUnit.Point);
        width -= border; height -= border;
        if (width <= 0 || height <= 0) return;
        // The image is decoded only to read its pixel size; the picture itself is added from the
        // original logo stream.
        using var image = SKImage.FromEncodedData(logo.ToArray());
        var scale = Math.Min(width / image.Width, height / image.Height);
        var imageWidth = image.Width * scale;
        var picture = sheet.Pictures.Add(logo, ExcelPictureFormat.Png, cell.Name, imageWidth, image.Height * scale, LengthUnit.Point)?.Position
            ?? throw new InvalidOperationException("The document logo could not be placed in the Excel template.");
        var slack = Math.Max(0, width - imageWidth);
        var align = cell.Style.HorizontalAlignment;
        var offset = align == HorizontalAlignmentStyle.Right ? slack : align is HorizontalAlignmentStyle.Center or HorizontalAlignmentStyle.CenterAcrossSelection ? slack / 2 : 0;
        if (offset > 0) picture.Left += offset;
    }

    private static string WrapUnit(string value, double width, ExcelFont font)
    {
        using var face = SKTypeface.FromFamilyName(font.Name);
        // The font size is divided by 20, treating it as twentieths of a point, so that
        // measurements come out in points.
        using var paint = new SKPaint { Typeface = face, TextSize = font.Size / 20f };
        var parts = value.Split(' ');
        for (var partIndex = 0; partIndex < parts.Length; partIndex++)
        {
            // Preserve structured spaces; only oversized words introduce breaks.
            if (paint.MeasureText(parts[partIndex]) <= width - 5) continue;
            // An oversized word is broken greedily at text-element boundaries, so combined
            // characters stay whole. Each line takes as many elements as fit within width minus 5,
            // and a single element that is too wide still forms its own line.
            var fitted = new StringBuilder();
            var line = new StringBuilder();
            var characters = StringInfo.GetTextElementEnumerator(parts[partIndex]);
            while (characters.MoveNext())
            {
                var character = characters.GetTextElement();
                if (line.Length > 0 && paint.MeasureText(line.ToString() + character) > width - 5)
                {
                    fitted.Append(line).Append('\n');
                    line.Clear();
                }
                line.Append(character);
            }
            parts[partIndex] = fitted.Append(line).ToString();
        }
        // Splitting on single spaces keeps empty parts, so runs of spaces survive when the parts
        // are joined again.
        return string.Join(' ', parts);
    }

    // Row growth is estimated before the page images are generated.
    private static double TextHeight(string text, double width, ExcelFont font)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        using var face = SKTypeface.FromFamilyName(font.Name);
        using var paint = new SKPaint { Typeface = face, TextSize = font.Size / 20f };
        var lines = 0;
        // Every hard line counts at least once, and its words are packed greedily into width minus
        // 5 points.
        foreach (var paragraph in text.ReplaceLineEndings("\n").Split('\n'))
        {
            lines++;
            var used = 0f;
            foreach (var part in paragraph.Split(' '))
            {
                var partWidth = paint.MeasureText(part);
                if (partWidth > width - 5) return double.PositiveInfinity;
                // GemBox does not emit a leading word space after wrapping.
                var gap = used == 0 ? 0 : paint.MeasureText(" ");
                if (used > 0 && used + gap + partWidth > width - 5) { lines++; used = partWidth; }
                else used += gap + partWidth;
            }
        }
        // Line height is 1.2 times the font size plus 2pt, so 3 lines at 10pt give 3 × 10 × 1.2 +
        // 2 = 38.
        return lines * paint.TextSize * 1.2 + 2;
    }

    // Shared renderer: fit the worksheet to one page wide, then render each
    // labelled page as an image.
    public static PrintDocument Render(ExcelFile workbook, JobCardPaper paper, string kind, string number, CancellationToken ct)
    {
        // Only the first worksheet is paginated.
        var sheet = workbook.Worksheets[0];
        var options = sheet.PrintOptions;
        options.PaperType = paper == JobCardPaper.Letter ? PaperType.Letter : PaperType.A4;
        options.FitToPage = true;
        options.FitWorksheetWidthToPages = 1;
        // A height of 0 leaves the page count free while the width is fixed to one page.
        options.FitWorksheetHeightToPages = 0;
        options.PrintHeadings = options.PrintGridlines = false;
        options.BottomMargin = Math.Max(.5, options.BottomMargin);
        // An empty footer replaces any footer the template defined.
        sheet.HeadersFooters.DefaultPage.Footer = new HeaderFooter();
        var pages = workbook.GetPaginator().Pages;
        // Anything other than 1 to 20 pages is rejected before any image is produced.
        if (pages.Count is < 1 or > 20) throw new InvalidOperationException("Keep the printed template within twenty pages.");
        var document = new PrintDocument((float)pages[0].Width, (float)pages[0].Height) { Title = kind + " " + number };
        try
        {
            foreach (var page in pages)
            {
                ct.ThrowIfCancellationRequested();
                using var bytes = new MemoryStream();
                page.Save(bytes, new GemBox.Spreadsheet.ImageSaveOptions(ImageSaveFormat.Png) { RenderingMode = RenderingMode.Svg, DpiX = 300, DpiY = 300 });
                // SpreadsheetPages is keyed by the zero-based page index, while each PrintPage
                // carries a one-based number and the total count.
                document.SpreadsheetPages.Add(document.Pages.Count, bytes.ToArray());
                // No draw actions are given, so each page's content comes only from its stored
                // image.
                document.Pages.Add(new PrintPage(Array.Empty<Action<global::Avalonia.Media.DrawingContext>>(), number, document.Pages.Count + 1, pages.Count, document.Width, document.Height) { DocumentKind = kind });
            }
            return document;
        }
        catch { document.Dispose(); throw; }
    }

}
