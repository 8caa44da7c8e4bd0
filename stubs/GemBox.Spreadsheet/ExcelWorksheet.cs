// Stands in for GemBox.Spreadsheet (a commercial package that is not served): the worksheet model
// (cells, values, styles, merged and named ranges, row and column sizes, pictures) kept in memory.
using System.Collections;

namespace GemBox.Spreadsheet;

public enum HorizontalAlignmentStyle { General, Left, Center, Right, CenterAcrossSelection }

public enum VerticalAlignmentStyle { Bottom, Top, Center }

/// <summary>
/// Only Png is defined in this stub; GemBox's ExcelPictureFormat also lists other formats, such as
/// Jpeg.
/// </summary>
public enum ExcelPictureFormat { Png }

/// <summary>Zero-based, inclusive cell rectangle; shared by merged and named ranges so row inserts move them (pictures keep their own Row/Column).</summary>
internal sealed class Region(int r1, int c1, int r2, int c2)
{
    public int R1 = r1, C1 = c1, R2 = r2, C2 = c2;

    public static Region Of(ClosedXML.Excel.IXLRangeAddress a)
        => new(a.FirstAddress.RowNumber - 1, a.FirstAddress.ColumnNumber - 1, a.LastAddress.RowNumber - 1, a.LastAddress.ColumnNumber - 1);

    public bool Contains(int row, int column) => row >= R1 && row <= R2 && column >= C1 && column <= C2;

    public bool Overlaps(Region o) => o.R1 <= R2 && o.R2 >= R1 && o.C1 <= C2 && o.C2 >= C1;
}

public sealed class ExcelWorksheet
{
    internal readonly List<Region> Merged = [];

    internal ExcelWorksheet(string name)
    {
        Name = name;
        Rows = new(this);
        Columns = new();
        Cells = new(this, new Region(0, 0, 1_048_575, 16_383));
        Pictures = new(this);
        NamedRanges = new();
    }

    internal string Name { get; }
    public ExcelRowCollection Rows { get; }
    public ExcelColumnCollection Columns { get; }
    public CellRange Cells { get; }
    public ExcelPrintOptions PrintOptions { get; } = new();
    public SheetHeaderFooter HeadersFooters { get; } = new();
    public ExcelPictureCollection Pictures { get; }
    public NamedRangeCollection NamedRanges { get; }

    /// <summary>The rectangle around every allocated cell with a value (or, unless ignored, a non-default style); null when there is none.</summary>
    public CellRange? GetUsedCellRange(bool ignoreCellsWithoutValue)
    {
        Region? used = null;
        foreach (var row in Rows.Items)
            foreach (var cell in row.AllocatedCells)
            {
                if (cell.Value is null && (ignoreCellsWithoutValue || cell.Style.IsDefault)) continue;
                if (used is null) used = new(row.Index, cell.ColumnIndex, row.Index, cell.ColumnIndex);
                else (used.R1, used.C1, used.R2, used.C2) = (Math.Min(used.R1, row.Index), Math.Min(used.C1, cell.ColumnIndex), Math.Max(used.R2, row.Index), Math.Max(used.C2, cell.ColumnIndex));
            }
        return used is null ? null : new CellRange(this, used);
    }

    /// <summary>Left edge of a column in points, counting only visible columns before it.</summary>
    internal double ColumnLeft(int column)
        => Enumerable.Range(0, column).Where(c => !Columns[c].Hidden).Sum(c => Columns[c].GetWidth(LengthUnit.Point));

    internal void ShiftRows(int at, int count)
    {
        foreach (var region in Merged.Concat(NamedRanges.Items.Select(n => n.Region).OfType<Region>()))
        {
            if (region.R1 >= at) region.R1 += count;
            if (region.R2 >= at) region.R2 += count;
        }
        foreach (var picture in Pictures.Items)
            if (picture.Position.Row >= at) picture.Position.Row += count;
    }
}

public sealed class ExcelRowCollection
{
    private readonly ExcelWorksheet _sheet;
    internal readonly List<ExcelRow> Items = [];

