/*
 * Checks two shared validators. The job-card template check reads an uploaded xlsx and returns
 * null when it passes or a refusal message when it does not. The grid layout check accepts only
 * columns that belong to the given grid kind. Templates are built in memory by Xlsx, which writes
 * a workbook part listing the sheets and an optional print area, plus a first worksheet of
 * inline-string cells.
 */
using System.IO.Compression;
using System.Security;
using System.Text;
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Shared.Printing;

namespace Base.Tests;

public sealed class SharedRulesTests
{
    /// <summary>
    /// Each case gives cells as "ref=text" pairs split by ';', a sheet count, an optional print
    /// area, and a fragment the refusal must contain (null when the template must pass). In the D40
    /// case {JobNumber} exists but lies outside the print area A1:C30, so it counts as not shown.
    /// </summary>
    [Theory]
    [InlineData("A1={JobNumber};B2=Customer: {CustomerName}", 1, null, null)]
    [InlineData("A1={JobNumber}", 2, null, "exactly one worksheet")]
    [InlineData("A1={JobNumber};A151=late", 1, null, "rows 1 to 150")]
    [InlineData("A1={JobNumber};BA1=wide", 1, null, "columns A to AZ")]
    [InlineData("A1={JobNumber} {Bogus}", 1, null, "{Bogus} is not a placeholder")]
    [InlineData("A1={CustomerName}", 1, null, "must show {JobNumber}")]
    [InlineData("A1={CustomerName};D40={JobNumber}", 1, "Sheet1!$A$1:$C$30", "must show {JobNumber}")]
    [InlineData("A1={JobNumber}", 1, "Sheet1!$A$1:$BA$30", "print area")]
    public void Job_card_templates_are_checked_before_upload(string cells, int sheets, string? printArea, string? refusal)
    {
        var result = JobCardTemplateFormat.Validate(Xlsx(cells, sheets, printArea));
        if (refusal is null) Assert.Null(result);
        else Assert.Contains(refusal, result);
    }

    [Fact]
    public void Non_workbooks_are_refused()
    {
        // An empty byte array is refused, though this check asks only that some message comes
        // back.
        Assert.NotNull(JobCardTemplateFormat.Validate([]));
        Assert.Equal("The file is not an Excel workbook (.xlsx).", JobCardTemplateFormat.Validate(Encoding.UTF8.GetBytes("plain text")));
    }

    [Fact]
    public void Grid_layouts_may_only_name_their_own_columns_once()
    {
        var good = new DirectoryGridLayoutDto
        {
            ColumnOrder = [DirectoryColumn.Email, DirectoryColumn.Name],
            VisibleColumns = [DirectoryColumn.Name],
            ColumnWidths = new() { [DirectoryColumn.Name] = 120 },
            SortBy = DirectoryColumn.Joined
        };
        // For Members, Email and Name may be ordered, Name shown and sized, and Joined used for
        // sorting. An empty default layout passes for Activity.
        Assert.True(good.IsValid(DirectoryGridKind.Members));
        Assert.True(new DirectoryGridLayoutDto().IsValid(DirectoryGridKind.Activity));

        // The same layout fails for a kind whose columns differ and for an undefined enum value.
        Assert.False(good.IsValid(DirectoryGridKind.PermissionGroups));
        Assert.False(good.IsValid((DirectoryGridKind)99));
        // Each with-copy breaks one rule: a repeated column, a column foreign to Members shown or
        // sorted, a zero width, or a width for a foreign column.
        Assert.False((good with { ColumnOrder = [DirectoryColumn.Name, DirectoryColumn.Name] }).IsValid(DirectoryGridKind.Members));
        Assert.False((good with { VisibleColumns = [DirectoryColumn.Permission] }).IsValid(DirectoryGridKind.Members));
        Assert.False((good with { SortBy = DirectoryColumn.Quantity }).IsValid(DirectoryGridKind.Members));
        Assert.False((good with { ColumnWidths = new() { [DirectoryColumn.Name] = 0 } }).IsValid(DirectoryGridKind.Members));
        Assert.False((good with { ColumnWidths = new() { [DirectoryColumn.Rule] = 80 } }).IsValid(DirectoryGridKind.Members));
    }

    /// <summary>Builds the minimal xlsx parts the validator reads: workbook, sheets, inline-string cells.</summary>
    private static byte[] Xlsx(string cells, int sheets, string? printArea)
    {
        const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            // Only sheet1.xml gets a worksheet part; the sheets count changes only how many sheet
            // entries workbook.xml lists.
            var sheetList = string.Concat(Enumerable.Range(1, sheets).Select(i => $"<sheet name=\"Sheet{i}\" sheetId=\"{i}\"/>"));
            // The print area is a defined name local to the first sheet. When it is null, no
            // definedNames element is written.
            var names = printArea is null ? "" : $"<definedNames><definedName name=\"_xlnm.Print_Area\" localSheetId=\"0\">{printArea}</definedName></definedNames>";
            Write(zip, "xl/workbook.xml", $"<workbook xmlns=\"{ns}\"><sheets>{sheetList}</sheets>{names}</workbook>");
            // Cells are grouped into rows by the digits after the column letters, so A1 and BA1
            // share row 1 and B2 forms row 2. Each text is XML-escaped so characters such as < or
            // & cannot break the markup.
            var rows = cells.Split(';').Select(cell => cell.Split('=', 2)).GroupBy(cell => string.Concat(cell[0].SkipWhile(char.IsAsciiLetter)))
                .Select(row => $"<row r=\"{row.Key}\">" + string.Concat(row.Select(cell =>
                    $"<c r=\"{cell[0]}\" t=\"inlineStr\"><is><t>{SecurityElement.Escape(cell[1])}</t></is></c>")) + "</row>");
            Write(zip, "xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{ns}\"><sheetData>{string.Concat(rows)}</sheetData></worksheet>");
        }
        // The archive was disposed at the end of the using block above, which writes its central
        // directory. Reading the stream before that would give an incomplete zip.
        return stream.ToArray();
    }

    private static void Write(ZipArchive zip, string name, string xml)
    {
        // Disposing the writer flushes the text into the entry stream and closes it.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(xml);
    }
}
