/*
 * Routes the invoice editor's buttons and menus to an InvoiceEditorViewModel held as the window's
 * DataContext. The constructor that takes a model resolves grid settings and address lookup from
 * the app's service provider, configures the line-item, jobs, quotes and address sections, then
 * hands live wiring to InitializeModel. A save choice arrives through SaveActions.Chosen and
 * passes through validation and an optional quote-acceptance prompt, then saving, then email or
 * print. A recorded payment that leaves the invoice Paid can go on to offer closing linked open
 * jobs whose invoices are all settled.
 */
using Avalonia.Interactivity;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Enums.Printing;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Avalonia.Windows.Printing;
using JobTracker.Client.Avalonia.Enums;
using Avalonia.Controls;
using JobTracker.Shared.Commands.Requests.Invoices;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Shared.Commands.Events;
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JobTracker.Client.Avalonia.Windows.Invoices;

public partial class InvoiceEditorWindow : DraftDocumentWindow
{
    /// <summary>
    /// Every handler reads the view model through this cast, so the handlers rely on the
    /// constructor that takes a model having set DataContext first.
    /// </summary>
    private InvoiceEditorViewModel Model => (InvoiceEditorViewModel)DataContext!;

    public InvoiceEditorWindow()
    {
        InitializeComponent();
        // Subscribing here means both constructors get the save handler, because the other
        // constructor chains to this one.
        SaveActions.Chosen += OnSaveChoice;
    }

    public InvoiceEditorWindow(InvoiceEditorViewModel model) : this()
    {
        DataContext = model;
        var services = AppBootstrapper.Services;
        var gridSettings = services.GetRequiredService<DirectoryGridSettings>();
        DocumentForm.LineItems.ConfigureLayout(gridSettings);
        JobsSection.Configure(model);
        QuotesSection.Configure(model);
        var events = services.GetRequiredService<JobTracker.Client.Core.Services.Networking.ServerEventsService>();
        var session = services.GetRequiredService<OrganizationSessionStore>();
        var connection = services.GetRequiredService<JobTracker.Client.Core.Services.Networking.ConnectionAccessState>();
        // These are lambdas, so each check reads the model's current IsDirty and IsBusy instead of
        // values captured at construction.
        HasUnsavedChanges = () => model.IsDirty;
        HasPendingOperation = () => model.IsBusy;
        DocumentForm.ConfigureAddresses(model.OrganizationId, services.GetRequiredService<IOrganizationAddressClientService>(), JobTracker.Shared.DTOs.Organizations.AddressLookupPurpose.Invoice);
        // The model's live wiring (opening, session and connection changes, server events,
        // deletion, customer creation and edit mode) is InitializeModel's.
        InitializeModel(model);
    }

