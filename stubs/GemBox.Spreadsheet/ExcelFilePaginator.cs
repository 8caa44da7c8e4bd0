// Stands in for GemBox.Spreadsheet (a commercial package that is not served). This is a plain
// stand-in for its renderer, not a copy of it: each page is an image drawn with SkiaSharp from the
// cells' text, fills and pictures (no borders, number formats, headers or footers). The worksheet
// (or its print area) is scaled to fit the page width and broken into pages by row height.
using System.Globalization;
using SkiaSharp;

namespace GemBox.Spreadsheet;

/// <summary>
/// Only Png and Tiff are defined in this stub; GemBox's ImageSaveFormat also has other formats,
/// such as Jpeg.
/// </summary>
public enum ImageSaveFormat { Png, Tiff }

public enum RenderingMode { Svg }

public sealed class ImageSaveOptions(ImageSaveFormat format)
{
    internal ImageSaveFormat Format { get; } = format;
    public RenderingMode RenderingMode { get; set; }
    public double DpiX { get; set; } = 96;
    public double DpiY { get; set; } = 96;
}

public sealed class ExcelFilePaginator
{
    internal ExcelFilePaginator(ExcelWorksheet sheet)
    {
        var print = sheet.PrintOptions;
        // Any paper type other than Letter is laid out at A4 size (595.28 × 841.89 pt) in this
        // stub, whereas GemBox sizes the page from each paper type.
        var (pageWidth, pageHeight) = print.PaperType == PaperType.Letter ? (612.0, 792.0) : (595.28, 841.89);
        var area = sheet.NamedRanges.FirstOrDefault(n => n.Name.EndsWith("Print_Area", StringComparison.OrdinalIgnoreCase) && n.Region is not null)?.Region;
        if (area is null && sheet.GetUsedCellRange(false)?.Area is { } usedCells)
        {
            // Without a print area the used cells and every picture's anchor are printed.
            area = usedCells;
            foreach (var picture in sheet.Pictures.Items)
                (area.R2, area.C2) = (Math.Max(area.R2, picture.Position.Row), Math.Max(area.C2, picture.Position.Column));
        }
        if (area is null)
        {
            Pages = [new ExcelFilePage(sheet, pageWidth, pageHeight, new Region(0, 0, 0, 0), [], 1)];
            return;
        }

        var printWidth = pageWidth - (print.LeftMargin + print.RightMargin) * 72;
        var printHeight = pageHeight - (print.TopMargin + print.BottomMargin) * 72;
        var rows = Enumerable.Range(area.R1, area.R2 - area.R1 + 1).Where(r => !sheet.Rows[r].Hidden).ToList();
        // Columns are never split across pages here: whatever runs past the right margin is cut
        // off by the clip rectangle in Save. GemBox, like Excel, continues a wide sheet onto
        // further pages.
        var width = sheet.ColumnLeft(area.C2 + 1) - sheet.ColumnLeft(area.C1);
        var height = rows.Sum(r => sheet.Rows[r].GetHeight(LengthUnit.Point));
        // Fitting only ever shrinks; a page count of zero leaves that direction free.
        var scale = 1.0;
        if (print.FitToPage && print.FitWorksheetWidthToPages > 0 && width > 0) scale = Math.Min(scale, printWidth * print.FitWorksheetWidthToPages / width);
        if (print.FitToPage && print.FitWorksheetHeightToPages > 0 && height > 0) scale = Math.Min(scale, printHeight * print.FitWorksheetHeightToPages / height);

        Pages = [];
        var pageRows = new List<int>();
        var used = 0.0;
        foreach (var row in rows)
        {
            var rowHeight = sheet.Rows[row].GetHeight(LengthUnit.Point) * scale;
            if (pageRows.Count > 0 && used + rowHeight > printHeight)
            {
                Pages.Add(new ExcelFilePage(sheet, pageWidth, pageHeight, area, pageRows, scale));
                (pageRows, used) = ([], 0);
            }
            pageRows.Add(row);
            used += rowHeight;
        }
        Pages.Add(new ExcelFilePage(sheet, pageWidth, pageHeight, area, pageRows, scale));
    }

    public IList<ExcelFilePage> Pages { get; }
}

public sealed class ExcelFilePage
{
    private readonly ExcelWorksheet _sheet;
    private readonly Region _area;
    private readonly List<int> _rows;
    private readonly double _scale;

    internal ExcelFilePage(ExcelWorksheet sheet, double width, double height, Region area, List<int> rows, double scale)
        => (_sheet, Width, Height, _area, _rows, _scale) = (sheet, width, height, area, rows, scale);

    /// <summary>Page size in points.</summary>
    public double Width { get; }
    public double Height { get; }

