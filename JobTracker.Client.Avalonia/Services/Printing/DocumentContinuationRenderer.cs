/*
 * Lays out a heading and a list of label and value pairs as wrapped text, and appends the result
 * to a print document as extra pages. Append collects deferred draw actions for the current page
 * while a vertical cursor `y` tracks the next free position. The nested AddText wraps each string
 * to the page width and calls FlushPage whenever the next line would cross the bottom margin.
 * FlushPage turns the collected actions into a PrintPage and resets the cursor to the top.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using JobTracker.Client.Avalonia.Models.Printing;

namespace JobTracker.Client.Avalonia.Services.Printing;

internal static class DocumentContinuationRenderer
{
    public static void Append(PrintDocument document, string kind, string number, IReadOnlyDictionary<string, string> fields)
    {
        var drawings = new List<Action<DrawingContext>>();
        var y = 36d;

        AddText($"{kind} {number} - continued details", 14d, FontWeight.SemiBold);
        foreach (var field in fields)
        {
            // Moves the whole field to a new page when fewer than 55 points remain above the
            // 45-point bottom margin.
            if (y + 55d > document.Height - 45f) FlushPage();
            AddText(field.Key, 11d, FontWeight.SemiBold);
            AddText(field.Value, 10.5, FontWeight.Normal);
        }
        // Emits the last, partly filled page; the heading always yields at least one line, so at
        // least one page is appended.
        if (drawings.Count > 0) FlushPage();

        void FlushPage()
        {
            // Each page is created as page 1 of 1 and tagged with the document kind.
            document.Pages.Add(new PrintPage(drawings.ToArray(), number, 1, 1, document.Width, document.Height) { DocumentKind = kind });
            drawings.Clear();
            y = 36d;
        }

        void AddText(string text, double size, FontWeight weight)
        {
            var layout = new TextLayout(text, new Typeface(FontFamily.Default, FontStyle.Normal, weight, FontStretch.Normal),
                size, Brushes.Black, TextAlignment.Left, TextWrapping.Wrap, maxWidth: document.Width - 72f);
            foreach (var line in layout.TextLines)
            {
                if (y + line.Height > document.Height - 45f) FlushPage();
                var position = new Point(36d, y);
                // `position` is a fresh local for each line, so each deferred draw keeps its own
                // point.
                drawings.Add(context => line.Draw(context, position));
                y += line.Height;
            }
            // Leaves a 10-point gap after every text block.
            y += 10d;
        }
    }
}
