// Stands in for GemBox.Spreadsheet (a commercial package that is not served): only the types and
// members JobTracker's printing code calls. Workbooks are read and written through ClosedXML.
using ClosedXML.Excel;

namespace GemBox.Spreadsheet;

public static class SpreadsheetInfo
{
    // The key is kept as given; nothing is checked against it.
    internal static string? LicenseKey { get; private set; }

    public static void SetLicense(string serialKey) => LicenseKey = serialKey;
}

public class LoadOptions
{
    public static LoadOptions XlsxDefault { get; } = new();
}

public class SaveOptions
{
    public static SaveOptions XlsxDefault { get; } = new();
}

public enum LengthUnit { Point, Centimeter }

public enum PaperType { A4, Letter }

public static class LengthUnitConverter
{
    public static double Convert(double value, LengthUnit inputUnit, LengthUnit outputUnit)
        => value * PointsPer(inputUnit) / PointsPer(outputUnit);

    private static double PointsPer(LengthUnit unit) => unit == LengthUnit.Centimeter ? 72 / 2.54 : 1;
}

public sealed class ExcelWorksheetCollection
{
    internal readonly List<ExcelWorksheet> Items = [];

    public ExcelWorksheet this[int index] => Items[index];

    public ExcelWorksheet Add(string name)
    {
        var sheet = new ExcelWorksheet(name);
        Items.Add(sheet);
        return sheet;
    }
}

public sealed class ExcelFile
{
    public ExcelWorksheetCollection Worksheets { get; } = new();

    /// <summary>Pages of the active (first) worksheet.</summary>
    public ExcelFilePaginator GetPaginator() => new(Worksheets[0]);

    /// <summary>
    /// The options argument is ignored and the stream is always read as xlsx through ClosedXML,
    /// whereas GemBox picks the format from the load options; formula cells load only their cached
    /// result, so formulas are lost here, unlike GemBox, which keeps them.
    /// </summary>
    public static ExcelFile Load(Stream stream, LoadOptions options)
    {
        using var workbook = new XLWorkbook(stream);
        var file = new ExcelFile();
        foreach (var ws in workbook.Worksheets)
        {
            var sheet = file.Worksheets.Add(ws.Name);
            var lastRow = Math.Max(ws.LastRowUsed(XLCellsUsedOptions.All)?.RowNumber() ?? 0, ws.MergedRanges.Select(m => m.RangeAddress.LastAddress.RowNumber).DefaultIfEmpty().Max());
            var lastColumn = Math.Max(ws.LastColumnUsed(XLCellsUsedOptions.All)?.ColumnNumber() ?? 0, ws.MergedRanges.Select(m => m.RangeAddress.LastAddress.ColumnNumber).DefaultIfEmpty().Max());
            for (var r = 1; r <= lastRow; r++)
            {
                var row = sheet.Rows[r - 1];
                if (ws.Row(r).Height != ws.RowHeight) row.SetHeight(ws.Row(r).Height, LengthUnit.Point);
                row.Hidden = ws.Row(r).IsHidden;
            }
            for (var c = 1; c <= lastColumn; c++)
            {
                sheet.Columns[c - 1].Width = (int)Math.Round(ws.Column(c).Width * 256);
                sheet.Columns[c - 1].Hidden = ws.Column(c).IsHidden;
            }
            foreach (var xc in ws.CellsUsed(XLCellsUsedOptions.All))
            {
                var cell = sheet.Cells[xc.Address.RowNumber - 1, xc.Address.ColumnNumber - 1];
                var value = xc.HasFormula ? xc.CachedValue : xc.Value;
                cell.Value = value.Type switch
                {
                    XLDataType.Blank => null,
                    XLDataType.Boolean => value.GetBoolean(),
                    XLDataType.Number => value.GetNumber(),
                    XLDataType.Text => value.GetText(),
                    XLDataType.DateTime => value.GetDateTime(),
                    XLDataType.TimeSpan => value.GetTimeSpan(),
                    _ => value.ToString()
                };
                ReadStyle(xc.Style, cell.Style);
            }
            foreach (var merged in ws.MergedRanges) sheet.Merged.Add(Region.Of(merged.RangeAddress));
            foreach (var area in ws.PageSetup.PrintAreas) sheet.NamedRanges.Items.Add(new NamedRange(sheet, "Print_Area", Region.Of(area.RangeAddress)));
            foreach (var name in ws.DefinedNames)
                if (name.Ranges.Count() == 1) sheet.NamedRanges.Items.Add(new NamedRange(sheet, name.Name, Region.Of(name.Ranges.First().RangeAddress)));
            foreach (var picture in ws.Pictures)
            {
                var offset = picture.GetOffset(ClosedXML.Excel.Drawings.XLMarkerPosition.TopLeft);
                sheet.Pictures.Items.Add(new ExcelPicture(sheet, picture.ImageStream.ToArray(), picture.TopLeftCell.Address.RowNumber - 1,
                    picture.TopLeftCell.Address.ColumnNumber - 1, offset.X * .75, offset.Y * .75, picture.Width * .75, picture.Height * .75));
            }
            var setup = ws.PageSetup;
            var print = sheet.PrintOptions;
            (print.LeftMargin, print.RightMargin, print.TopMargin, print.BottomMargin) = (setup.Margins.Left, setup.Margins.Right, setup.Margins.Top, setup.Margins.Bottom);
            print.PaperType = setup.PaperSize == XLPaperSize.LetterPaper ? PaperType.Letter : PaperType.A4;
            print.FitToPage = setup.PagesWide > 0 || setup.PagesTall > 0;
            (print.FitWorksheetWidthToPages, print.FitWorksheetHeightToPages) = (setup.PagesWide, setup.PagesTall);
            (print.PrintGridlines, print.PrintHeadings) = (setup.ShowGridlines, setup.ShowRowAndColumnHeadings);
        }
        return file;
    }

