/*
 * Validates a spreadsheet template's repeating item row by opening the XLSX bytes as a zip archive
 * and reading its worksheet, shared-string and workbook XML. ValidateRepeatingRow gathers
 * placeholder cells from VisibleCells, which skips hidden rows, hidden columns and cells outside
 * any defined print area. It then requires those cells to share one row that holds the anchor
 * placeholder, and rejects any vertical merge covering that row. All XML is parsed through
 * ReadXml. The result is null when the template is valid, and otherwise a user-facing message,
 * including when the file cannot be read.
 */
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace JobTracker.Shared.Printing;

/// <summary>Shared XLSX safety limits and print/repeating-row validation.</summary>
public static partial class SpreadsheetTemplateFormat
{
    public const string MediaType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    public const int MaximumBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Captures a placeholder name that starts with a letter, so "{ItemName}" yields "ItemName" and
    /// "{1x}" is ignored.
    /// </summary>
    [GeneratedRegex(@"\{([A-Za-z][A-Za-z0-9]*)\}")] public static partial Regex Placeholder();
    /// <summary>
    /// Accepts columns A–Z or AA–AZ and rows 1–150, for example "AZ150" but not "BA1" or "A151".
    /// </summary>
    [GeneratedRegex(@"^(?:[A-Z]|A[A-Z])(?:[1-9]|[1-9][0-9]|1[0-4][0-9]|150)$")]
    private static partial Regex CellReference();

    /// <summary>Checks that all item fields are placed on one unhidden, unmerged row inside the active print area.</summary>
    internal static string? ValidateRepeatingRow(byte[] bytes, string prefix, string anchor)
    {
        try
        {
            using var stream = new MemoryStream(bytes, false);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            // VisibleCells yields lazily, so ToArray runs the reading inside this try, and its
            // read errors reach the catch below.
            var cells = VisibleCells(archive).Where(cell => Placeholder().Matches(cell.Value).Any(match => match.Groups[1].Value.StartsWith(prefix, StringComparison.Ordinal))).ToArray();
            var rows = cells.Select(cell => RowNumber(cell.Reference)).Distinct().ToArray();
            // When no cell matches, rows is empty and this returns the message, so rows[0] below
            // always has a value.
            if (rows.Length != 1 || !cells.Any(cell => cell.Value.Contains("{" + anchor + "}", StringComparison.Ordinal)))
                return $"Put all {prefix} placeholders on one visible repeating row, including {{{anchor}}}.";
            foreach (var entry in archive.Entries.Where(entry => entry.FullName.StartsWith("xl/worksheets/", StringComparison.Ordinal) && entry.FullName.EndsWith(".xml", StringComparison.Ordinal)))
                foreach (var merge in ReadXml(entry).Descendants().Where(element => element.Name.LocalName == "mergeCell"))
                {
                    var bounds = ((string?)merge.Attribute("ref") ?? "").Split(':');
                    // A merge like A4:B6 spans rows 4–6 and is rejected when the item row is 5,
                    // while A5:C5 stays on one row and is allowed.
                    if (bounds.Length == 2 && RowNumber(bounds[0]) != RowNumber(bounds[1]) && RowNumber(bounds[0]) <= rows[0] && RowNumber(bounds[1]) >= rows[0])
                        return "The repeating item row cannot be merged vertically.";
                }
            return null;
        }
        catch (Exception exception) when (exception is InvalidDataException or XmlException or ArgumentException or IOException or FormatException)
        {
            return "The repeating item row could not be read.";
        }
    }
    private static IEnumerable<(string Reference, string Value)> VisibleCells(ZipArchive archive)
    {
        var sharedEntry = archive.GetEntry("xl/sharedStrings.xml");
        // Concatenates every t element of each si entry, so text split into formatted runs is read
        // as one string.
        var strings = sharedEntry is null ? Array.Empty<string>() : ReadXml(sharedEntry).Descendants().Where(element => element.Name.LocalName == "si").Select(item => string.Concat(item.Descendants().Where(element => element.Name.LocalName == "t").Select(element => element.Value))).ToArray();
        var printAreas = ReadXml(archive.GetEntry("xl/workbook.xml")!).Descendants().Where(element => element.Name.LocalName == "definedName" && (string?)element.Attribute("name") == "_xlnm.Print_Area").SelectMany(element => element.Value.Split(',')).Select(area =>
        {
            // Drops the sheet name and "$" signs, turning "Sheet1!$A$1:$F$40" into "A1" and "F40";
            // bounds[^1] makes a single-cell area both first and last.
            var bounds = area[(area.LastIndexOf('!') + 1)..].Replace("$", string.Empty, StringComparison.Ordinal).Split(':');
            return (First: CellPosition(bounds[0]), Last: CellPosition(bounds[^1]));
        }).ToArray();
        foreach (var entry in archive.Entries.Where(entry => entry.FullName.StartsWith("xl/worksheets/", StringComparison.Ordinal) && entry.FullName.EndsWith(".xml", StringComparison.Ordinal)))
        {
            var document = ReadXml(entry);
            // A col element missing min or max gives a null bound, and a comparison with null is
            // false, so that range hides nothing.
            var hidden = document.Descendants().Where(element => element.Name.LocalName == "col" && IsHidden(element)).Select(column => ((int?)column.Attribute("min"), (int?)column.Attribute("max"))).ToArray();
            foreach (var row in document.Descendants().Where(element => element.Name.LocalName == "row" && !IsHidden(element)))
                foreach (var cell in row.Elements().Where(element => element.Name.LocalName == "c"))
                {
                    var reference = (string?)cell.Attribute("r");
                    var (rowNumber, column) = CellPosition(reference);
                    if (hidden.Any(range => column >= range.Item1 && column <= range.Item2))
                        continue;
                    // With no print area defined, every visible cell is considered.
                    if (printAreas.Length > 0 && !printAreas.Any(range => rowNumber >= range.First.Item1 && rowNumber <= range.Last.Item1 && column >= range.First.Item2 && column <= range.Last.Item2))
                        continue;
                    var stored = cell.Elements().FirstOrDefault(element => element.Name.LocalName == "v")?.Value ?? "";
                    var text = (string?)cell.Attribute("t") switch
                    {
                        "s" when int.TryParse(stored, out var index) && index >= 0 && index < strings.Length => strings[index],
                        "s" => throw new InvalidDataException(),
                        "inlineStr" => string.Concat(cell.Descendants().Where(element => element.Name.LocalName == "t").Select(element => element.Value)),
                        "str" => stored,
                        _ => ""
                    };
                    yield return (reference!, text);
                }
        }
    }
    private static bool IsHidden(XElement element)
    {
        // Only "1" and "true" count as hidden; any other value, or no attribute, counts as
        // visible.
        var hidden = (string?)element.Attribute("hidden");
        return hidden == "1" || hidden == "true";
    }
    private static bool IsBoundedRange(string value)
    {
        // True for one or two parts that each match the cell pattern, so "A1" and "A1:C5" pass but
        // "A1:B2:C3" does not.
        var parts = value.Split(':');
        return parts.Length is 1 or 2 && parts.All(cell => CellReference().IsMatch(cell));
    }
    private static XDocument ReadXml(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        // DTDs are refused, no external resolver is used, and each part is capped at MaximumBytes
        // characters.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumBytes });
        return XDocument.Load(reader);
    }
}