    public void Save(Stream stream, ImageSaveOptions options)
    {
        var info = new SKImageInfo((int)Math.Ceiling(Width / 72 * options.DpiX), (int)Math.Ceiling(Height / 72 * options.DpiY), SKColorType.Rgba8888, SKAlphaType.Opaque);
        using var bitmap = new SKBitmap(info);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            canvas.Scale((float)(options.DpiX / 72), (float)(options.DpiY / 72));
            var print = _sheet.PrintOptions;
            canvas.ClipRect(new SKRect((float)(print.LeftMargin * 72), (float)(print.TopMargin * 72), (float)(Width - print.RightMargin * 72), (float)(Height - print.BottomMargin * 72)));
            canvas.Translate((float)(print.LeftMargin * 72), (float)(print.TopMargin * 72));
            canvas.Scale((float)_scale);
            Draw(canvas);
        }
        if (options.Format == ImageSaveFormat.Tiff) PageText.WriteTiff(bitmap, stream, options.DpiX, options.DpiY);
        else
        {
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            data.SaveTo(stream);
        }
    }

    private void Draw(SKCanvas canvas)
    {
        var origin = _sheet.ColumnLeft(_area.C1);
        var top = new Dictionary<int, double>();
        var y = 0.0;
        foreach (var row in _rows) { top[row] = y; y += _sheet.Rows[row].GetHeight(LengthUnit.Point); }

        foreach (var row in _rows)
            for (var column = _area.C1; column <= _area.C2; column++)
            {
                if (_sheet.Columns[column].Hidden || _sheet.Rows[row].Find(column) is not { } cell) continue;
                var merged = cell.MergedRange;
                // A merged block is drawn once, from its first cell, over its visible rows and columns.
                if (merged is not null && (merged.FirstRowIndex != row || merged.FirstColumnIndex != column)) continue;
                var lastRow = merged?.LastRowIndex ?? row;
                var height = Enumerable.Range(row, lastRow - row + 1).Where(r => !_sheet.Rows[r].Hidden).Sum(r => _sheet.Rows[r].GetHeight(LengthUnit.Point));
                var left = _sheet.ColumnLeft(column) - origin;
                var rect = new SKRect((float)left, (float)top[row], (float)(left + PageText.CellWidth(_sheet, cell)), (float)(top[row] + height));
                if (cell.Style.Fill is { } fill)
                {
                    using var paint = new SKPaint { Color = new SKColor(fill.R, fill.G, fill.B) };
                    canvas.DrawRect(rect, paint);
                }
                // Unwrapped text may run over empty neighbours in its row (and past a short row), as in a spreadsheet.
                var clip = rect;
                if (!cell.Style.WrapText && merged is null)
                {
                    (clip.Top, clip.Bottom) = (clip.Top - rect.Height, clip.Bottom + rect.Height);
                    for (var c = column + 1; c <= _area.C2 && IsEmpty(row, c); c++) clip.Right += (float)_sheet.Columns[c].GetWidth(LengthUnit.Point) * (_sheet.Columns[c].Hidden ? 0 : 1);
                    for (var c = column - 1; c >= _area.C1 && IsEmpty(row, c); c--) clip.Left -= (float)_sheet.Columns[c].GetWidth(LengthUnit.Point) * (_sheet.Columns[c].Hidden ? 0 : 1);
                }
                PageText.Draw(canvas, cell, rect, clip);
            }

        foreach (var picture in _sheet.Pictures.Items)
        {
            var at = picture.Position;
            if (!top.TryGetValue(at.Row, out var rowTop) || at.Column < _area.C1 || _sheet.Columns[at.Column].Hidden) continue;
            using var image = SKImage.FromEncodedData(picture.Data);
            if (image is null) continue;
            var x = (float)(at.Left - origin);
            var imageTop = (float)(rowTop + at.OffsetY);
            canvas.DrawImage(image, new SKRect(x, imageTop, x + (float)at.Width, imageTop + (float)at.Height));
        }
    }

    private bool IsEmpty(int row, int column)
        => _sheet.Rows[row].Find(column) is not { } cell || cell.Value is null or "" && cell.MergedRange is null;
}

/// <summary>Cell text layout shared by the page renderer and row auto-fit.</summary>
internal static class PageText
{
    private const float Padding = 2;

    public static double CellWidth(ExcelWorksheet sheet, ExcelCell cell)
    {
        var last = cell.MergedRange?.LastColumnIndex ?? cell.ColumnIndex;
        return sheet.ColumnLeft(last + 1) - sheet.ColumnLeft(cell.ColumnIndex);
    }

    public static double Height(ExcelCell cell, double width)
    {
        using var paint = Paint(cell.Style.Font);
        return Lines(cell, paint, width).Count * paint.FontSpacing + 2 * Padding;
    }