    /// <summary>
    /// The options argument is ignored and the output is always xlsx, whereas GemBox writes the
    /// format its save options name.
    /// </summary>
    public void Save(Stream stream, SaveOptions options)
    {
        using var workbook = new XLWorkbook();
        foreach (var sheet in Worksheets.Items)
        {
            var ws = workbook.AddWorksheet(sheet.Name);
            foreach (var row in sheet.Rows.Items)
            {
                var xr = ws.Row(row.Index + 1);
                if (row.HasCustomHeight) xr.Height = row.GetHeight(LengthUnit.Point);
                if (row.Hidden) xr.Hide();
                foreach (var cell in row.AllocatedCells)
                {
                    var xc = ws.Cell(row.Index + 1, cell.ColumnIndex + 1);
                    if (cell.Value is not null) xc.Value = XLCellValue.FromObject(cell.Value, System.Globalization.CultureInfo.InvariantCulture);
                    if (!cell.Style.IsDefault) WriteStyle(cell.Style, xc.Style);
                }
            }
            foreach (var column in sheet.Columns.Items)
            {
                ws.Column(column.Index + 1).Width = column.Width / 256.0;
                if (column.Hidden) ws.Column(column.Index + 1).Hide();
            }
            foreach (var merged in sheet.Merged) ws.Range(merged.R1 + 1, merged.C1 + 1, merged.R2 + 1, merged.C2 + 1).Merge();
            foreach (var name in sheet.NamedRanges.Items)
            {
                if (name.Region is not { } area) continue;
                if (name.Name.EndsWith("Print_Area", StringComparison.OrdinalIgnoreCase)) ws.PageSetup.PrintAreas.Add(area.R1 + 1, area.C1 + 1, area.R2 + 1, area.C2 + 1);
                else ws.DefinedNames.Add(name.Name, ws.Range(area.R1 + 1, area.C1 + 1, area.R2 + 1, area.C2 + 1));
            }
            foreach (var picture in sheet.Pictures.Items)
            {
                var at = picture.Position;
                ws.AddPicture(new MemoryStream(picture.Data))
                    .MoveTo(ws.Cell(at.Row + 1, at.Column + 1), (int)Math.Round(at.OffsetX / .75), (int)Math.Round(at.OffsetY / .75))
                    .WithSize((int)Math.Round(at.Width / .75), (int)Math.Round(at.Height / .75));
            }
            var print = sheet.PrintOptions;
            var setup = ws.PageSetup;
            (setup.Margins.Left, setup.Margins.Right, setup.Margins.Top, setup.Margins.Bottom) = (print.LeftMargin, print.RightMargin, print.TopMargin, print.BottomMargin);
            setup.PaperSize = print.PaperType == PaperType.Letter ? XLPaperSize.LetterPaper : XLPaperSize.A4Paper;
            if (print.FitToPage) setup.FitToPages(print.FitWorksheetWidthToPages, print.FitWorksheetHeightToPages);
            (setup.ShowGridlines, setup.ShowRowAndColumnHeadings) = (print.PrintGridlines, print.PrintHeadings);
        }
        workbook.SaveAs(stream);
    }