    internal ExcelRowCollection(ExcelWorksheet sheet) => _sheet = sheet;

    public ExcelRow this[int index]
    {
        get
        {
            while (Items.Count <= index) Items.Add(new ExcelRow(_sheet, Items.Count));
            return Items[index];
        }
    }

    public void InsertEmpty(int rowIndex, int rowCount) => Insert(rowIndex, rowCount, null);

    /// <summary>Inserts copies of the source row (values, styles, height and its one-row merges).</summary>
    public void InsertCopy(int rowIndex, int rowCount, ExcelRow sourceRow) => Insert(rowIndex, rowCount, sourceRow);

    private void Insert(int at, int count, ExcelRow? source)
    {
        if (at > 0) _ = this[at - 1];
        var merges = source is null ? [] : _sheet.Merged.Where(m => m.R1 == source.Index && m.R2 == source.Index).ToList();
        _sheet.ShiftRows(at, count);
        for (var i = 0; i < count; i++)
        {
            var row = new ExcelRow(_sheet, at + i);
            if (source is not null)
            {
                row.CopyFrom(source);
                foreach (var cell in source.AllocatedCells)
                {
                    var copy = row.Cell(cell.ColumnIndex);
                    copy.Value = cell.Value;
                    copy.Style = cell.Style;
                }
            }
            Items.Insert(at + i, row);
        }
        for (var i = at; i < Items.Count; i++) Items[i].Index = i;
        for (var i = 0; i < count; i++)
            foreach (var merge in merges) _sheet.Merged.Add(new Region(at + i, merge.C1, at + i, merge.C2));
    }
}

public sealed class ExcelRow
{
    internal const double DefaultHeight = 15;
    private readonly SortedDictionary<int, ExcelCell> _cells = [];
    // Null until set: such a row is as tall as its largest font needs for one line, as in a spreadsheet.
    private double? _height;

    internal ExcelRow(ExcelWorksheet sheet, int index) => (Sheet, Index) = (sheet, index);

    internal ExcelWorksheet Sheet { get; }
    public int Index { get; internal set; }
    public bool Hidden { get; set; }
    public IEnumerable<ExcelCell> AllocatedCells => _cells.Values;
    internal bool HasCustomHeight => _height is not null;

    public double GetHeight(LengthUnit unit)
        => LengthUnitConverter.Convert(_height ?? _cells.Values.Where(c => c.Value is not null).Select(c => c.Style.Font.Size / 20.0 * 1.35).Append(DefaultHeight).Max(), LengthUnit.Point, unit);

    public void SetHeight(double value, LengthUnit unit) => _height = LengthUnitConverter.Convert(value, unit, LengthUnit.Point);

    /// <summary>Sets the height the row's wrapped text needs (merged cells only when asked and only those within this row).</summary>
    public void AutoFit(bool mergedCells)
    {
        var needed = 0.0;
        foreach (var cell in _cells.Values)
        {
            if (cell.Value is null) continue;
            var merged = cell.MergedRange;
            if (merged is not null && (!mergedCells || merged.Height > 1 || merged.FirstColumnIndex != cell.ColumnIndex)) continue;
            needed = Math.Max(needed, PageText.Height(cell, PageText.CellWidth(Sheet, cell)));
        }
        _height = needed > 0 ? needed : DefaultHeight;
    }

    internal void CopyFrom(ExcelRow source) => (_height, Hidden) = (source._height, source.Hidden);

    internal ExcelCell Cell(int column)
    {
        if (!_cells.TryGetValue(column, out var cell)) _cells[column] = cell = new ExcelCell(this, column);
        return cell;
    }

    internal ExcelCell? Find(int column) => _cells.GetValueOrDefault(column);
}

public sealed class ExcelColumnCollection
{
    internal readonly List<ExcelColumn> Items = [];

    public ExcelColumn this[int index]
    {
        get
        {
            while (Items.Count <= index) Items.Add(new ExcelColumn(Items.Count));
            return Items[index];
        }
    }
}

public sealed class ExcelColumn
{
    // Width is in 1/256 of a character; one character is taken as 7 pixels (5.25 pt).
    private const double PointsPerCharacter = 5.25;

