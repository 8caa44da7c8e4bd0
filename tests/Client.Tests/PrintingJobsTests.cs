/*
 * Drives the job card, quote and invoice preview windows headlessly: each test creates an
 * organization and its records through the client services, opens a preview window and waits for
 * the document it builds. The window's private _document and _source fields are read by
 * reflection, since the preview exposes no public hook for them. Documents are written to PDF in
 * memory and read back with PdfPig to check their text and page sizes. Custom spreadsheet
 * templates are made by rewriting XML parts inside a copy of the starter workbook with Edit.
 * UntilAsync pumps the UI dispatcher between its waits so the window's queued work makes progress.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using JobTracker.Client.Avalonia.Enums.Printing;
using JobTracker.Client.Avalonia.Models.Printing;
using JobTracker.Client.Avalonia.Services.Printing;
using JobTracker.Client.Avalonia.Windows.Jobs;
using JobTracker.Client.Avalonia.Windows.Printing;
using JobTracker.Client.Avalonia.Windows.Quotes;
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Quotes.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Organizations;
using JobTracker.Shared.Commands.Requests.Invoices;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.Commands.Requests.Quotes;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Printing;
using JobTracker.Tests.Client.Harness;
using UglyToad.PdfPig;

namespace JobTracker.Tests.Client;

/// <summary>Job cards and the quote, invoice, credit note and receipt documents: preview, PDF, email draft, custom templates.</summary>
public class PrintingJobsTests
{
    /// <summary>
    /// Flags for reading the preview window's private instance fields.
    /// </summary>
    private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    [AvaloniaFact]
    public async Task Job_cards_for_several_jobs_preview_and_save_as_PDF_on_A4_and_Letter()
    {
        var org = await OrganizationAsync();
        var jobs = new[] { ("Replace hot water cylinder", "Ada Byron"), ("Fix leaking mixer tap", "Charles Babbage"), ("Clear blocked drain", "Mary Somerville") };
        var ids = new List<Guid>();
        // Each job is saved for a different customer name, which the matching PDF page must show.
        foreach (var (title, customer) in jobs) ids.Add(await JobAsync(org, title, customer));

        using var window = JobCardWindow.Create(org, ids);
        var document = await ShowAsync(window);
        // One preview image per job card, three in all.
        Assert.Equal(3, window.GetLogicalDescendants().OfType<Image>().Count());
        Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text == "3 job cards");
        using (var pdf = PdfDocument.Open(await PdfAsync(document)))
        {
            Assert.Equal(3, pdf.NumberOfPages);
            foreach (var (page, (title, customer)) in pdf.GetPages().Zip(jobs))
            {
                Assert.Contains(title, page.Text);
                Assert.Contains(customer, page.Text);
                // PDF sizes are in points at 72 per inch: A4 is 595.3 by 841.9, rounded to 595 by
                // 842.
                Assert.Equal((595, 842), ((int)Math.Round(page.Width), (int)Math.Round(page.Height)));
            }
        }

        // The paper choice is kept and the pages are laid out again on Letter.
        window.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedItem = JobCardPaper.Letter;
        // Passing the old document makes the wait last until a new document, laid out on Letter,
        // replaces it.
        document = await LoadedAsync(window, previous: document);
        using (var pdf = PdfDocument.Open(await PdfAsync(document)))
            Assert.Equal((612, 792), ((int)Math.Round(pdf.GetPage(1).Width), (int)Math.Round(pdf.GetPage(1).Height)));
        window.Close();

        // More than 25 jobs: nothing is fetched and the preview says why.
        using var tooMany = JobCardWindow.Create(org, Enumerable.Range(0, 26).Select(_ => Guid.NewGuid()));
        tooMany.Show();
        await UntilAsync(() => ErrorText(tooMany) is { Length: > 0 });
        Assert.Equal("Select up to 25 saved jobs with permission to print job cards.", ErrorText(tooMany));
        tooMany.Close();
    }

    [AvaloniaFact]
    public async Task Quote_invoice_credit_note_and_receipt_preview_print_as_PDF_and_build_their_email_drafts()
    {
        var org = await OrganizationAsync();
        var details = new QuoteDetailsDto
        {
            Title = "Hot water cylinder replacement", CurrencyCode = "NZD", TaxLabel = "GST", TaxRegistered = true, TaxRate = 15,
            Recipient = new CustomerSnapshotDto { Name = "Ada", Email = "ada@example.com" },
            Lines = [Line("180 L cylinder", 1, 1450), Line("Labour", 3, 95)]
        };
        // IssueOnSave issues the quote at once, so it has a reference to print.
        var quote = (await Session.Get<IQuotesClientService>().SaveAsync(new SaveQuoteAction
        {
            OrganizationId = org, QuoteId = Guid.NewGuid(), OperationId = Guid.NewGuid(), Details = details, IssueOnSave = true
        })).Data!;

        using var quoteWindow = QuoteDocumentWindow.Create(org, quote.QuoteId, null);
        var text = await PdfTextAsync(await ShowAsync(quoteWindow));
        Assert.Contains($"Quote {quote.QuoteReference}", text);
        // EmailDraft is a delegate on the preview source, and calling it builds the draft.
        var draft = Source(quoteWindow).EmailDraft!()!;
        Assert.Equal(("ada@example.com", $"Your quote {quote.QuoteReference}"), (draft.Address, draft.Subject));
        // The signature ends with the organization's name, on its own line after a CRLF.
        Assert.Contains("Kind regards,\r\nPrinting Co", draft.Body);
        // No email app answers here (the headless launcher, like a desktop without xdg-open): the preview says so.
        await Click(quoteWindow, "Email…");
        Assert.Equal("Your email app could not be opened. Save the PDF and attach it to a new email.", ErrorText(quoteWindow));
        quoteWindow.Close();

        var invoices = Session.Get<IInvoicesClientService>();
        var invoice = (await invoices.SaveAsync(new SaveInvoiceAction
        {
            OrganizationId = org, InvoiceId = Guid.NewGuid(), OperationId = Guid.NewGuid(), SourceFingerprint = "", Details = details with { Title = "Cylinder replacement" }
        })).Data!;
        // Each change passes the revision of the previous result as ExpectedRevision, so they must
        // run in this order.
        invoice = (await invoices.ChangeAsync(new ChangeInvoiceAction { OrganizationId = org, InvoiceId = invoice.InvoiceId, OperationId = Guid.NewGuid(), ExpectedRevision = invoice.Revision, Action = InvoiceAction.Issue })).Data!;
        // A part payment is recorded so there is a payment for the receipt to show.
        invoice = (await invoices.ChangeAsync(new ChangeInvoiceAction
        {
            OrganizationId = org, InvoiceId = invoice.InvoiceId, OperationId = Guid.NewGuid(), ExpectedRevision = invoice.Revision,
            Action = InvoiceAction.RecordPayment, Amount = 500m, PaymentDate = new DateOnly(2025, 2, 3), Note = "EFT 8812"
        })).Data!;

        // Opens one invoice document kind and checks one preview image per page, the invoice
        // reference in the PDF, the window title, and whether an email draft to the customer is
        // offered.
        async Task PreviewAsync(InvoiceDocumentKind kind, string title, bool email)
        {
            using var window = InvoiceWindow(org, invoice.InvoiceId, kind);
            var document = await ShowAsync(window);
            Assert.Equal(document.Pages.Count, window.GetLogicalDescendants().OfType<Image>().Count());
            Assert.Contains(invoice.InvoiceReference, await PdfTextAsync(document));
            Assert.Equal(title, window.Title);
            Assert.Equal(email, Source(window).EmailDraft?.Invoke() is { Address: "ada@example.com" });
            window.Close();
        }
        await PreviewAsync(InvoiceDocumentKind.Invoice, "Invoice preview", true);
        await PreviewAsync(InvoiceDocumentKind.Receipt, "Receipt preview", false);
        // A credit note is printed for a voided invoice.
        invoice = (await invoices.ChangeAsync(new ChangeInvoiceAction
        {
            OrganizationId = org, InvoiceId = invoice.InvoiceId, OperationId = Guid.NewGuid(), ExpectedRevision = invoice.Revision, Action = InvoiceAction.Void, Note = "Customer cancelled"
        })).Data!;
        await PreviewAsync(InvoiceDocumentKind.CreditNote, "Credit note preview", false);
    }

    [AvaloniaFact]
    public async Task A_custom_job_card_template_is_used_for_printing_until_the_default_is_restored()
    {
        var org = await OrganizationAsync();
        var job = await JobAsync(org, "Replace hot water cylinder", "Ada Byron");
        // The starter workbook is the base for every valid and invalid template here.
        var starter = SpreadsheetJobCardRenderer.Starter();
        var custom = Edit(starter, "xl/sharedStrings.xml", xml => xml.Replace(">Job card<", ">Workshop sheet<"));
        // The company name moves from A1 into B2 (14 pt bold, a default-height row; A2:C2 unmerged so B2 is not covered).
        custom = Edit(custom, "xl/worksheets/sheet1.xml", xml => xml.Replace("<c r=\"A1\" t=\"s\" s=\"2\"><v>0</v></c>", "").Replace("<mergeCell ref=\"A2:C2\"/>", "")
            .Replace("<v>2</v></c></row>", "<v>2</v></c><c r=\"B2\" t=\"s\" s=\"2\"><v>0</v></c></row>"));
        var settings = Session.Get<DocumentTemplateSettingsViewModel>();
        // Before any upload the organization uses the built-in default.
        await settings.LoadAsync();
        Assert.Equal("Default template", settings.CurrentName);

        // The template rules refuse the file before anything is sent.
        foreach (var (bytes, message) in new[]
                 {
                     (Edit(starter, "xl/workbook.xml", xml => xml.Replace("</sheets>", "<sheet name=\"Second\" sheetId=\"2\" r:id=\"rId9\"/></sheets>")), "The template must have exactly one worksheet."),
                     (Edit(starter, "xl/worksheets/sheet1.xml", xml => xml.Replace("</sheetData>", "<row r=\"151\"><c r=\"A151\" t=\"inlineStr\"><is><t>x</t></is></c></row></sheetData>")), "Keep the template within columns A to AZ and rows 1 to 150."),
                     (new byte[SpreadsheetTemplateFormat.MaximumBytes + 1], "The template is larger than 4 MB.")
                 })
            Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => settings.Stage("template.xlsx", bytes)).Message);
        // A refused file leaves nothing staged.
        Assert.False(settings.HasPending);

        settings.Stage("Workshop-sheet.xlsx", custom);
        // ApplyAsync saves what Stage accepted.
        await settings.ApplyAsync();
        Assert.Equal(("Template saved for this organisation.", "Workshop-sheet.xlsx"), (settings.Message, settings.CurrentName));

        using (var window = JobCardWindow.Create(org, [job]))
        {
            var document = await ShowAsync(window);
            // The window prints with exactly the uploaded template bytes.
            Assert.Equal(custom, ((JobCardViewModel)window.DataContext!).Template);
            // A custom template yields one spreadsheet page per printed page.
            Assert.True(document.SpreadsheetPages.Count > 0 && document.SpreadsheetPages.Count == document.Pages.Count);
            Assert.Contains($"Job {((JobCardViewModel)window.DataContext!).Cards[0].Job.JobReference}", await PdfTextAsync(document));
            // Placeholders are filled: the page matches the same template with the customer's name typed in.
            var typed = Edit(custom, "xl/sharedStrings.xml", xml => xml.Replace(">{CustomerName}<", ">Ada Byron<").Replace(">{CompanyName}<", ">Printing Co<"));
            using var expected = SpreadsheetJobCardRenderer.Create(typed, ((JobCardViewModel)window.DataContext!).Cards, null, JobCardPaper.A4);
            // The first page's preview images are compared byte for byte.
            Assert.Equal(await expected.PreviewPngAsync(0, 1), await document.PreviewPngAsync(0, 1));
            window.Close();
        }

        // useDefault removes the custom template rather than staging a new one.
        await settings.ApplyAsync(useDefault: true);
        Assert.Equal(("Default template restored.", "Default template"), (settings.Message, settings.CurrentName));
        using (var window = JobCardWindow.Create(org, [job]))
        {
            var document = await ShowAsync(window);
            // With the default restored no spreadsheet pages are made and the built-in layout
            // prints the job title.
            Assert.Empty(document.SpreadsheetPages);
            Assert.Contains("Replace hot water cylinder", await PdfTextAsync(document));
            window.Close();
        }
    }

    private static async Task<Guid> OrganizationAsync()
        => (await Session.SignUpWithOrganizationAsync("Grace Hopper", "Printing Co")).Selected!.OrganizationId;

    private static async Task<Guid> JobAsync(Guid org, string title, string customer)
    {
        // Each job has a contact, a due date and time and one item, which the job card prints.
        var result = await Session.Get<IJobsClientService>().SaveAsync(new SaveJobAction
        {
            OrganizationId = org, JobId = Guid.NewGuid(), Assignment = new(),
            Details = new JobDetailsDto
            {
                Title = title, Description = "Work requested for " + title.ToLowerInvariant() + ".", Contact = new JobContactDto { Name = customer, Phone = "021 555 0101" },
                DueDate = new DateOnly(2026, 3, 2), DueTime = new TimeOnly(9, 0), Items = [new JobItemDto { ItemId = Guid.NewGuid(), Name = "180 L cylinder" }]
            }
        });
        Assert.True(result.Success, result.ErrorMessage);
        return result.Data!.JobId;
    }

    private static QuoteLineDto Line(string description, decimal quantity, decimal price)
        => new() { LineId = Guid.NewGuid(), Description = description, Unit = "each", Quantity = quantity, UnitPrice = price };

    private static DocumentPreviewWindow InvoiceWindow(Guid org, Guid id, InvoiceDocumentKind kind)
        => (DocumentPreviewWindow)typeof(JobCardWindow).Assembly.GetType("JobTracker.Client.Avalonia.Windows.Invoices.InvoiceDocumentWindow")!
            .GetMethod("Create")!.Invoke(null, [org, id, kind, false])!;

    private static DocumentPreviewSource Source(DocumentPreviewWindow window)
        => (DocumentPreviewSource)typeof(DocumentPreviewWindow).GetField("_source", Private)!.GetValue(window)!;

    private static PrintDocument? Document(DocumentPreviewWindow window)
        => (PrintDocument?)typeof(DocumentPreviewWindow).GetField("_document", Private)!.GetValue(window);

    /// <summary>
    /// The first visible TextBlock styled with the error class holds the window's error text; null
    /// when none shows.
    /// </summary>
    private static string? ErrorText(Window window)
        => window.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault(text => text.Classes.Contains("error") && text.IsVisible)?.Text;

    /// <summary>Opens the preview and waits until its pages are shown.</summary>
    private static Task<PrintDocument> ShowAsync(DocumentPreviewWindow window)
    {
        window.Show();
        return LoadedAsync(window, null);
    }

    private static async Task<PrintDocument> LoadedAsync(DocumentPreviewWindow window, PrintDocument? previous)
    {
        // Done when a document other than previous is present, or as soon as an error appears, so
        // a failure does not wait out the full timeout.
        await UntilAsync(() => Document(window) is { } document && document != previous || ErrorText(window) is not null);
        // An error ends the wait early, and is then reported as a failure here.
        Assert.Null(ErrorText(window));
        return Document(window)!;
    }

    private static async Task UntilAsync(Func<bool> done)
    {
        // Up to 400 passes of 25 ms, about ten seconds, running the dispatcher's queued jobs on
        // each pass.
        for (var wait = 0; wait < 400 && !done(); wait++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Assert.True(done());
    }

    private static async Task Click(Window window, string label)
    {
        // The button is found by its exact content text, and there must be only one.
        var button = window.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, label));
        button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await UntilAsync(() => ErrorText(window) is not null);
    }

    private static async Task<byte[]> PdfAsync(PrintDocument document)
    {
        using var stream = new MemoryStream();
        // The document is written to memory and handed back as a byte array for PdfPig.
        await document.WritePdfAsync(stream);
        return stream.ToArray();
    }

    private static async Task<string> PdfTextAsync(PrintDocument document)
    {
        using var pdf = PdfDocument.Open(await PdfAsync(document));
        // Page texts are joined with newlines so one Contains check covers every page.
        return string.Join("\n", pdf.GetPages().Select(page => page.Text));
    }

    /// <summary>A copy of a workbook with one of its parts rewritten.</summary>
    private static byte[] Edit(byte[] workbook, string part, Func<string, string> edit)
    {
        using var stream = new MemoryStream();
        // The workbook is copied into the stream so the caller's bytes stay unchanged.
        stream.Write(workbook);
        // leaveOpen keeps the stream usable after the archive is disposed, and disposing it at the
        // end of this block writes the updated archive into the stream before ToArray reads it.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Update, true))
        {
            var entry = zip.GetEntry(part)!;
            string xml;
            using (var reader = new StreamReader(entry.Open())) xml = reader.ReadToEnd();
            // The entry is deleted and created again under the same name, so the part holds only
            // the rewritten text.
            entry.Delete();
            // UTF8Encoding(false) writes the XML without a byte order mark.
            using var writer = new StreamWriter(zip.CreateEntry(part).Open(), new UTF8Encoding(false));
            writer.Write(edit(xml));
        }
        return stream.ToArray();
    }
}
