/*
 * Shows a paged, filterable list of quote summaries for the organization selected when the list
 * was built, optionally narrowed to a source job, customer or invoice, and keeps track of the
 * quote editors opened from it. Page moves, layout changes, live refresh and the base class's page
 * read all go through LoadAsync. A request counter and a check that the session's selected
 * organization object is unchanged make late results from older requests or after an organization
 * switch get dropped. Permission checks on the session snapshot gate the commands, and
 * RefreshAccess clears the list and closes editors once viewing is no longer allowed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Quotes.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Documents;
using JobTracker.Shared.Commands.Requests.Quotes;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Quotes;

namespace JobTracker.Client.Core.ViewModels.Quotes;

public sealed partial class QuoteListViewModel : DocumentListViewModel<QuoteListColumn, QuoteListPreferencesDto>
{
    private readonly IQuotesClientService _quotes;
    private readonly IInventoryClientService _inventory;
    private readonly ICustomersClientService _customers;
    private readonly OrganizationSessionStore _session;
    private readonly ConnectionAccessState? _connection;
    /// <summary>
    /// Captured once, so switching the session to another organization makes CanView false for this
    /// list rather than retargeting it.
    /// </summary>
    private readonly Guid _organizationId;
    /// <summary>
    /// Generation counter: each load increments and captures it, and ResetFilter and RefreshAccess
    /// bump it so any load still in flight discards its result.
    /// </summary>
    private int _request;
    private int _page = 1;
    private bool _hasMore;
    /// <summary>
    /// Editors opened from this list; OpenAsync reuses an entry for an already open quote, while
    /// Create always adds a new one.
    /// </summary>
    private readonly List<QuoteEditorViewModel> _editors = [];

    public QuoteListViewModel(
        IQuotesClientService quotes,
        IInventoryClientService inventory,
        ICustomersClientService customers,
        OrganizationSessionStore session,
        ConnectionAccessState? connection = null)
    {
        _quotes = quotes;
        _inventory = inventory;
        _customers = customers;
        _session = session;
        _connection = connection;
        // With no organization selected this becomes Guid.Empty, and CanView then stays false
        // because a null selection never equals it.
        _organizationId = session.Selected?.OrganizationId ?? Guid.Empty;
        ParentAllowsWrite = true;
    }

    public Guid? SourceInvoiceId
    {
        get;
        set;
    }

    public bool ExcludeLinked
    {
        get;
        set;
    }

    public bool ParentAllowsWrite
    {
        get;
        set;
    }

    public JobDto? SourceJob
    {
        get;
        set;
    }

    public CustomerDto? SourceCustomer
    {
        get;
        set;
    }

    public WorkspaceRows<QuoteSummaryDto, Guid> Items { get; } = new(static quote => quote.QuoteId);
    [ObservableProperty] private QuoteSummaryDto? _selected;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = string.Empty;
    public override IReadOnlyList<string> StatusOptions { get; } =
    [
        "All statuses",
        nameof(QuoteStatus.Draft),
        nameof(QuoteStatus.Issued),
        nameof(QuoteStatus.Accepted),
        nameof(QuoteStatus.Declined)
    ];

    /// <summary>
    /// Each source context adds its own view permission: with SourceJob set, a user holding
    /// quotes.view but not jobs.view cannot see the list.
    /// </summary>
    public bool CanView =>
        _session.Selected?.OrganizationId == _organizationId &&
        _session.Selected.PermissionSnapshot is { } access &&
        access.Can("quotes.view") &&
        (SourceJob == null || access.Can("jobs.view")) &&
        (SourceCustomer == null || access.Can("customers.view")) &&
        (SourceInvoiceId == null || access.Can("invoices.view"));

    /// <summary>
    /// The null-forgiving access is reached only after CanView has proven a selection with a
    /// permission snapshot. Invoice-scoped lists, lists that exclude linked quotes, and read-only
    /// connections never allow creation. A job source also needs an unarchived job plus quotes.link
    /// and jobs.edit.
    /// </summary>
    public bool CanCreate => !SourceInvoiceId.HasValue &&
                            CanView && ParentAllowsWrite && !ExcludeLinked && !IsBusy && _connection?.IsReadOnly != true &&
                             _session.Selected!.PermissionSnapshot.Can("quotes.create") &&
                             (SourceJob == null || (!SourceJob.IsArchived &&
                              _session.Selected.PermissionSnapshot.Can("quotes.link") &&
                              _session.Selected.PermissionSnapshot.Can("jobs.edit")));

    public bool CanPrevious => CanView && !IsBusy && _page > 1;
    public bool CanNext => CanView && !IsBusy && _hasMore;
    /// <summary>
    /// CanSelect is evaluated first, so the selection and its snapshot are known to exist before
    /// the dereference.
    /// </summary>
    public bool CanPrintSelected => CanSelect && _session.Selected!.PermissionSnapshot.Can("quotes.print");
    public bool CanSelect => CanView && !IsBusy && Selected != null;
    public bool HasItems => Items.Count > 0;
    /// <summary>
    /// Counts the list's own busy flag and every open editor's, which DiscardEditors uses to refuse
    /// closing mid-operation.
    /// </summary>
    public bool HasPendingOperation => IsBusy || _editors.Any(static editor => editor.IsBusy);
    public bool HasUnsavedChanges => _editors.Any(static editor => editor.IsDirty);
    public string PageDisplay => $"Page {_page}";
    public event Action<QuoteEditorViewModel>? EditorRequested;
    public event Action? EditorsClosed;
    protected override void ResetFilter()
    {
        // Bumping the counter makes any load still running drop its result before the filter's new
        // first page is read.
        _request++;
        _page = 1;
        Selected = null;
    }

    protected override Task ReadPageAsync(CancellationToken cancellationToken) => LoadAsync(_page, cancellationToken);

    /// <summary>
    /// The target page is computed here, but _page changes only once a response arrives, taking the
    /// number the server reports.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrevious))]

    private Task PreviousAsync() => LoadAsync(_page - 1);

    [RelayCommand(CanExecute = nameof(CanNext))]

    private Task NextAsync() => LoadAsync(_page + 1);
    private LiveRefresh? _liveRefresh;
    /// <summary>
    /// The LiveRefresh is created on first use with an idle condition, the reload, and an error
    /// handler; OnIsBusyChanged resumes it when the list stops being busy.
    /// </summary>
    public Task RefreshLiveAsync() => (_liveRefresh ??= new(() => !IsBusy,
        ReadLiveAsync,
        () => ErrorMessage = "Live quote updates could not be loaded.")).RequestAsync();
    private async Task ReadLiveAsync()
    {
        await LoadAsync(_page);
        // Iterates a snapshot because editors can be closed and removed from the list during the
        // awaits.
        foreach (QuoteEditorViewModel editor in _editors.ToArray())
        {
            await editor.RefreshLiveAsync();
        }
    }

    private async Task LoadAsync(int page, CancellationToken ct = default)
    {
        // Rather than querying, a list that lost access is cleared and its notifications raised.
        if (!CanView)
        {
            RefreshAccess();
            return;
        }

        int request = ++_request;
        OrganizationDto? scope = _session.Selected;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            await Preferences.LoadAsync();
            // Rechecked after every await: a newer load, an organization switch or lost access
            // during the await makes this one quit silently.
            if (request != _request || !ReferenceEquals(scope, _session.Selected) || !CanView)
            {
                return;
            }

            CommandResponse<QuotePageDto> response = await _quotes.GetPageAsync(new GetQuotesRequest
            {
                OrganizationId = _organizationId,
                Search = Search ?? string.Empty,
                PageNumber = page,
                Status = Statuses.Count == 1 ? (QuoteStatus)Statuses.Values[0] : null,
                Statuses = Statuses.AllChecked || Statuses.Count == 1 ? null : Statuses.Values.Select(value => (QuoteStatus)value).ToArray(),
                SortBy = Layout.SortBy,
                SortDescending = Layout.SortDescending,
                JobId = SourceJob?.JobId,
                CustomerId = SourceCustomer?.CustomerId,
                InvoiceId = SourceInvoiceId,
                ExcludeLinked = ExcludeLinked
            }, ct);
            if (request != _request || !ReferenceEquals(scope, _session.Selected) || !CanView)
            {
                return;
            }

            // Also covers a null response, which falls back to the generic message.
            if (response is not { Success: true, Data: { } result })
            {
                ErrorMessage = response?.ErrorMessage ?? "Quotes could not be loaded.";
                return;
            }

            // The selection is restored by id, so it survives a reload when the quote is still on
            // the page and is cleared otherwise.
            Guid? selected = Selected?.QuoteId;
            Items.Refresh(result.Items, (page, Search, Statuses.Key, Layout.SortBy, Layout.SortDescending, SourceJob?.JobId, SourceCustomer?.CustomerId,
                (SourceInvoiceId, ExcludeLinked)));
            Selected = Items.FirstOrDefault(quote => quote.QuoteId == selected);
            // Taken from the result, since the server decides which page was actually returned.
            _page = result.PageNumber;
            _hasMore = result.HasMore;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch
        {
            if (request == _request && CanView)
            {
                ErrorMessage = "Quotes could not be loaded. Check the connection.";
            }
        }
        finally
        {
            // An older request finishing must not end the busy state of a newer one still running.
            if (request == _request)
            {
                IsBusy = false;
                RefreshAccess();
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private void Create() =>
        Show(new(_quotes, _inventory, _customers, _session, RefreshAsync, null, SourceJob, SourceCustomer, _connection));

    [RelayCommand]
    public async Task OpenAsync(QuoteSummaryDto? quote)
    {
        if (quote == null || !CanView || IsBusy)
        {
            return;
        }

        // An already open editor for this quote is brought forward instead of fetching it again.
        QuoteEditorViewModel? existing = _editors.FirstOrDefault(editor => editor.QuoteId == quote.QuoteId);
        if (existing != null)
        {
            EditorRequested?.Invoke(existing);
            return;
        }
        OrganizationDto? scope = _session.Selected;
        IsBusy = true;
        try
        {
            CommandResponse<QuoteDto> response = await _quotes.GetAsync(new GetQuoteRequest { OrganizationId = _organizationId,
                QuoteId = quote.QuoteId });
            // Unlike LoadAsync there is no request counter here; only an organization switch or
            // lost access discards the fetched quote.
            if (!ReferenceEquals(scope, _session.Selected) || !CanView)
            {
                return;
            }

            if (response is { Success: true, Data: { } value })
            {
                Show(new(_quotes, _inventory, _customers, _session, RefreshAsync, value, null, null, _connection));
                return;
            }

            ErrorMessage = response?.ErrorMessage ?? "The quote could not be opened.";
        }
        catch
        {
            if (CanView)
            {
                ErrorMessage = "The quote could not be opened.";
            }
        }
        finally
        {
            // Setting this runs OnIsBusyChanged, which refreshes access and command state.
            IsBusy = false;
        }
    }

    private void Show(QuoteEditorViewModel editor)
    {
        _editors.Add(editor);
        EditorRequested?.Invoke(editor);
    }

    /// <summary>
    /// Removing one editor does not raise EditorsClosed; that event is raised only when all editors
    /// are discarded.
    /// </summary>
    public void CloseEditor(QuoteEditorViewModel editor) => _editors.Remove(editor);

    public void DiscardEditors(bool force = false)
    {
        // Without force, an unfinished save or load in the list or any editor keeps every editor
        // open.
        if (!force && HasPendingOperation)
        {
            return;
        }
        _editors.Clear();
        EditorsClosed?.Invoke();
    }

    public void RefreshAccess()
    {
        if (!CanView)
        {
            // Invalidates loads in flight and resets paging so nothing from the lost scope remains
            // visible.
            _request++;
            SearchChangedCommand.Cancel();
            Items.Clear();
            Selected = null;
            _page = 1;
            _hasMore = false;
            // If this changes the flag, OnIsBusyChanged runs RefreshAccess once more; the nested
            // call finds IsBusy already false and does not recurse further.
            IsBusy = false;
            // Forced because access is gone, so pending editor operations must not keep editors
            // alive.
            DiscardEditors(force: true);
        }
        foreach (QuoteEditorViewModel editor in _editors)
        {
            // Editors share the session, so their own permission-dependent state is recomputed
            // with the list's.
            editor.RefreshState();
        }
        foreach (string property in new[]
        {
            nameof(CanPrintSelected), nameof(CanSelect), nameof(CanView), nameof(CanCreate),
            nameof(CanNext), nameof(CanPrevious), nameof(HasItems), nameof(PageDisplay)
        })
        {
            OnPropertyChanged(property);
        }
        // These commands take their CanExecute from computed properties, so they must be told to
        // re-evaluate explicitly.
        CreateCommand.NotifyCanExecuteChanged();
        PreviousCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
    }

    protected override bool CanCustomize => CanView && _connection?.IsReadOnly != true;

    /// <summary>
    /// A layout change restarts at page 1, since sorting changes what each page holds.
    /// </summary>
    protected override Task RefreshLayoutPageAsync() => LoadAsync(1);

    /// <summary>
    /// Saves send both the new value and the expected stored value; values are validated with
    /// IsValid, scoped by the current session selection, and a change reloads page 1.
    /// </summary>
    protected override SavedListPreferences<QuoteListPreferencesDto> CreatePreferences() => new(
        () => _quotes.GetListPreferencesAsync(new GetQuoteListPreferencesRequest { OrganizationId = _organizationId }),
        (value, expected) => _quotes.SaveListPreferencesAsync(new SaveQuoteListPreferencesAction
        {
            OrganizationId = _organizationId,
            Preferences = value,
            ExpectedPreferences = expected
        }),
        static value => value.IsValid(), () => _session.Selected, RefreshLayoutPageAsync);

    partial void OnSelectedChanged(QuoteSummaryDto? value)
    {
        // Both depend on the selection but are computed, so they need explicit notification.
        OnPropertyChanged(nameof(CanSelect));
        OnPropertyChanged(nameof(CanPrintSelected));
    }

    partial void OnIsBusyChanged(bool value)
    {
        RefreshAccess();
        if (!value)
        {
            // Live updates that had to wait while the list was busy get their chance once it
            // becomes idle.
            _liveRefresh?.ResumeAsync();
        }
    }

}
