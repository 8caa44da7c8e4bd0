/*
 * A user control that lists the quotes related to a job, customer or invoice editor and lets the
 * user open, link and unlink them. A Configure overload records the parent editor and resolves a
 * QuoteListViewModel from the service container as the DataContext. Loading then subscribes to the
 * parent, the list and the server events and refreshes. Unloading removes those handlers. Parent
 * changes run UpdateContext, which copies the source record and write permission into the list
 * model and sets visibility. UpdateActions then pushes button states to the inner List control,
 * and links are changed through the invoice editor for invoices or the quotes service for jobs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Client.Avalonia.Windows;
using JobTracker.Client.Avalonia.Windows.Invoices;
using JobTracker.Client.Avalonia.Windows.Quotes;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Quotes.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Customers;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Shared.Commands.Requests.Quotes;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Enums;
using JobTracker.Shared.Enums.Invoices;
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel;
namespace JobTracker.Client.Avalonia.Views.Quotes;

public partial class RelatedQuotesView : UserControl
{
    /// <summary>
    /// Each field is set by its own Configure overload; the properties below check them in job,
    /// customer, invoice order.
    /// </summary>
    JobEditorViewModel? _job;
    CustomerEditorViewModel? _customer;
    InvoiceEditorViewModel? _invoice;
    INotifyPropertyChanged? _parent;
    /// <summary>
    /// True between StartAsync and Stop; it prevents double subscription and skips the parent
    /// refresh when a quote window closes after unloading.
    /// </summary>
    bool _active;

    QuoteListViewModel? Model => DataContext as QuoteListViewModel;
    Guid? OrganizationId => _job?.OrganizationId
        ?? _customer?.OrganizationId
        ?? _invoice?.OrganizationId;
    /// <summary>
    /// A job allows writes only when it is saved, not being edited, clean, idle, not archived and
    /// without remote changes. A customer uses the same test without the remote-changes check, and
    /// an invoice defers to CanAct.
    /// </summary>
    bool ParentAllowsWrite => _job is { IsSaved: true, IsEditing: false, IsDirty: false, IsBusy: false, IsArchived: false, HasRemoteChanges: false }
        || _customer is { IsSaved: true, IsEditing: false, IsDirty: false, IsBusy: false, IsArchived: false }
        || _invoice?.CanAct == true;
    /// <summary>
    /// An invoice decides through its own CanLinkQuotes. A job also needs a writable connection and
    /// both "quotes.link" and "jobs.edit" in the selected organization's permission snapshot. A
    /// customer parent never enables linking.
    /// </summary>
    bool CanLink => _invoice?.CanLinkQuotes == true
        || (_job is not null
            && ParentAllowsWrite
            && !AppBootstrapper.Services.GetRequiredService<ConnectionAccessState>().IsReadOnly
            && AppBootstrapper.Services.GetRequiredService<OrganizationSessionStore>().Selected?.PermissionSnapshot is { } snapshot
            && snapshot.Can("quotes.link")
            && snapshot.Can("jobs.edit"));

    /// <summary>
    /// For a job, unlinking follows CanLink alone. For an invoice, the row must match a quote link
    /// that the invoice reports as detachable.
    /// </summary>
    bool CanUnlink(QuoteSummaryDto row) => CanLink && (_invoice is null
        || _invoice.Links.Any(link => link.Kind == InvoiceLinkKind.Quote
            && link.RecordId == row.QuoteId
            && _invoice.CanDetachLink(link)));

    public RelatedQuotesView()
    {
        // With no model, StartAsync returns early until a Configure call assigns one.
        DataContext = null;
        InitializeComponent();
        List.OpenRequested += async quote =>
        {
            if (Model is { } model) await model.OpenAsync(quote);
        };
        List.LinkRequested += OnLink;
        List.UnlinkRequested += OnUnlink;
        // Subscribing on load rather than in Configure lets Unloaded release the handlers held by
        // the shared events service.
        Loaded += async (_, _) => await StartAsync();
        Unloaded += (_, _) => Stop();
    }

    public void Configure(JobEditorViewModel job)
    {
        _job = job;
        ConfigureModel(job);
    }

    public void Configure(CustomerEditorViewModel customer)
    {
        _customer = customer;
        ConfigureModel(customer);
    }

    public void Configure(InvoiceEditorViewModel invoice)
    {
        _invoice = invoice;
        ConfigureModel(invoice);
    }

    void ConfigureModel(INotifyPropertyChanged parent)
    {
        _parent = parent;
        DataContext = AppBootstrapper.Services.GetRequiredService<QuoteListViewModel>();
        // This pushes the parent's saved record and write permission into the list model before it
        // ever refreshes.
        UpdateContext();
    }

    async Task StartAsync()
    {
        // The control must be configured before it loads; otherwise nothing is subscribed and no
        // quotes are fetched.
        if (_active || Model is not { } model || _parent is null) return;
        _active = true;
        _parent.PropertyChanged += ParentChanged;
        model.PropertyChanged += ListChanged;
        model.EditorRequested += OpenEditor;
        var events = AppBootstrapper.Services.GetRequiredService<ServerEventsService>();
        events.WorkspaceChanged += Changed;
        events.ConnectionRestored += Restored;
        // The context is updated first so the refresh queries with the parent's current record and
        // permissions.
        UpdateContext();
        await model.RefreshAsync();
    }

    void Stop()
    {
        if (!_active || Model is not { } model || _parent is null) return;
        _active = false;
        _parent.PropertyChanged -= ParentChanged;
        model.PropertyChanged -= ListChanged;
        model.EditorRequested -= OpenEditor;
        var events = AppBootstrapper.Services.GetRequiredService<ServerEventsService>();
        events.WorkspaceChanged -= Changed;
        events.ConnectionRestored -= Restored;
    }

    /// <summary>
    /// Performs a live refresh after reconnecting unless cancelled; the reconnected flag is not
    /// consulted.
    /// </summary>
    Task Restored(bool reconnected, CancellationToken ct) => ct.IsCancellationRequested
        ? Task.CompletedTask : Model?.RefreshLiveAsync() ?? Task.CompletedTask;

    async Task Changed(WorkspaceChangedEvent change, CancellationToken ct)
    {
        // Changes for an organization other than the parent's are ignored.
        if (ct.IsCancellationRequested || change.OrganizationId != OrganizationId || Model is not { } model) return;
        // A preference change reloads preferences and then also falls into the live refresh below,
        // because PersonalPreferences appears in both checks.
        if (change.Kind is WorkspaceChangeKind.PersonalPreferences)
            await model.RefreshPreferencesAsync();
        if (change.Kind is WorkspaceChangeKind.Jobs or WorkspaceChangeKind.Customers or WorkspaceChangeKind.PersonalPreferences or WorkspaceChangeKind.Quotes or WorkspaceChangeKind.Invoices)
            await model.RefreshLiveAsync();
    }

    void ParentChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Property names are compared as strings, so a customer or invoice property sharing one of
        // these names also triggers UpdateContext.
        if (e.PropertyName is nameof(JobEditorViewModel.IsBusy) or nameof(InvoiceEditorViewModel.CanAct)
            or nameof(JobEditorViewModel.IsEditing) or nameof(JobEditorViewModel.IsSaved) or nameof(JobEditorViewModel.IsDirty)
            or nameof(InvoiceEditorViewModel.SavedInvoice) or nameof(JobEditorViewModel.CanViewQuotes))
            UpdateContext();
    }

    void ListChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(QuoteListViewModel.Selected) or nameof(QuoteListViewModel.IsBusy))
            UpdateActions();
    }

    void UpdateContext()
    {
        if (Model is not { } model) return;
        model.SourceJob = _job?.SavedJob;
        model.SourceCustomer = _customer?.SavedCustomer;
        model.SourceInvoiceId = _invoice?.InvoiceId;
        model.ParentAllowsWrite = ParentAllowsWrite;
        // The control stays hidden while the list model denies viewing or until the parent record
        // is saved.
        IsVisible = model.CanView && (_job?.IsSaved == true || _customer?.IsSaved == true || _invoice?.IsSaved == true);
        model.RefreshAccess();
        UpdateActions();
    }

    void UpdateActions()
    {
        if (Model is not { } model) return;
        // Link actions show only for job or invoice parents. Linking is enabled while CanLink
        // holds and the list is idle. Unlinking needs a selectable selected row passing CanUnlink.
        // The last argument is the purpose of the invoice link matching the selection, or null.
        List.SetLinkActions(_job is not null || _invoice is not null, CanLink && !model.IsBusy,
            model.CanSelect && model.Selected is { } row && CanUnlink(row),
            _invoice is null, _invoice?.Links.FirstOrDefault(link => link.Kind == InvoiceLinkKind.Quote && link.RecordId == model.Selected?.QuoteId)?.Purpose);
    }

    void Busy(bool value)
    {
        // An invoice parent is not marked busy here.
        if (_job is not null) _job.IsBusy = value;
        if (_customer is not null) _customer.IsBusy = value;
    }

    async Task RefreshParentAsync()
    {
        // Parents reload before UpdateContext, so new revisions and saved records reach the list
        // model before it refreshes.
        if (_job is not null) await _job.RefreshLiveAsync();
        if (_customer is not null) await _customer.RefreshLiveAsync();
        if (_invoice is not null) await _invoice.RefreshLiveAsync();
        UpdateContext();
        if (Model is { } model) await model.RefreshAsync();
    }

    async void OpenEditor(QuoteEditorViewModel editor)
    {
        if (TopLevel.GetTopLevel(this) is not Window parent || Model is not { } model) return;
        // An already open window for this quote is activated instead. The requested editor is
        // closed unless it is the one already shown.
        if (RecordWindows.Activate(editor.OrganizationId, "quotes.view", editor.QuoteId, out var active))
        {
            if (!ReferenceEquals(editor, active)) model.CloseEditor(editor);
            return;
        }
        try
        {
            var window = new QuoteEditorWindow(editor);
            // Closing releases the editor and, if still loaded, refreshes the parent and list,
            // since the quote may have changed.
            window.Closed += async (_, _) =>
            {
                model.CloseEditor(editor);
                if (_active) await RefreshParentAsync();
            };
            await RecordWindows.ShowAsync(parent, editor.OrganizationId, "quotes.view", editor.QuoteId, window);
        }
        catch
        {
            // The editor is released on failure so the list model does not keep it open.
            model.CloseEditor(editor);
            model.ErrorMessage = "The quote window could not be opened.";
        }
    }

    async void OnLink()
    {
        if (!CanLink || TopLevel.GetTopLevel(this) is not Window parent || Model is not { } model) return;
        try
        {
            // CanLink is checked again after the picker closes because the parent may have changed
            // while it was open.
            if (await DocumentLinkPickerWindow.ChooseQuoteAsync(parent, _job?.SavedJob, _invoice?.InvoiceId) is { } row && CanLink)
                await SetLinkAsync(row, true);
        }
        catch
        {
            model.ErrorMessage = "Could not open the quote picker.";
        }
    }

    async void OnUnlink()
    {
        if (Model?.Selected is not { } row || !CanUnlink(row)) return;
        // An invoice link carrying a quote version needs confirmation, and declining cancels.
        // Without a version or a parent window, unlinking proceeds unasked.
        if (_invoice?.Links.FirstOrDefault(link => link.Kind == InvoiceLinkKind.Quote && link.RecordId == row.QuoteId)?.QuoteVersion is { } version
            && TopLevel.GetTopLevel(this) is Window parent && !await InvoiceWindows.ConfirmDetachSourceAsync(parent, version)) return;
        await SetLinkAsync(row, false);
    }

    async Task SetLinkAsync(QuoteSummaryDto row, bool attach)
    {
        // Both the row's organization and CanLink are checked again, since this runs after an
        // awaited dialog.
        if (Model is not { } model || row.OrganizationId != OrganizationId || !CanLink) return;
        if (_invoice is not null)
        {
            await _invoice.SetLinkAsync(new() { Kind = InvoiceLinkKind.Quote, RecordId = row.QuoteId }, attach);
            await model.RefreshAsync();
            return;
        }
        if (_job?.SavedJob is not { } job) return;
        string? error = null;
        Busy(true);
        try
        {
            // The request carries the job's and quote's current revisions as expected revisions,
            // along with the attach flag.
            var result = await AppBootstrapper.Services.GetRequiredService<IQuotesClientService>().SetJobAsync(new SetQuoteJobAction
            {
                OrganizationId = job.OrganizationId,
                JobId = job.JobId,
                ExpectedJobRevision = job.Revision,
                QuoteId = row.QuoteId,
                ExpectedQuoteRevision = row.Revision,
                Attach = attach
            });
            if (!result.Success) error = result.ErrorMessage ?? "The quote link could not be changed.";
        }
        catch { error = "The change could not be confirmed. Refresh to check the linked quotes."; }
        finally { Busy(false); }
        // The refresh runs whether or not the change succeeded, and any error is assigned only
        // after it completes.
        await RefreshParentAsync();
        if (error is not null) model.ErrorMessage = error;
    }
}
