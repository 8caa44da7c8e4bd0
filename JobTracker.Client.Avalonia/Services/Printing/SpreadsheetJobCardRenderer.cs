/*
 * Builds one preview document for up to 25 job cards from a single template workbook. For each
 * card, a fresh copy of the template is loaded, its placeholders are filled through
 * SpreadsheetDocumentLayout.FillCell, and it is paginated and saved as 300 DPI page images. Any
 * text that overflowed is added as continuation pages after that job's images. Page numbers
 * restart for every job and run over that job's images and continuation pages together.
 */
using GemBox.Spreadsheet;
using JobTracker.Client.Avalonia.Enums.Printing;
using JobTracker.Client.Avalonia.Models.Printing;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Printing;
using JobTracker.Client.Core.Services.Jobs;
using Avalonia.Platform;

namespace JobTracker.Client.Avalonia.Services.Printing;

// Renders one workbook per job into a shared labelled preview. Pagination is
// computed per job, but every generated page remains available.
public static class SpreadsheetJobCardRenderer
{
    /// <summary>
    /// Registers the library licence before this class loads any workbook.
    /// </summary>
    static SpreadsheetJobCardRenderer() => SpreadsheetInfo.SetLicense("FREE-LIMITED-KEY");

    /// <summary>
    /// Copies the bundled starter workbook from the application's Avalonia assets into a byte
    /// array.
    /// </summary>
    public static byte[] Starter()
    {
        using var stream = AssetLoader.Open(new Uri("avares://JobTracker.Client.Avalonia/Assets/Printing/Job-card-template.xlsx"));
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    public static PrintDocument Create(byte[] template, IReadOnlyList<JobCardDto> cards,
        byte[]? logo, JobCardPaper paper, CancellationToken ct = default)
    {
        // An empty selection or more than 25 cards is rejected before any workbook is loaded.
        if (cards.Count is < 1 or > 25) throw new InvalidOperationException("Select up to 25 saved jobs.");
        var templateError = JobCardTemplateFormat.Validate(template);
        if (templateError is not null) throw new InvalidOperationException(templateError);

        PrintDocument? document = null;
        try
        {
            foreach (var source in cards)
            {
                ct.ThrowIfCancellationRequested();
                // The template is reloaded from read-only bytes for each card, so values filled
                // for one job never carry into the next.
                using var templateStream = new MemoryStream(template, writable: false);
                // A null or empty logo gives a null stream, so logo cells are cleared without
                // placing a picture.
                using var logoStream = logo is { Length: > 0 } ? new MemoryStream(logo, writable: false) : null;
                var workbook = ExcelFile.Load(templateStream, LoadOptions.XlsxDefault);
                var sheet = workbook.Worksheets[0];
                var values = JobCardValues.From(source);
                var overflow = new Dictionary<string, string>();
                foreach (var cell in sheet.GetUsedCellRange(false) ?? throw new InvalidOperationException("The worksheet is empty."))
                {
                    // Cells must match this placeholder pattern and also the one FillCell checks
                    // before they are filled. With no prefix, overflowed cells read "See continued
                    // details."
                    if (cell.Value is string value && JobCardTemplateFormat.Placeholder().IsMatch(value))
                        SpreadsheetDocumentLayout.FillCell(sheet, cell, values, logoStream, overflow);
                }
                var options = sheet.PrintOptions;
                options.PaperType = paper == JobCardPaper.Letter ? PaperType.Letter : PaperType.A4;
                options.FitToPage = true;
                options.FitWorksheetWidthToPages = 1;
                options.FitWorksheetHeightToPages = 0;
                options.PrintHeadings = options.PrintGridlines = false;
                options.BottomMargin = Math.Max(.5, options.BottomMargin);
                sheet.HeadersFooters.DefaultPage.Footer = new HeaderFooter();
                var jobPages = workbook.GetPaginator().Pages;
                if (jobPages.Count is < 1 or > 10)
                    throw new InvalidOperationException("Keep the printed template within ten pages per job.");
                // The first job's first page fixes the page size for the whole document.
                document ??= new PrintDocument((float)jobPages[0].Width, (float)jobPages[0].Height);
                var firstPage = document.Pages.Count;
                foreach (var page in jobPages)
                {
                    ct.ThrowIfCancellationRequested();
                    using var bytes = new MemoryStream();
                    page.Save(bytes, new GemBox.Spreadsheet.ImageSaveOptions(ImageSaveFormat.Png) { RenderingMode = RenderingMode.Svg, DpiX = 300, DpiY = 300 });
                    document.SpreadsheetPages.Add(document.Pages.Count, bytes.ToArray());
                    // Each page starts as 1 of 1 and is renumbered below, once the continuation
                    // pages are known.
                    document.Pages.Add(new PrintPage(Array.Empty<Action<global::Avalonia.Media.DrawingContext>>(), source.Job.JobReference, 1, 1, document.Width, document.Height));
                }
                if (overflow.Count > 0) DocumentContinuationRenderer.Append(document, "Job", source.Job.JobReference, overflow);
                // If the document already holds 3 pages and this job adds 2 images and 1
                // continuation page, indexes 3 to 5 become pages 1, 2 and 3 of 3.
                for (var number = firstPage; number < document.Pages.Count; number++)
                {
                    document.Pages[number].Number = number - firstPage + 1;
                    document.Pages[number].Total = document.Pages.Count - firstPage;
                }
            }
            // At least one card always runs, so the document has been created by this point.
            return document!;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged after the partial document is released.
            document?.Dispose();
            throw;
        }
        catch (InvalidOperationException)
        {
            // Validation and page-limit messages pass through unchanged, so the caller sees the
            // specific reason.
            document?.Dispose();
            throw;
        }
        catch (Exception ex)
        {
            document?.Dispose();
            // Any other failure is wrapped in a general template message, with the original kept
            // as the inner exception.
            throw new InvalidOperationException("This Excel template could not be rendered. Check its layout or start from the supplied workbook.", ex);
        }
    }
}