    /// <summary>
    /// Only font name, size, bold, italic, wrap, indent, alignment and a solid fill colour are
    /// copied; borders, number formats and font colour are dropped in this stub, while GemBox keeps
    /// them.
    /// </summary>
    private static void ReadStyle(IXLStyle source, CellStyle style)
    {
        style.Font.Name = source.Font.FontName;
        style.Font.Size = (int)Math.Round(source.Font.FontSize * 20);
        style.Font.Weight = source.Font.Bold ? ExcelFont.BoldWeight : ExcelFont.NormalWeight;
        style.Font.Italic = source.Font.Italic;
        style.WrapText = source.Alignment.WrapText;
        style.Indent = source.Alignment.Indent;
        style.HorizontalAlignment = source.Alignment.Horizontal switch
        {
            XLAlignmentHorizontalValues.Left => HorizontalAlignmentStyle.Left,
            XLAlignmentHorizontalValues.Center => HorizontalAlignmentStyle.Center,
            XLAlignmentHorizontalValues.CenterContinuous => HorizontalAlignmentStyle.CenterAcrossSelection,
            XLAlignmentHorizontalValues.Right => HorizontalAlignmentStyle.Right,
            _ => HorizontalAlignmentStyle.General
        };
        style.VerticalAlignment = source.Alignment.Vertical switch
        {
            XLAlignmentVerticalValues.Top => VerticalAlignmentStyle.Top,
            XLAlignmentVerticalValues.Center => VerticalAlignmentStyle.Center,
            _ => VerticalAlignmentStyle.Bottom
        };
        // Theme and indexed colours are not resolved; only explicit solid colours are kept.
        if (source.Fill.PatternType == XLFillPatternValues.Solid && source.Fill.BackgroundColor.ColorType == XLColorType.Color)
        {
            var color = source.Fill.BackgroundColor.Color;
            style.FillPattern.SetSolid(SpreadsheetColor.FromArgb(color.R, color.G, color.B));
        }
    }

    private static void WriteStyle(CellStyle style, IXLStyle target)
    {
        target.Font.FontName = style.Font.Name;
        target.Font.FontSize = style.Font.Size / 20.0;
        target.Font.Bold = style.Font.Weight >= ExcelFont.BoldWeight;
        target.Font.Italic = style.Font.Italic;
        target.Alignment.WrapText = style.WrapText;
        target.Alignment.Indent = style.Indent;
        target.Alignment.Horizontal = style.HorizontalAlignment switch
        {
            HorizontalAlignmentStyle.Left => XLAlignmentHorizontalValues.Left,
            HorizontalAlignmentStyle.Center => XLAlignmentHorizontalValues.Center,
            HorizontalAlignmentStyle.CenterAcrossSelection => XLAlignmentHorizontalValues.CenterContinuous,
            HorizontalAlignmentStyle.Right => XLAlignmentHorizontalValues.Right,
            _ => XLAlignmentHorizontalValues.General
        };
        target.Alignment.Vertical = style.VerticalAlignment switch
        {
            VerticalAlignmentStyle.Top => XLAlignmentVerticalValues.Top,
            VerticalAlignmentStyle.Center => XLAlignmentVerticalValues.Center,
            _ => XLAlignmentVerticalValues.Bottom
        };
        if (style.Fill is { } fill) target.Fill.BackgroundColor = XLColor.FromArgb(fill.R, fill.G, fill.B);
    }
}