    internal ExcelColumn(int index) => Index = index;

    public int Index { get; }
    public bool Hidden { get; set; }
    public int Width { get; set; } = 2340;

    public double GetWidth(LengthUnit unit) => LengthUnitConverter.Convert(Width / 256.0 * PointsPerCharacter, LengthUnit.Point, unit);

    public void SetWidth(double value, LengthUnit unit) => Width = (int)Math.Round(LengthUnitConverter.Convert(value, unit, LengthUnit.Point) / PointsPerCharacter * 256);
}

public sealed class ExcelCell
{
    private readonly CellStyle _style = new();

    internal ExcelCell(ExcelRow row, int column) => (Row, ColumnIndex) = (row, column);

    internal int ColumnIndex { get; }
    public ExcelRow Row { get; }
    public ExcelColumn Column => Row.Sheet.Columns[ColumnIndex];
    public string Name => CellRange.CellName(Row.Index, ColumnIndex);
    public object? Value { get; set; }

    public CellStyle Style
    {
        get => _style;
        set => _style.CopyFrom(value.Current);
    }

    public CellRange? MergedRange
        => Row.Sheet.Merged.FirstOrDefault(m => m.Contains(Row.Index, ColumnIndex)) is { } region ? new CellRange(Row.Sheet, region) : null;
}

public sealed class CellRange : IEnumerable<ExcelCell>
{
    private readonly ExcelWorksheet _sheet;

    internal CellRange(ExcelWorksheet sheet, Region region) => (_sheet, Area) = (sheet, region);

    internal Region Area { get; }
    public int FirstRowIndex => Area.R1;
    public int LastRowIndex => Area.R2;
    public int FirstColumnIndex => Area.C1;
    public int LastColumnIndex => Area.C2;
    public int Width => Area.C2 - Area.C1 + 1;
    public int Height => Area.R2 - Area.R1 + 1;

    public bool Merged
    {
        get => _sheet.Merged.Any(m => (m.R1, m.C1, m.R2, m.C2) == (Area.R1, Area.C1, Area.R2, Area.C2));
        set
        {
            _sheet.Merged.RemoveAll(m => m.Overlaps(Area));
            if (value) _sheet.Merged.Add(new Region(Area.R1, Area.C1, Area.R2, Area.C2));
        }
    }

    /// <summary>A merged range keeps its value in its first cell; otherwise every cell gets it.</summary>
    public object? Value
    {
        get => this[0, 0].Value;
        set
        {
            if (Merged) this[0, 0].Value = value;
            else foreach (var cell in this) cell.Value = value;
        }
    }

    public CellStyle Style
    {
        get => new(() => this.Select(cell => cell.Style));
        set { foreach (var cell in this) cell.Style = value; }
    }

    public ExcelCell this[int relativeRow, int relativeColumn] => _sheet.Rows[Area.R1 + relativeRow].Cell(Area.C1 + relativeColumn);

    public ExcelCell this[string name]
    {
        get
        {
            var (row, column) = Parse(name);
            return _sheet.Rows[row].Cell(column);
        }
    }

    public CellRange GetSubrange(string name)
    {
        var parts = name.Split(':');
        var (r1, c1) = Parse(parts[0]);
        var (r2, c2) = Parse(parts[^1]);
        return new(_sheet, new Region(r1, c1, r2, c2));
    }

    public CellRange GetSubrangeAbsolute(int firstRow, int firstColumn, int lastRow, int lastColumn)
        => new(_sheet, new Region(firstRow, firstColumn, lastRow, lastColumn));

    public CellRange GetSubrangeRelative(int relativeRow, int relativeColumn, int width, int height)
        => new(_sheet, new Region(Area.R1 + relativeRow, Area.C1 + relativeColumn, Area.R1 + relativeRow + height - 1, Area.C1 + relativeColumn + width - 1));

