/*
 * Opens the uploaded bytes as a zip archive and checks, in order, the workbook part, the sheet
 * count, the print areas, every worksheet cell reference and the placeholders, returning the first
 * failing reason or null. Any parse failure of the kinds listed in the catch becomes the same "not
 * an Excel workbook" message. The cell-position helpers turn A1-style references into row and
 * column numbers.
 */
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace JobTracker.Shared.Printing;

public static partial class SpreadsheetTemplateFormat
{
    /// <summary>
    /// Checks an uploaded template: an xlsx of at most <see cref="MaximumBytes"/> with one worksheet, its
    /// cells and print area inside A1:AZ150, only known placeholders, and the number and required fields
    /// shown. Returns the reason it is refused, or null when it is accepted.
    /// </summary>
    public static string? Validate(byte[] bytes, IReadOnlyList<string> fields, string numberField, params string[] required)
    {
        if (bytes is null || bytes.Length == 0)
            return "Choose an Excel workbook (.xlsx) to upload.";
        if (bytes.Length > MaximumBytes)
            return "The template is larger than 4 MB.";
        try
        {
            using var stream = new MemoryStream(bytes, false);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            var workbook = archive.GetEntry("xl/workbook.xml");
            if (workbook is null)
                return "The file is not an Excel workbook (.xlsx).";
            var document = ReadXml(workbook);
            if (document.Descendants().Count(element => element.Name.LocalName == "sheet") != 1)
                return "The template must have exactly one worksheet.";
            // A print area can list several comma-separated ranges, each with a sheet prefix
            // ending in '!' and '$' markers; these are stripped, so "'Sheet1'!$A$1:$H$40" becomes
            // "A1:H40", and a range without '!' is kept whole.
            var areas = document.Descendants().Where(element => element.Name.LocalName == "definedName" && (string?)element.Attribute("name") == "_xlnm.Print_Area")
                .SelectMany(element => element.Value.Split(','))
                .Select(area => area[(area.LastIndexOf('!') + 1)..].Replace("$", string.Empty, StringComparison.Ordinal));
            if (areas.Any(area => !IsBoundedRange(area)))
                return "The print area must lie within A1:AZ150.";
            foreach (var entry in archive.Entries.Where(entry => entry.FullName.StartsWith("xl/worksheets/", StringComparison.Ordinal) && entry.FullName.EndsWith(".xml", StringComparison.Ordinal)))
                if (ReadXml(entry).Descendants().Any(element => element.Name.LocalName == "c" && !CellReference().IsMatch((string?)element.Attribute("r") ?? "")))
                    return "Keep the template within columns A to AZ and rows 1 to 150.";
            // Placeholder names from visible cells are gathered into an ordinal set, so each name
            // is checked once and case matters.
            var used = VisibleCells(archive).SelectMany(cell => Placeholder().Matches(cell.Value)).Select(match => match.Groups[1].Value).ToHashSet(StringComparer.Ordinal);
            var unknown = used.FirstOrDefault(name => !fields.Contains(name));
            if (unknown is not null)
                return $"{{{unknown}}} is not a placeholder this template can use.";
            // The number field is checked before the required fields, so it is the one reported
            // when several are missing.
            var missing = required.Prepend(numberField).FirstOrDefault(name => !used.Contains(name));
            return missing is null ? null : $"The template must show {{{missing}}} in its print area.";
        }
        catch (Exception exception) when (exception is InvalidDataException or XmlException or ArgumentException or IOException or FormatException)
        {
            // Only the listed exception kinds are turned into a message; any other exception
            // propagates to the caller.
            return "The file is not an Excel workbook (.xlsx).";
        }
    }

    private static int RowNumber(string reference) => CellPosition(reference).Row;

    /// <summary>"B12" gives row 12 and column 2; columns count from 1.</summary>
    private static (int Row, int Column) CellPosition(string? reference)
    {
        var text = reference ?? string.Empty;
        var letters = text.TakeWhile(char.IsAsciiLetter).Count();
        // Letters read as base 26 with A as 1: "AB12" gives 1, then 1 × 26 + 2 = 28, and row 12.
        var column = text[..letters].ToUpperInvariant().Aggregate(0, (total, letter) => total * 26 + letter - 'A' + 1);
        // A null, empty or letters-only reference leaves no digits, so int.Parse throws
        // FormatException.
        return (int.Parse(text[letters..], System.Globalization.CultureInfo.InvariantCulture), column);
    }
}