    private void OnEdit(object? sender, RoutedEventArgs e) => Model.BeginEdit();
    private async void OnReload(object? sender, RoutedEventArgs e)
    {
        // The && binds tighter than ||, so a clean form with no financial entries reloads without
        // asking, while anything else needs confirmation first.
        if (!Model.IsDirty && !Model.HasFinancialEntries
            || await JobDraftConfirmation.ShowAsync(this, "Discard your entries and reload the invoice?"))
            await Model.ReloadAsync();
    }
    private async void OnCancel(object? sender, RoutedEventArgs e)
    {
        // An invoice that was never saved has no saved state to return to, so Cancel closes the
        // window; a saved one only leaves edit mode.
        if (!Model.IsSaved)
        {
            Close();
            return;
        }
        if (!Model.IsDirty || await JobDraftConfirmation.ShowAsync(this, "Discard your invoice edits?")) Model.CancelEditing();
    }
    private async void OnSaveChoice(DocumentSaveChoice choice)
    {
        if (!Model.CanFinish) return;
        // A bad recipient address is rejected before saving, so choosing Email never saves an
        // invoice it then cannot send.
        if (choice == DocumentSaveChoice.Email && EmailShortcut.CreateUri(Model.Email) is null)
        {
            Model.ErrorMessage = "Enter a recipient email address or choose Save invoice or " + DocumentSaveButton.PrintLabel + ".";
            return;
        }
        // Declining the acceptance prompt abandons the whole save.
        if (Model.RequiresAcceptance && !await ConfirmationDialog.ShowAsync(this,
            "Accept quote and save invoice",
            "Customer acceptance has not been recorded for this quote version. Record their acceptance and save the invoice?",
            "Accept and save",
            "Cancel")) return;
        // A failed save stops here, and Close needs nothing after a successful save; acceptSource
        // is true only when acceptance was just confirmed above.
        if (!await Model.SaveAsync(acceptSource: Model.RequiresAcceptance) || choice == DocumentSaveChoice.Close) return;
        // Email and print run only after a successful save, so the document source uses the saved
        // InvoiceId.
        if (choice == DocumentSaveChoice.Email)
            await DocumentEmail.FromEditorAsync(this, Model, InvoiceDocumentWindow.CreateSource(Model.OrganizationId, Model.InvoiceId, InvoiceDocumentKind.Invoice));
        else if (choice == DocumentSaveChoice.Print)
            await PreviewAsync(InvoiceDocumentKind.Invoice, printOnOpen: true);
    }
    private void OnPaidInFull(object? sender, RoutedEventArgs e)
    {
        Model.UseOutstandingBalance();
        Tabs.SelectedItem = PaymentsTab;
        // Posting queues the focus call on the UI thread until after this handler returns, once
        // the switch to the payments tab has been processed.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() => ReceiptAmount.Focus());
    }
    private async void OnStageJobs(object? sender, RoutedEventArgs e)
    {
        // The picker opens only when CanLinkJobs is set; otherwise job stays null and nothing is
        // linked.
        var job = Model.CanLinkJobs
            ? await DocumentLinkPickerWindow.ChooseJobAsync(this, Model.OrganizationId) : null;
        if (job is not null)
            await Model.SetLinkAsync(new InvoiceLinkDto
            {
                Kind = InvoiceLinkKind.Job, RecordId = job.JobId, Reference = job.JobReference, Title = job.Details.Title
            }, true);
    }
    private async void OnStageQuotes(object? sender, RoutedEventArgs e)
    {
        var quote = Model.CanLinkQuotes ? await DocumentLinkPickerWindow.ChooseQuoteAsync(this) : null;
        if (quote is null) return;
        // The quote's charges are offered only to an empty invoice not already sourced from a
        // quote, and only when the quote is past version 1 or accepted; a version 1 draft quote is
        // linked straight away as a reference.
        if (Model.Lines.Count == 0 && !Model.QuoteSourced && (quote.Version > 1 || quote.Status is Shared.Enums.Quotes.QuoteStatus.Accepted))
        {
            var choice = await ConfirmationDialog.ChooseAsync(this, "Link quote",
                $"Use the customer and charges from {quote.QuoteReference} for this invoice?",
                "Use quoted charges", "Cancel", "Link as reference");
            // Cancel aborts, Additional ("Link as reference") falls through to a plain link, and
            // any other choice raises the invoice from the quote instead of linking it.
            if (choice == ConfirmationChoice.Cancel) return;
            if (choice != ConfirmationChoice.Additional)
            {
                // A null result from RaiseAsync becomes an empty string, which clears any earlier
                // error.
                Model.ErrorMessage = await InvoiceWindows.RaiseAsync(this,
                    new InvoiceSource(Model.OrganizationId, InvoiceLinkKind.Quote, quote.QuoteId, quote.Revision, null, null), Model) ?? string.Empty;
                return;
            }
        }
        await Model.SetLinkAsync(new InvoiceLinkDto
        {
            Kind = InvoiceLinkKind.Quote, RecordId = quote.QuoteId, Reference = quote.QuoteReference, Title = quote.Title
        }, true);
    }
    private async void OnUnstage(object? sender, RoutedEventArgs e)
    {
        // The button sits in a templated list item, so its DataContext is the link to remove;
        // passing false unstages it where the pickers pass true.
        if (sender is Control { DataContext: InvoiceLinkDto link })
            await Model.SetLinkAsync(link, false);
    }
    private async void OnDelete(object? sender, RoutedEventArgs e)
    {
        // CanDelete is checked first so the dialog never appears for an invoice that cannot be
        // deleted.
        if (Model.CanDelete && await ConfirmationDialog.ShowAsync(this,
            "Delete invoice",
            $"Remove {Model.Heading} from invoices and linked records? Its number and history are retained.",
            "Delete invoice",
            "Cancel")) await Model.ChangeAsync(InvoiceAction.Delete);
    }
    private async void OnPayment(object? sender, RoutedEventArgs e)
    {
        // A partial payment leaves the status short of Paid, so job closing is only considered
        // once the balance is fully settled.
        if (!await Model.ChangeAsync(InvoiceAction.RecordPayment) || Model.SavedInvoice is not { Status: InvoiceStatus.Paid } paid) return;
        var services = AppBootstrapper.Services;
        var session = services.GetRequiredService<OrganizationSessionStore>().Selected;
        var permissions = session?.PermissionSnapshot;
        // With no selected session or snapshot the comparison with true fails, so both permissions
        // must be present to continue.
        if (permissions?.Can("jobs.close") != true
            || !permissions.Can("jobs.view")) return;
        var jobs = services.GetRequiredService<IJobsClientService>();
        var invoices = services.GetRequiredService<IInvoicesClientService>();
        // Any exception ends the job loop and replaces the message, but the payment itself was
        // already recorded before this point.
        try
        {
            foreach (var link in paid.Links.Where(link => link.Kind == InvoiceLinkKind.Job))
            {
                var jobResponse = await jobs.GetAsync(new GetJobRequest { OrganizationId = paid.OrganizationId, JobId = link.RecordId });
                // Jobs that fail to load, are not open, or are archived are skipped.
                if (jobResponse is not { Success: true, Data: { Status: JobTracker.Shared.Enums.Jobs.JobStatus.Open, IsArchived: false } job }) continue;
                // The paid invoice is excluded by these statuses, so zero items means every other
                // linked invoice of the job is also settled.
                var unpaid = await invoices.GetPageAsync(new GetInvoicesRequest
                {
                    OrganizationId = paid.OrganizationId, JobId = job.JobId,
                    Statuses = [JobTracker.Shared.Enums.Invoices.InvoiceStatus.Draft, JobTracker.Shared.Enums.Invoices.InvoiceStatus.Unpaid, JobTracker.Shared.Enums.Invoices.InvoiceStatus.PartlyPaid]
                });
                if (unpaid is { Success: true, Data.Items.Count: 0 }
                    && await ConfirmationDialog.ShowAsync(this, "Close completed job", $"{job.JobReference} · {job.Details.Title} is complete and its linked invoices are settled. Close the job?", "Close job", "Cancel"))
                {
                    // ExpectedRevision is the job's revision as loaded; a failure only sets the
                    // message, and the loop moves on to the next job.
                    var closed = await jobs.SetStatusAsync(new SetJobStatusAction
                    { OrganizationId = paid.OrganizationId, JobId = job.JobId, ExpectedRevision = job.Revision, Status = JobTracker.Shared.Enums.Jobs.JobStatus.Closed, SettledInvoiceId = paid.InvoiceId });
                    if (!closed.Success) Model.ErrorMessage = closed.ErrorMessage ?? "Payment recorded. Review the job before closing it.";
                }
            }
        }
        catch { Model.ErrorMessage = "Payment recorded. The linked jobs can be reviewed from the dashboard."; }
    }
    private async void OnCorrect(object? sender, RoutedEventArgs e) => await BeginCorrectionAsync(InvoiceAction.CorrectPayment);
    private async void OnReverse(object? sender, RoutedEventArgs e) => await BeginCorrectionAsync(InvoiceAction.ReversePayment);
    private async void OnVoid(object? sender, RoutedEventArgs e) => await BeginCorrectionAsync(InvoiceAction.Void);
    private void OnCancelCorrection(object? sender, RoutedEventArgs e) => Model.CancelCorrection();
    private async void OnApplyCorrection(object? sender, RoutedEventArgs e)
    {
        // Applies only the correction staged earlier by BeginCorrectionAsync; with none staged
        // this does nothing.
        if (Model.PendingCorrection is { } action) await Model.ChangeAsync(action);
    }
    private async void OnPrint(object? sender, RoutedEventArgs e) => await PreviewAsync();
    private async void OnCreditNote(object? sender, RoutedEventArgs e) => await PreviewAsync(InvoiceDocumentKind.CreditNote);
    private async void OnReceipt(object? sender, RoutedEventArgs e) => await PreviewAsync(InvoiceDocumentKind.Receipt);
    /// <summary>
    /// The defaults make OnPrint open an invoice preview without printing straight away.
    /// </summary>
    private async Task PreviewAsync(InvoiceDocumentKind kind = InvoiceDocumentKind.Invoice, bool printOnOpen = false)
    {
        // Again && binds first: nothing opens when printing is off, and receipts additionally need
        // CanPrintReceipt.
        if (!Model.CanPrint || kind == InvoiceDocumentKind.Receipt && !Model.CanPrintReceipt) return;
        try
        {
            // The preview is disposed once its dialog closes; any failure creating or showing it
            // becomes the error message below.
            using var preview = InvoiceDocumentWindow.Create(Model.OrganizationId, Model.InvoiceId, kind, printOnOpen);
            await preview.ShowRememberedDialogAsync(this);
        }
        catch
        {
            Model.ErrorMessage = "Could not open the document preview.";
        }
    }

}