    public static void Draw(SKCanvas canvas, ExcelCell cell, SKRect rect, SKRect clip)
    {
        if (Text(cell.Value) is not { Length: > 0 }) return;
        var style = cell.Style;
        using var paint = Paint(style.Font);
        var lines = Lines(cell, paint, rect.Width);
        var block = lines.Count * paint.FontSpacing;
        var y = style.VerticalAlignment switch
        {
            VerticalAlignmentStyle.Top => rect.Top + Padding,
            VerticalAlignmentStyle.Center => rect.MidY - block / 2,
            _ => rect.Bottom - Padding - block
        } - paint.FontMetrics.Ascent;
        var indent = style.Indent * paint.TextSize;
        // Under General alignment, only double values are right-aligned in this stub. In Excel,
        // and in GemBox's rendering, dates and other numbers are right-aligned too, and TRUE/FALSE
        // are centred.
        var alignRight = style.HorizontalAlignment == HorizontalAlignmentStyle.Right || style.HorizontalAlignment == HorizontalAlignmentStyle.General && cell.Value is double;
        canvas.Save();
        canvas.ClipRect(clip);
        foreach (var line in lines)
        {
            var lineWidth = paint.MeasureText(line);
            var x = alignRight ? rect.Right - Padding - lineWidth
                : style.HorizontalAlignment is HorizontalAlignmentStyle.Center or HorizontalAlignmentStyle.CenterAcrossSelection ? rect.MidX - lineWidth / 2
                : rect.Left + Padding + indent;
            canvas.DrawText(line, x, y, paint);
            y += paint.FontSpacing;
        }
        canvas.Restore();
    }

    /// <summary>
    /// Text is always drawn black in this stub, whatever the style, whereas GemBox's ExcelFont has
    /// a Color that its renderer draws with.
    /// </summary>
    private static SKPaint Paint(ExcelFont font) => new()
    {
        Typeface = SKTypeface.FromFamilyName(font.Name, font.Weight >= ExcelFont.BoldWeight ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal, font.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright),
        TextSize = font.Size / 20f,
        IsAntialias = true,
        Color = SKColors.Black
    };

    private static string? Text(object? value) => value switch
    {
        null => null,
        bool flag => flag ? "TRUE" : "FALSE",
        DateTime date => date.ToString("d", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };

    private static List<string> Lines(ExcelCell cell, SKPaint paint, double width)
    {
        var lines = new List<string>();
        var paragraphs = (Text(cell.Value) ?? "").ReplaceLineEndings("\n").Split('\n');
        if (!cell.Style.WrapText) return [.. paragraphs];
        var room = (float)(width - 2 * Padding - cell.Style.Indent * paint.TextSize);
        foreach (var paragraph in paragraphs)
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && paint.MeasureText(candidate) > room) { lines.Add(line); candidate = word; }
                // A word wider than the cell is broken between characters.
                while (candidate.Length > 1 && paint.MeasureText(candidate) > room)
                {
                    var fit = candidate.Length - 1;
                    while (fit > 1 && paint.MeasureText(candidate[..fit]) > room) fit--;
                    lines.Add(candidate[..fit]);
                    candidate = candidate[fit..];
                }
                line = candidate;
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>Writes an uncompressed baseline RGB TIFF (SkiaSharp has no TIFF encoder).</summary>
    public static void WriteTiff(SKBitmap bitmap, Stream stream, double dpiX, double dpiY)
    {
        int width = bitmap.Width, height = bitmap.Height;
        using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        const int entries = 12, extra = 8 + 2 + entries * 12 + 4;
        writer.Write("II"u8);
        writer.Write((short)42);
        writer.Write(8);
        writer.Write((short)entries);
        void Entry(short tag, short type, int count, int value)
        {
            writer.Write(tag); writer.Write(type); writer.Write(count);
            if (type == 3 && count == 1) { writer.Write((short)value); writer.Write((short)0); }
            else writer.Write(value);
        }
        Entry(256, 4, 1, width);
        Entry(257, 4, 1, height);
        Entry(258, 3, 3, extra);
        Entry(259, 3, 1, 1);
        Entry(262, 3, 1, 2);
        Entry(273, 4, 1, extra + 22);
        Entry(277, 3, 1, 3);
        Entry(278, 4, 1, height);
        Entry(279, 4, 1, width * height * 3);
        Entry(282, 5, 1, extra + 6);
        Entry(283, 5, 1, extra + 14);
        Entry(296, 3, 1, 2);
        writer.Write(0);
        writer.Write((short)8); writer.Write((short)8); writer.Write((short)8);
        writer.Write((int)Math.Round(dpiX)); writer.Write(1);
        writer.Write((int)Math.Round(dpiY)); writer.Write(1);
        var pixels = bitmap.GetPixelSpan();
        var rgb = new byte[width * 3];
        for (var row = 0; row < height; row++)
        {
            for (var x = 0; x < width; x++)
                pixels.Slice(row * bitmap.RowBytes + x * 4, 3).CopyTo(rgb.AsSpan(x * 3));
            writer.Write(rgb);
        }
    }
}