    public IEnumerator<ExcelCell> GetEnumerator()
    {
        for (var r = Area.R1; r <= Area.R2; r++)
            for (var c = Area.C1; c <= Area.C2; c++)
                yield return _sheet.Rows[r].Cell(c);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal static string CellName(int row, int column)
    {
        var letters = "";
        for (var c = column + 1; c > 0; c = (c - 1) / 26) letters = (char)('A' + (c - 1) % 26) + letters;
        return letters + (row + 1);
    }

    private static (int Row, int Column) Parse(string name)
    {
        int i = 0, column = 0;
        for (; i < name.Length && char.IsLetter(name[i]); i++) column = column * 26 + char.ToUpperInvariant(name[i]) - 'A' + 1;
        return (int.Parse(name[i..], System.Globalization.CultureInfo.InvariantCulture) - 1, column - 1);
    }
}

public readonly struct SpreadsheetColor
{
    private SpreadsheetColor(int red, int green, int blue) => (R, G, B) = ((byte)red, (byte)green, (byte)blue);

    internal byte R { get; }
    internal byte G { get; }
    internal byte B { get; }

    public static SpreadsheetColor FromArgb(int red, int green, int blue) => new(red, green, blue);
}

/// <summary>A cell's own style, or (for a range) a view whose setters write every cell and whose getters read the first.</summary>
public sealed class CellStyle
{
    private readonly Func<IEnumerable<CellStyle>>? _targets;
    private bool _wrap;
    private HorizontalAlignmentStyle _horizontal;
    private VerticalAlignmentStyle _vertical;
    private int _indent;
    internal SpreadsheetColor? Fill;

    internal CellStyle(Func<IEnumerable<CellStyle>>? targets = null)
    {
        _targets = targets;
        Font = new ExcelFont(this);
        FillPattern = new FillPattern(this);
    }

    public ExcelFont Font { get; }
    public FillPattern FillPattern { get; }
    public bool WrapText { get => Current._wrap; set => Apply(s => s._wrap = value); }
    public HorizontalAlignmentStyle HorizontalAlignment { get => Current._horizontal; set => Apply(s => s._horizontal = value); }
    public VerticalAlignmentStyle VerticalAlignment { get => Current._vertical; set => Apply(s => s._vertical = value); }
    public int Indent { get => Current._indent; set => Apply(s => s._indent = value); }

    internal CellStyle Current => _targets is null ? this : _targets().First();

    internal bool IsDefault => !_wrap && _horizontal == 0 && _vertical == 0 && _indent == 0 && Fill is null && Font.IsDefault;

    internal void Apply(Action<CellStyle> set)
    {
        if (_targets is null) set(this);
        else foreach (var style in _targets()) set(style);
    }

    internal void CopyFrom(CellStyle source)
    {
        (_wrap, _horizontal, _vertical, _indent, Fill) = (source._wrap, source._horizontal, source._vertical, source._indent, source.Fill);
        Font.CopyFrom(source.Font);
    }
}

public sealed class FillPattern
{
    private readonly CellStyle _style;

    internal FillPattern(CellStyle style) => _style = style;

    public void SetSolid(SpreadsheetColor color) => _style.Apply(s => s.Fill = color);
}

public sealed class ExcelFont
{
    public const int BoldWeight = 700;
    public const int NormalWeight = 400;
    private readonly CellStyle _style;
    private string _name = "Calibri";
    private int _size = 220;
    private int _weight = NormalWeight;
    private bool _italic;

    internal ExcelFont(CellStyle style) => _style = style;

    public string Name { get => _style.Current.Font._name; set => _style.Apply(s => s.Font._name = value); }

    /// <summary>In twentieths of a point.</summary>
    public int Size { get => _style.Current.Font._size; set => _style.Apply(s => s.Font._size = value); }
    public int Weight { get => _style.Current.Font._weight; set => _style.Apply(s => s.Font._weight = value); }
    public bool Italic { get => _style.Current.Font._italic; set => _style.Apply(s => s.Font._italic = value); }

    internal bool IsDefault => _name == "Calibri" && _size == 220 && _weight == NormalWeight && !_italic;

    internal void CopyFrom(ExcelFont source) => (_name, _size, _weight, _italic) = (source._name, source._size, source._weight, source._italic);
}

public sealed class NamedRange
{
    private readonly ExcelWorksheet _sheet;

