/*
 * Shows a settings panel for one kind of spreadsheet document template (invoice, receipt, quote or
 * job card), lets the user pick, stage, apply, reset and save .xlsx templates, and renders a paged
 * PNG preview of sample data through the template. Configure must run first: it sets the view
 * model as DataContext, stores the server events source and the optional business details and
 * image service, and builds the guide text from the kind's placeholders. On load the view
 * subscribes to server events and refreshes, and matching workspace changes or reconnections
 * refresh it again. The _working flag lets only one load, file pick, apply or reset run at a time:
 * a refresh asked for while busy sets _pending instead, and the running loop or the finishing
 * handler then runs it. The view owns the current PrintDocument and Bitmap, and ClearPreview
 * releases them on unload, dispose, discard, failed refresh and loss of view access.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JobTracker.Client.Avalonia.Enums.Printing;
using JobTracker.Client.Avalonia.Models.Printing;
using JobTracker.Client.Avalonia.Models;
using JobTracker.Client.Avalonia.Services.Printing;
using JobTracker.Client.Core.Models.Organizations;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.ViewModels.Organizations;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums;
using JobTracker.Shared.Printing;

namespace JobTracker.Client.Avalonia.Views.Organizations;

public partial class DocumentTemplateSettingsView : UserControl, IDisposable
{
    private ServerEventsService? _events;
    private OrganizationSettingsViewModel? _business;
    private IOrganizationImageClientService? _images;
    /// <summary>
    /// Awaited before each preview when business details are viewable; if CreatedUtc is still
    /// default afterwards, the preview fails with a message.
    /// </summary>
    private Func<Task>? _loadBusinessDetails;
    /// <summary>
    /// The preview being shown; ClearPreview disposes both, and ShowPageAsync replaces _image on
    /// every page change.
    /// </summary>
    private PrintDocument? _document;
    private Bitmap? _image;
    /// <summary>
    /// Zero-based index into _document.Pages; the page label shows it plus one.
    /// </summary>
    private int _page;
    /// <summary>
    /// Set by RefreshAsync, OnChoose, OnApply and OnDefault for their whole run; these and the
    /// paging handlers check it before starting.
    /// </summary>
    private bool _working;
    /// <summary>
    /// Records a refresh that arrived while _working was set, so it can be run once the current
    /// work ends.
    /// </summary>
    private bool _pending;

    private DocumentTemplateSettingsViewModel? Model => DataContext as DocumentTemplateSettingsViewModel;

    /// <summary>
    /// Combines the view's own busy flag with the view model's IsBusy; false when no model is set.
    /// </summary>
    public bool IsWorking => _working || (Model?.IsBusy ?? false);

    public bool HasPending => Model?.HasPending ?? false;

    public DocumentTemplateSettingsView()
    {
        InitializeComponent();
        // Subscriptions follow Loaded and Unloaded, so a view taken out of the tree stops
        // refreshing and a re-shown view reloads.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// OnLoaded subscribes only if _events is set and RefreshAsync needs a model, so this must run
    /// before the view loads. Without business, previews keep the built-in sample company details
    /// and no logo.
    /// </summary>
    public void Configure(
        DocumentTemplateSettingsViewModel model,
        ServerEventsService events,
        OrganizationSettingsViewModel? business = null,
        IOrganizationImageClientService? images = null,
        Func<Task>? loadBusinessDetails = null)
    {
        DataContext = model;
        _events = events;
        _business = business;
        _images = images;
        _loadBusinessDetails = loadBusinessDetails;
        // Any other kind falls back to the job card list, matching the default arms used elsewhere
        // in this view.
        var placeholders = model.Kind switch
        {
            DocumentTemplateKind.Invoice => InvoiceTemplateFormat.Placeholders,
            DocumentTemplateKind.Receipt => ReceiptTemplateFormat.Placeholders,
            DocumentTemplateKind.Quote => QuoteTemplateFormat.Placeholders,
            _ => JobCardTemplateFormat.Placeholders
        };
        // Each placeholder is wrapped in braces and joined with three spaces, so a value Total
        // appears as {Total}. In the interpolated invoice and quote sentence, {{LineDescription}}
        // is an escaped brace pair and prints as {LineDescription}.
        TemplateGuide.Text =
            "Put placeholders in worksheet cells. Text, fonts, borders, fills and embedded images are kept. Names are case-sensitive.\n\n" +
            string.Join("   ", placeholders.Select(value => "{" + value + "}")) +
            "\n\nPut {CompanyLogo} by itself in a cell or merged area. Set the cell's horizontal alignment in Excel to position the logo on the left, in the centre or on the right. Use one sheet within A1:AZ150, without formulas, macros or external links. Long text continues on extra pages.\n\n" +
            (model.Kind == DocumentTemplateKind.Receipt ?
            "Include {InvoiceNumber}, {AmountPaid} and {BalanceDue}. Put {PaymentDate} and {PaymentAmount} on the same row. That row repeats for every payment. You can also include {PaymentReference}. {Date} shows the most recent payment date." :
            model.Kind != DocumentTemplateKind.JobCard ?
            $"Include {(model.Kind == DocumentTemplateKind.Invoice ? "{InvoiceNumber}" : "{QuoteNumber}")}. Put all Line placeholders on one row, including {{LineDescription}}. This row repeats for each item. Allow up to 150 rows after expansion. JobTracker calculates prices, discounts and tax." + (model.Kind == DocumentTemplateKind.Invoice ? " Use {AmountPaid} and {BalanceDue} to place the current amounts. You can type bank details directly into a cell." : string.Empty) :
            "Include {JobNumber}. Jobs start on separate pages. Leave room for descriptions and notes.");
    }

    /// <summary>
    /// Unlike OnCancel, this does not reload, so the preview stays empty until the next refresh.
    /// </summary>
    public void Discard()
    {
        Model?.Discard();
        ClearPreview();
    }

    /// <summary>
    /// If viewing is no longer allowed, the rendered preview is removed at once rather than waiting
    /// for a refresh.
    /// </summary>
    public void RefreshAccess()
    {
        Model?.RefreshAccess();
        if (Model?.CanView != true)
            ClearPreview();
    }

    /// <summary>
    /// Subscribes before the first refresh, so a change arriving during that load only sets
    /// _pending and is handled by the refresh loop.
    /// </summary>
    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (_events is not null)
        {
            _events.WorkspaceChanged += OnChanged;
            _events.ConnectionRestored += OnRestored;
        }

        await RefreshAsync();
    }

    /// <summary>
    /// The preview is cleared so its document and bitmap are released while the view is off screen.
    /// </summary>
    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (_events is not null)
        {
            _events.WorkspaceChanged -= OnChanged;
            _events.ConnectionRestored -= OnRestored;
        }

        ClearPreview();
    }

    /// <summary>
    /// Repeats the Unloaded cleanup so disposing the view releases the preview even if Unloaded has
    /// not run.
    /// </summary>
    public void Dispose()
    {
        if (_events is not null)
        {
            _events.WorkspaceChanged -= OnChanged;
            _events.ConnectionRestored -= OnRestored;
        }

        ClearPreview();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only changes for this organization and this view's template kind trigger a refresh; a
    /// QuoteTemplate change, for example, is ignored by the invoice view.
    /// </summary>
    private Task OnChanged(WorkspaceChangedEvent change, CancellationToken ct)
    {
        if (ct.IsCancellationRequested ||
            change.OrganizationId != Model?.OrganizationId ||
            change.Kind != (Model?.Kind switch
            {
                DocumentTemplateKind.Invoice => WorkspaceChangeKind.InvoiceTemplate,
                DocumentTemplateKind.Receipt => WorkspaceChangeKind.ReceiptTemplate,
                DocumentTemplateKind.Quote => WorkspaceChangeKind.QuoteTemplate,
                _ => WorkspaceChangeKind.JobCardTemplate
            }))
            return Task.CompletedTask;

        return RefreshAsync();
    }

    /// <summary>
    /// The connected argument is not checked; any restore reloads the template and preview.
    /// </summary>
    private Task OnRestored(bool connected, CancellationToken ct) =>
        ct.IsCancellationRequested ? Task.CompletedTask : RefreshAsync();

    /// <summary>
    /// Re-entry while busy only sets _pending. Otherwise each pass clears _pending, reloads the
    /// model and previews, and the loop repeats if another request came in during the pass,
    /// stopping once the view is unloaded.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_working)
        {
            _pending = true;
            return;
        }

        // Without a model or outside the visual tree there is nothing to show; OnLoaded refreshes
        // once the view appears.
        if (Model is not { } model || !IsLoaded)
            return;

        _working = true;
        try
        {
            do
            {
                _pending = false;
                await model.LoadAsync();
                if (IsLoaded && model.CanView)
                    await PreviewAsync(model.PendingBytes ?? model.CurrentBytes);
            } while (_pending && IsLoaded);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or ArgumentException)
        {
            // Only these exception types become a message; the preview is cleared so no stale
            // rendering stays beside the error.
            model.Message = ex.Message;
            ClearPreview();
        }
        finally
        {
            _working = false;
        }
    }

    /// <summary>
    /// Builds sample data, overlays the business's contact details and logo when viewable, renders
    /// through the template bytes and shows page one. Rendering happens before ClearPreview, so if
    /// it throws the previous preview is still there for the caller to keep or clear.
    /// </summary>
    private async Task PreviewAsync(byte[]? bytes)
    {
        if (Model is not { CanView: true } model)
            return;

        var sampleJob = JobCardExample.Create();
        var quotePreview = QuoteTemplateBuilder.Example();
        var invoicePreview = InvoiceRenderer.Example();
        byte[]? logo = null;
        if (_business is { CanView: true } business)
        {
            if (_loadBusinessDetails is not null)
            {
                await _loadBusinessDetails();
                // Each await is followed by re-checks because the view may have unloaded or lost
                // access meanwhile; returning then leaves the old preview in place.
                if (!IsLoaded || !model.CanView || !business.CanView)
                    return;
                if (business.CreatedUtc == default)
                    throw new InvalidOperationException("Could not load the business details for this preview.");
            }

            // Falls back to OrganizationName when Name is blank or whitespace.
            var name = string.IsNullOrWhiteSpace(business.Name) ? business.OrganizationName : business.Name;
            var address = business.PhysicalAddress.Text;
            // Rebuilt with an initializer rather than with, so only Job and CustomerName come from
            // the sample; the job card also gets the mobile number, which quote and invoice
            // previews do not.
            sampleJob = new JobCardDto
            {
                Job = sampleJob.Job,
                CustomerName = sampleJob.CustomerName,
                CompanyName = name,
                CompanyAddress = address,
                CompanyPhone = business.Phone,
                CompanyMobile = business.Mobile,
                CompanyEmail = business.ContactEmail,
                CompanyWebsite = business.WebsiteUrl
            };
            quotePreview = quotePreview with
            {
                CompanyName = name,
                CompanyAddress = address,
                CompanyPhone = business.Phone,
                CompanyEmail = business.ContactEmail,
                CompanyWebsite = business.WebsiteUrl
            };
            // The supplier address is the postal address unless it is marked the same as primary
            // or is blank, in which case the physical address is used.
            invoicePreview = invoicePreview with
            {
                SupplierName = name,
                SupplierAddress = business.PostalAddressSameAsPrimary || string.IsNullOrWhiteSpace(business.PostalAddress.Text) ? address : business.PostalAddress.Text,
                SupplierPhone = business.Phone,
                SupplierEmail = business.ContactEmail
            };
            // The logo is fetched only when a document logo version exists and an image service
            // was given.
            if (business.DocumentLogoVersion is { } version && _images is not null)
            {
                var result = await _images.DownloadAsync(model.OrganizationId, version, false, OrganizationImageKind.DocumentLogo);
                // If the logo version changed during the download, those bytes are stale and this
                // preview is dropped.
                if (!IsLoaded || !model.CanView || version != business.DocumentLogoVersion)
                    return;
                if (!result.Success)
                    throw new InvalidOperationException(result.Message ?? "Could not load the document logo.");
                logo = result.Bytes;
            }
        }

        // Quotes without a template render the QuoteTemplateBuilder starter through the
        // spreadsheet renderer, job cards without one use JobCardRenderer, and invoices and
        // receipts pass null on to InvoiceRenderer. All use A4.
        var document = model.Kind switch
        {
            DocumentTemplateKind.Receipt =>
                InvoiceRenderer.CreateReceipt(invoicePreview, paper: JobCardPaper.A4, template: bytes, logo: logo),
            DocumentTemplateKind.Invoice =>
                InvoiceRenderer.Create(invoicePreview, false, JobCardPaper.A4, template: bytes, logo: logo),
            DocumentTemplateKind.Quote =>
                SpreadsheetQuoteRenderer.Create(bytes ?? QuoteTemplateBuilder.Starter(), quotePreview, logo, JobCardPaper.A4),
            _ => bytes is null
                ? JobCardRenderer.Create([sampleJob], logo, JobCardPaper.A4)
                : SpreadsheetJobCardRenderer.Create(bytes, [sampleJob], logo, JobCardPaper.A4)
        };
        // From here the view owns the new document; ClearPreview disposes the previous one first.
        ClearPreview();
        _document = document;
        _page = 0;
        await ShowPageAsync();
    }

    /// <summary>
    /// Renders the current page to PNG, then updates the label and arrows; with 3 pages and _page 2
    /// the label reads 3 / 3, Previous is enabled and Next disabled.
    /// </summary>
    private async Task ShowPageAsync()
    {
        if (_document is not { } document)
            return;

        var bytes = await document.PreviewPngAsync(_page);
        // ReferenceEquals drops the PNG if a newer document replaced this one while it rendered,
        // so pages of an old template are not shown.
        if (!IsLoaded || Model?.CanView != true || !ReferenceEquals(document, _document))
            return;
        using var stream = new MemoryStream(bytes);
        _image?.Dispose();
        _image = new Bitmap(stream);
        TemplatePreview.Source = _image;
        TemplatePageCount.Text = $"{_page + 1} / {document.Pages.Count}";
        PreviousTemplatePage.IsEnabled = _page > 0;
        NextTemplatePage.IsEnabled = _page + 1 < document.Pages.Count;
    }

    /// <summary>
    /// Reads the chosen workbook into memory, previews it and only then stages it, so a file that
    /// makes rendering throw is not staged.
    /// </summary>
    private async void OnChoose(object? sender, RoutedEventArgs e)
    {
        if (_working || Model is not { CanChange: true } model || TopLevel.GetTopLevel(this) is not { } top) return;
        _working = true;
        try
        {
            var choices = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose document template",
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("Excel workbook") { Patterns = ["*.xlsx"] }]
            });
            // CanChange is checked again because permissions can change while the picker is open.
            if (choices.Count == 0 || !model.CanChange) return;
            using var buffer = new MemoryStream();
            await using (var source = await choices[0].OpenReadAsync())
            {
                // Reads in 81,920-byte chunks; the loop ends when ReadAsync returns 0.
                var chunk = new byte[81_920];
                while (await source.ReadAsync(chunk) is > 0 and var read)
                {
                    // MaximumBytes is 4 × 1024 × 1024, the 4 MB limit shown in the guide text. The
                    // check runs per chunk, so an oversized file fails as soon as the running
                    // total passes the limit, without reading the rest.
                    if (buffer.Length + read > SpreadsheetTemplateFormat.MaximumBytes)
                        throw new InvalidOperationException("Choose a template smaller than 4 MB.");
                    buffer.Write(chunk, 0, read);
                }
            }
            var bytes = buffer.ToArray();
            await PreviewAsync(bytes);
            model.Stage(choices[0].Name, bytes);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or ArgumentException or NotSupportedException or UnauthorizedAccessException)
        {
            // Picker, stream and render errors become a message; ClearPreview is not called, so
            // the previous preview stays.
            model.Message = ex.Message;
        }
        finally
        {
            _working = false;
            // Runs any refresh requested while the picker or render was busy.
            if (_pending) await RefreshAsync();
        }
    }

    private async void OnApply(object? sender, RoutedEventArgs e)
    {
        if (_working || Model is not { } model)
            return;
        _working = true;
        try
        {
            // The preview is not redrawn here; it updates only through a refresh requested while
            // the apply ran.
            await model.ApplyAsync();
        }
        finally
        {
            _working = false;
            if (_pending)
                await RefreshAsync();
        }
    }

    private async void OnDefault(object? sender, RoutedEventArgs e)
    {
        // Restores the built-in template, like OnApply does for a staged file.
        if (_working || Model is not { } model)
            return;
        _working = true;
        try
        {
            await model.ApplyAsync(useDefault: true);
        }
        finally
        {
            _working = false;
            if (_pending)
                await RefreshAsync();
        }
    }

    private async void OnCancel(object? sender, RoutedEventArgs e)
    {
        // Discards, then reloads; if other work is running, RefreshAsync only sets _pending and
        // that work runs it afterwards.
        Model?.Discard();
        await RefreshAsync();
    }

    private async void OnStarter(object? sender, RoutedEventArgs e)
    {
        // Invoices and receipts share one builder selected by kind; with no model, Kind is null
        // and the job card starter is used.
        var (bytes, name) = Model?.Kind switch
        {
            DocumentTemplateKind.Invoice => (SalesDocumentTemplateBuilder.Starter(DocumentTemplateKind.Invoice), "Invoice-template.xlsx"),
            DocumentTemplateKind.Receipt => (SalesDocumentTemplateBuilder.Starter(DocumentTemplateKind.Receipt), "Receipt-template.xlsx"),
            DocumentTemplateKind.Quote => (QuoteTemplateBuilder.Starter(), "Quote-template.xlsx"),
            _ => (SpreadsheetJobCardRenderer.Starter(), "Job-card-template.xlsx")
        };
        await DownloadAsync(bytes, name);
    }

    private async void OnDownload(object? sender, RoutedEventArgs e)
    {
        // Saves the applied template under its stored name; nothing happens when CurrentBytes is
        // null.
        if (Model?.CurrentBytes is { } bytes)
            await DownloadAsync(bytes, Model.CurrentName);
    }

    private async Task DownloadAsync(byte[] bytes, string name)
    {
        if (TopLevel.GetTopLevel(this) is not { } top)
            return;
        try
        {
            var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save document template",
                SuggestedFileName = name,
                DefaultExtension = "xlsx",
                ShowOverwritePrompt = true,
                FileTypeChoices = [new FilePickerFileType("Excel workbook") { Patterns = ["*.xlsx"] }]
            });
            // Saving is abandoned if the dialog was cancelled or view access was lost while it was
            // open.
            if (file is null || Model?.CanView != true)
                return;
            await using var output = await file.OpenWriteAsync();
            // Truncates an existing file first so a shorter template leaves no trailing bytes of
            // the old one.
            if (output.CanSeek)
                output.SetLength(0);
            await output.WriteAsync(bytes);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission errors are reported, with a fixed message rather than the
            // exception text.
            if (Model is not null)
                Model.Message = "The template could not be saved to that location.";
        }
    }

    private async void OnPrevious(object? sender, RoutedEventArgs e)
    {
        // Ignored on the first page or while work is running.
        if (_page <= 0 || _working)
            return;
        _page--;
        await ShowPageAsync();
    }

    private async void OnNext(object? sender, RoutedEventArgs e)
    {
        // Ignored with no document, on the last page or while busy; with 2 pages, _page 1 stops
        // here since 1 + 1 >= 2.
        if (_document is null || _page + 1 >= _document.Pages.Count || _working)
            return;
        _page++;
        await ShowPageAsync();
    }

    private void ClearPreview()
    {
        // Detaches the image from the control before disposing the bitmap, then disposes the
        // document and resets the label and both paging buttons.
        TemplatePreview.Source = null;
        _image?.Dispose();
        _image = null;
        _document?.Dispose();
        _document = null;
        TemplatePageCount.Text = string.Empty;
        PreviousTemplatePage.IsEnabled = NextTemplatePage.IsEnabled = false;
    }
}