    internal NamedRange(ExcelWorksheet sheet, string name, Region? region) => (_sheet, Name, Region) = (sheet, name, region);

    internal Region? Region { get; private set; }
    public string Name { get; }

    public CellRange? Range
    {
        get => Region is null ? null : new CellRange(_sheet, Region);
        set => Region = value is null ? null : new Region(value.FirstRowIndex, value.FirstColumnIndex, value.LastRowIndex, value.LastColumnIndex);
    }
}

public sealed class NamedRangeCollection : IEnumerable<NamedRange>
{
    internal readonly List<NamedRange> Items = [];

    public IEnumerator<NamedRange> GetEnumerator() => Items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class ExcelPictureCollection
{
    private readonly ExcelWorksheet _sheet;
    internal readonly List<ExcelPicture> Items = [];

    internal ExcelPictureCollection(ExcelWorksheet sheet) => _sheet = sheet;

    /// <summary>Places the image at the top-left corner of the named cell; the format is read from the bytes.</summary>
    public ExcelPicture Add(Stream imageStream, ExcelPictureFormat imageFormat, string topLeftCell, double width, double height, LengthUnit unit)
    {
        if (imageStream.CanSeek) imageStream.Position = 0;
        using var copy = new MemoryStream();
        imageStream.CopyTo(copy);
        var cell = _sheet.Cells[topLeftCell];
        var picture = new ExcelPicture(_sheet, copy.ToArray(), cell.Row.Index, cell.ColumnIndex, 0, 0,
            LengthUnitConverter.Convert(width, unit, LengthUnit.Point), LengthUnitConverter.Convert(height, unit, LengthUnit.Point));
        Items.Add(picture);
        return picture;
    }
}

public sealed class ExcelPicture
{
    internal ExcelPicture(ExcelWorksheet sheet, byte[] data, int row, int column, double offsetX, double offsetY, double width, double height)
    {
        Data = data;
        Position = new ExcelDrawingPosition(sheet) { Row = row, Column = column, OffsetX = offsetX, OffsetY = offsetY, Width = width, Height = height };
    }

    internal byte[] Data { get; }
    public ExcelDrawingPosition Position { get; }
}

/// <summary>Anchored to a cell with an offset in points, so inserted rows and resized columns move the picture with it.</summary>
public sealed class ExcelDrawingPosition
{
    private readonly ExcelWorksheet _sheet;

    internal ExcelDrawingPosition(ExcelWorksheet sheet) => _sheet = sheet;

    internal int Row, Column;
    internal double OffsetX, OffsetY, Width, Height;

    /// <summary>Distance in points from the worksheet's left edge.</summary>
    public double Left
    {
        get => _sheet.ColumnLeft(Column) + OffsetX;
        set => OffsetX = value - _sheet.ColumnLeft(Column);
    }
}

public sealed class ExcelPrintOptions
{
    /// <summary>Margins are in inches.</summary>
    public double LeftMargin { get; set; } = .7;
    public double RightMargin { get; set; } = .7;
    public double TopMargin { get; set; } = .75;
    public double BottomMargin { get; set; } = .75;
    public PaperType PaperType { get; set; } = PaperType.A4;
    public bool FitToPage { get; set; }
    public int FitWorksheetWidthToPages { get; set; } = 1;
    public int FitWorksheetHeightToPages { get; set; } = 1;
    /// <summary>
    /// PrintHeadings and PrintGridlines are only stored in this stub, and the page renderer draws
    /// neither; GemBox, like Excel, prints row and column headings and gridlines when they are set.
    /// </summary>
    public bool PrintHeadings { get; set; }
    public bool PrintGridlines { get; set; }
}

public sealed class SheetHeaderFooter
{
    public HeaderFooterPage DefaultPage { get; } = new();
}

public sealed class HeaderFooterPage
{
    /// <summary>Kept but not printed by the page renderer.</summary>
    public HeaderFooter? Footer { get; set; }
}

public sealed class HeaderFooter;
