/*
 * Backs a paged, filterable catalogue list for one organisation and tracks the item editors opened
 * from it. Every list load goes through LoadAsync. It builds a query from the search text, the
 * three checked filter selections and the saved sort, and it drops any response made stale by a
 * newer request, an organisation switch or lost view permission. Filter and search changes lead to
 * page-one reloads; search changes go through a 300 ms cancellable debounce. Each change of IsBusy
 * re-runs RefreshAccess, which clears all state once viewing is no longer allowed.
 */
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.Commands.Requests.Inventory;
using JobTracker.Shared.Preferences;
using JobTracker.Shared.Enums.Inventory;

namespace JobTracker.Client.Core.ViewModels.Inventory;

public sealed partial class InventoryViewModel : ObservableObject
{
    /// <summary>
    /// Open editors; lookups by ItemId let a second open of the same item reuse its editor instead
    /// of creating another.
    /// </summary>
    private readonly List<CatalogueEditorViewModel> _editors = [];
    private readonly IInventoryClientService _inventory; private readonly OrganizationSessionStore _session;
    /// <summary>
    /// The organisation id is fixed at construction, so switching the session to another
    /// organisation makes CanView false for this instance.
    /// </summary>
    private readonly ConnectionAccessState? _connection; private readonly Guid _organizationId; private readonly LiveRefresh _live;
    private Filters.CheckedSelection<bool>? _archiveChoices;
    private Filters.CheckedSelection<CatalogueItemKind>? _kindChoices;
    private Filters.CheckedSelection<InventoryStockFilter>? _stockChoices;
    /// <summary>
    /// Each selection is created on first use and calls RefreshFilters whenever its checked values
    /// change.
    /// </summary>
    public Filters.CheckedSelection<bool> ArchiveChoices => _archiveChoices ??= Filters.DirectorySelections.Archive(RefreshFilters);
    public Filters.CheckedSelection<CatalogueItemKind> KindChoices => _kindChoices ??= new(
        [(CatalogueItemKind.StockedProduct, "Stocked products"), (CatalogueItemKind.NonStockProduct, "Non-stock products"),
         (CatalogueItemKind.Service, "Services")], RefreshFilters);
    public Filters.CheckedSelection<InventoryStockFilter> StockChoices => _stockChoices ??= new(
        [(InventoryStockFilter.Available, "Available"), (InventoryStockFilter.LowStock, "Low stock"),
         (InventoryStockFilter.OutOfStock, "Out of stock"), (InventoryStockFilter.Untracked, "Stock not tracked")],
        RefreshFilters);
    /// <summary>
    /// _request counts loads: each LoadAsync takes the next number, and only the latest number may
    /// apply results or clear IsBusy. _applyingFilters suppresses RefreshFilters while several
    /// selections are set together.
    /// </summary>
    private InventorySettingsDto? _settings; private int _request, _page = 1; private bool _hasMore, _applyingFilters;
    public WorkspaceRows<CatalogueRowViewModel, Guid> Items { get; } = new(row => row.Item.ItemId);
    [ObservableProperty] private string _search = string.Empty;
    /// <summary>
    /// Index-style filters that map onto the checked selections in the On…Changed handlers at the
    /// end of the class.
    /// </summary>
    [ObservableProperty] private int _statusFilter;
    [ObservableProperty] private int _kindFilter;
    [ObservableProperty] private int _stockFilter;
    [ObservableProperty] private CatalogueRowViewModel? _selected;
    [ObservableProperty]
    private bool _isBusy; [ObservableProperty] private string _errorMessage = string.Empty;
    private SavedListPreferences<InventoryListPreferencesDto>? _preferences;
    /// <summary>
    /// Falls back to default tax settings until settings have loaded; rows are built with this
    /// value.
    /// </summary>
    public JobTracker.Shared.DTOs.Inventory.SalesTaxSettingsDto SalesTax => _settings?.Tax ?? new();
    public event Action<CatalogueEditorViewModel>? EditorRequested; public event Action? EditorsClosed;
    /// <summary>
    /// A null selected scope compares unequal to the stored id, so with no organisation selected
    /// this is false.
    /// </summary>
    public bool CanView { get { var scope = _session.Selected; return scope?.OrganizationId == _organizationId && (scope.PermissionSnapshot?.Can("inventory.view") ?? false); } }
    /// <summary>
    /// The null-forgiving Selected is reached only after CanView is true, which requires a non-null
    /// scope.
    /// </summary>
    public bool CanCreate => CanView && !IsBusy && _connection?.IsReadOnly != true && (_session.Selected!.PermissionSnapshot?.Can("inventory.create") ?? false);
    /// <summary>
    /// Only loaded settings with Revision 0 count as needing setup; null settings do not.
    /// </summary>
    public bool NeedsSetup => _settings is { Revision: 0 }; public bool HasItems => Items.Count > 0;
    public bool HasUnsavedChanges => _editors.Any(editor => editor.HasUnsavedChanges);
    public bool HasPendingOperation => IsBusy || _editors.Any(editor => editor.HasPendingOperation);
    public bool CanPrevious => !IsBusy && _page > 1; public bool CanNext => !IsBusy && _hasMore;
    public string PageDisplay => $"Page {_page}"; public string EmptyMessage => IsBusy ? "Loading inventory…" : "No catalogue items found.";
    public InventoryViewModel(IInventoryClientService inventory, OrganizationSessionStore session, ConnectionAccessState? connection = null)
    { _inventory = inventory; _session = session; _connection = connection; _organizationId = session.Selected?.OrganizationId ?? Guid.Empty;
      // The live refresher is gated by !IsBusy, which is why every path that clears IsBusy also
      // calls ResumeAsync.
      _live = new LiveRefresh(() => !IsBusy, ReadLiveAsync, () => { ErrorMessage = "Inventory updates could not be loaded."; }); }
    /// <summary>
    /// Preferences load first because LoadAsync reads the sort from Layout, and settings before
    /// items because rows are built with SalesTax.
    /// </summary>
    public async Task InitializeAsync() { await Preferences.LoadAsync(); await LoadSettingsAsync(); await LoadAsync(1); }
    private async Task LoadSettingsAsync()
    {
        // The scope is captured before the await so a response that arrives after an organisation
        // switch is ignored.
        var scope = _session.Selected; if (!CanView) return;
        try
        {
            var response = await _inventory.GetSettingsAsync(new() { OrganizationId = _organizationId });
            if (scope == _session.Selected && CanView && response?.Success == true && response.Data is { } settings)
            { _settings = settings; OnPropertyChanged(nameof(SalesTax)); }
        }
        catch { ErrorMessage = "Inventory settings could not be loaded."; }
        // Runs even after a failure so NeedsSetup and the other access properties are
        // re-announced.
        RefreshAccess();
    }
    [RelayCommand] private async Task CreateAsync()
    {
        // Settings are reloaded to get the current revision, then access is checked again because
        // that reload can change it.
        if (!CanCreate) return; await LoadSettingsAsync(); if (!CanCreate) return;
        if (_settings is not { Revision: > 0 }) { ErrorMessage = "Choose a currency in Organisation settings → Pricing and inventory first."; return; }
        Show(new CatalogueEditorViewModel(_inventory, _session, RefreshLiveAsync, _settings, connection: _connection));
    }
    [RelayCommand] public async Task OpenAsync(CatalogueRowViewModel? row)
    {
        if (row is null || !CanView || IsBusy) return;
        // If the item is already open, its editor is raised again instead of being fetched and
        // opened twice.
        if (_editors.FirstOrDefault(editor => editor.ItemId == row.Item.ItemId) is { } open) { EditorRequested?.Invoke(open); return; }
        IsBusy = true; ErrorMessage = string.Empty; var scope = _session.Selected;
        try
        {
            var item = row.Item;
            // In read-only mode the row's list data is used as-is; otherwise the full saved item
            // is fetched first.
            if (_connection?.IsReadOnly != true)
            {
                var detail = await _inventory.GetAsync(new() { OrganizationId = _organizationId, ItemId = item.ItemId });
                if (scope != _session.Selected || !CanView) return;
                if (detail?.Success != true || detail.Data is not { } saved) { ErrorMessage = detail!.ErrorMessage ?? "The item could not be opened."; return; }
                item = saved;
            }
            Show(new CatalogueEditorViewModel(_inventory, _session, RefreshLiveAsync, _settings ?? new(), item, _connection));
        }
        catch { ErrorMessage = "The item could not be opened. Check the connection."; }
        finally { IsBusy = false; await _live.ResumeAsync(); }
    }
    private void Show(CatalogueEditorViewModel editor) { _editors.Add(editor); EditorRequested?.Invoke(editor); }
    public bool CanChange(string permission) => CanView && !IsBusy && _connection?.IsReadOnly != true && (_session.Selected!.PermissionSnapshot?.Can(permission) ?? false);
    /// <summary>
    /// Opens (or reuses) the item's editor, then puts that editor into edit mode; archived items
    /// are skipped.
    /// </summary>
    public async Task EditAsync(CatalogueRowViewModel row) { if (CanChange("inventory.edit") && !row.Item.IsArchived) { await OpenAsync(row); _editors.FirstOrDefault(editor => editor.ItemId == row.Item.ItemId)?.BeginEditCommand.Execute(null); } }
    public async Task SetArchivedAsync(CatalogueRowViewModel row)
    {
        // The permission depends on direction: archived items need restore, active ones need
        // archive.
        if (!CanChange(row.Item.IsArchived ? "inventory.restore" : "inventory.archive")) return;
        var scope = _session.Selected; IsBusy = true; ErrorMessage = string.Empty;
        try
        {
            // ExpectedRevision carries the row's revision so the service can compare it with the
            // saved item.
            var response = await _inventory.SetArchivedAsync(new() { OrganizationId = _organizationId, ItemId = row.Item.ItemId, ExpectedRevision = row.Item.Revision, Archived = !row.Item.IsArchived });
            if (scope != _session.Selected || !CanView) return;
            if (!response.Success) { ErrorMessage = response.ErrorMessage ?? "The status change was not saved."; return; }
            // On success the list and all open editors reload through the live refresher.
            await RefreshLiveAsync();
        }
        catch { ErrorMessage = "The status change could not be confirmed. Reconnect to check the saved item."; }
        finally { IsBusy = false; await _live.ResumeAsync(); }
    }
    public void CloseEditor(CatalogueEditorViewModel editor) => _editors.Remove(editor);
    /// <summary>
    /// Without force, this does nothing while any load or editor operation is pending;
    /// RefreshAccess forces it when view access is lost.
    /// </summary>
    public void DiscardEditors(bool force = false) { if (!force && HasPendingOperation) return; _editors.Clear(); EditorsClosed?.Invoke(); }
    public Task RefreshLiveAsync() => _live.RequestAsync();
    private async Task ReadLiveAsync()
    { await LoadSettingsAsync(); await LoadAsync(_page);
      // Iterates a snapshot because editors may be closed or discarded during the awaits.
      foreach (var editor in _editors.ToArray()) await editor.RefreshLiveAsync(); }
    private void RefreshFilters()
    { if (_applyingFilters) return; SearchChangedCommand.Cancel(); _ = LoadAsync(1); }

    /// <summary>
    /// Apply a stock filter requested by the dashboard and load the corresponding catalogue page.
    /// </summary>
    public Task ShowDashboardSectionAsync(InventoryStockFilter filter)
    {
        // Enum.IsDefined rejects integer values cast to the enum that are not named members.
        if (!CanView || !Enum.IsDefined(filter)) return Task.CompletedTask;
        // Make the requested page authoritative if its debounce has not completed yet.
        SearchChangedCommand.Cancel();
        // Blocks RefreshFilters and the search debounce so the five assignments below trigger a
        // single load at the end.
        _applyingFilters = true;
        try
        {
            Search = string.Empty;
            StatusFilter = 0;
            KindFilter = 0;
            StockFilter = (int)filter;
            ArchiveChoices.Select(false);
            KindChoices.SelectAll();
            // Called directly because the generated setter skips the handler when StockFilter
            // already held this value.
            OnStockFilterChanged((int)filter);
        }
        finally { _applyingFilters = false; }
        return LoadAsync(1);
    }
    /// <summary>
    /// Concurrent executions let a new keystroke start its own delay while the previous one is
    /// being cancelled.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)] private async Task SearchChangedAsync(CancellationToken ct)
    { try { await Task.Delay(300, ct); await LoadAsync(1, ct); } catch (OperationCanceledException) { } }
    /// <summary>
    /// Enabled only when CanPrevious holds: not busy and past page 1. NextAsync likewise needs the
    /// server's HasMore.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrevious))] private Task PreviousAsync() => LoadAsync(_page - 1);
    [RelayCommand(CanExecute = nameof(CanNext))] private Task NextAsync() => LoadAsync(_page + 1);
    private async Task LoadAsync(int page, CancellationToken ct = default)
    {
        if (!CanView) { RefreshAccess(); return; }
        // Capture the request number and scope so the checks after the await can tell whether this
        // response still applies.
        var request = ++_request; var scope = _session.Selected; IsBusy = true; ErrorMessage = string.Empty;
        try
        {
            var query = new GetCatalogueRequest { OrganizationId = _organizationId,
                Search = Search, PageNumber = page, SortBy= Layout.SortBy, SortDescending= Layout.SortDescending };
            // One checked stock level is sent as the single StockFilter; StockLevels is null when
            // all are checked and no stock restriction applies.
            query.StockFilter = StockChoices.Count == 1 ? StockChoices.Values[0] : InventoryStockFilter.All;
            query.StockLevels = StockChoices.AllChecked ? null : StockChoices.Values;
            // Archived is sent only when exactly one of active or archived is checked; otherwise
            // it is null.
            query.Archived = ArchiveChoices.Count == 1 ? ArchiveChoices.Values[0] : null;
            query.Kinds = ArchiveChoices.Count == 0 ? Array.Empty<CatalogueItemKind>() : KindChoices.AllChecked ? null : KindChoices.Values;
            var response = await _inventory.GetPageAsync(query, ct);
            if (request != _request || scope != _session.Selected || !CanView) return;
            if (response?.Success != true || response.Data is not { } data)
            { ErrorMessage = response!.ErrorMessage ?? "Inventory could not be loaded."; return; }
            // If a later page comes back empty, for example page 3 after its last item was
            // archived, page 2 is loaded instead. That inner call takes a newer request number, so
            // this call's finally leaves IsBusy to it.
            if (page > 1 && data.Items.Count == 0) { await LoadAsync(page - 1, ct); return; }
            // The selection is kept across reloads by ItemId, and becomes null if the item is no
            // longer on the page.
            var selected = Selected?.Item.ItemId;
            Items.Refresh(data.Items.Select(item => new CatalogueRowViewModel(item, SalesTax)),
                (page, Search, ArchiveChoices.Key, KindChoices.Key, StockChoices.Key, Layout.SortBy, Layout.SortDescending));
            Selected = Items.FirstOrDefault(row => row.Item.ItemId == selected); _page = data.PageNumber; _hasMore = data.HasMore;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch { if (request == _request) ErrorMessage = "Inventory could not be loaded. Check the connection."; }
        finally { if (request == _request) { IsBusy = false; RefreshAccess(); await _live.ResumeAsync(); } }
    }
    public void RefreshAccess()
    {
        // When viewing is no longer allowed: advance _request to invalidate in-flight loads, then
        // clear rows, settings and editors.
        if (!CanView) { _request++; SearchChangedCommand.Cancel(); Items.Clear(); Selected = null; _settings = null; DiscardEditors(force: true); }
        foreach (var editor in _editors) editor.RefreshState();
        // These properties derive from IsBusy, session scope or paging state, so all are
        // re-announced together.
        foreach (var property in new[] { nameof(CanView), nameof(CanCreate), nameof(NeedsSetup), nameof(HasItems), nameof(CanPrevious), nameof(CanNext), nameof(PageDisplay), nameof(EmptyMessage) }) OnPropertyChanged(property);
        PreviousCommand.NotifyCanExecuteChanged(); NextCommand.NotifyCanExecuteChanged();
    }
    private SavedListPreferences<InventoryListPreferencesDto> Preferences
    {
        get
        {
            if (_preferences is not null) return _preferences;
            // Loads and saves go through the inventory service for this organisation. The save
            // passes the expected previous preferences along with the new value, and LoadAsync(1)
            // is handed over as the reload callback.
            _preferences = new(() => _inventory.GetListPreferencesAsync(new() { OrganizationId = _organizationId }, CancellationToken.None),
                (value, expected) => _inventory.SaveListPreferencesAsync(new() { OrganizationId = _organizationId, Preferences = value, ExpectedPreferences = expected }, CancellationToken.None),
                value => value.IsValid(), () => _session.Selected, () => LoadAsync(1));
            // Any preference change re-announces the layout-bound properties.
            _preferences.Changed += _ => { OnPropertyChanged(nameof(Layout)); OnPropertyChanged(nameof(LayoutError)); OnPropertyChanged(nameof(HasLayoutError)); };
            return _preferences;
        }
    }
    public InventoryListPreferencesDto Layout => Preferences.Value;
    public string LayoutError => Preferences.Error;
    public bool HasLayoutError => !string.IsNullOrEmpty(LayoutError);
    public IAsyncRelayCommand SyncLayoutCommand => Preferences.SaveCommand;
    public IAsyncRelayCommand RetryLayoutCommand => Preferences.RetryCommand;
    private bool CanCustomize => CanView && _connection?.IsReadOnly != true;
    public Task RefreshPreferencesAsync() => Preferences.InvalidateAsync();
    public void SortBy(InventoryListColumn column)
    { if (!CanCustomize || !Enum.IsDefined(column)) return; Preferences.Change(Layout with { SortBy = column, SortDescending = Layout.SortBy == column && !Layout.SortDescending }); RefreshFilters(); }
    public void SetColumnOrder(IEnumerable<InventoryListColumn> columns)
    {
        var order = columns.ToArray(); var updated = Layout with { ColumnOrder = order };
        // Saved only if the new order is valid and differs from the stored one.
        if (CanCustomize && updated.IsValid() && !Layout.ColumnOrder.SequenceEqual(order)) Preferences.Change(updated);
    }
    /// <summary>Shows or hides one column; hiding the last visible column is ignored.</summary>
    public void SetColumnVisible(InventoryListColumn column, bool visible)
    {
        // Showing appends the column at the end, and Distinct keeps an already-visible column from
        // being duplicated.
        var shown = visible ? Layout.VisibleColumns.Append(column).Distinct().ToArray() : Layout.VisibleColumns.Where(item => item != column).ToArray();
        var updated = Layout with { VisibleColumns = shown };
        if (CanCustomize && shown.Length > 0 && updated.IsValid() && !Layout.VisibleColumns.SequenceEqual(shown)) Preferences.Change(updated);
    }
    [RelayCommand] private void ResetLayout()
    { if (CanCustomize) { Preferences.Change(new()); RefreshFilters(); } }
    public void SetColumnWidths(IReadOnlyDictionary<InventoryListColumn, double> widths)
    {
        // Nothing is saved when every incoming width, rounded to one decimal, already matches the
        // stored one; for example, 120.04 matches a stored 120.
        if (!CanCustomize || !JobTracker.Shared.Preferences.ListColumnWidths.IsValid(widths) || widths.All(pair =>
            Layout.ColumnWidths.TryGetValue(pair.Key, out var width) && width == Math.Round(pair.Value, 1)))
            return;
        // Merge combines the new widths with the stored ones, so a single dragged column can be
        // saved.
        Preferences.Change(Layout with { ColumnWidths = JobTracker.Shared.Preferences.ListColumnWidths.Merge(Layout.ColumnWidths, widths) });
    }
    [RelayCommand] private void ResetColumnWidths()
    {
        // Skipped when no custom widths are stored, so a reset with nothing to clear saves
        // nothing.
        if (CanCustomize && Layout.ColumnWidths.Count > 0) Preferences.Change(Layout with { ColumnWidths = new() });
    }
    /// <summary>
    /// Advancing _request invalidates any load in flight before the debounce starts, and the cancel
    /// restarts the 300 ms wait on each keystroke.
    /// </summary>
    partial void OnSearchChanged(string value) { if (_applyingFilters) return; SearchChangedCommand.Cancel(); _request++; SearchChangedCommand.ExecuteAsync(null); }
    /// <summary>
    /// 0 checks only active items, 1 only archived ones, and 2 checks both.
    /// </summary>
    partial void OnStatusFilterChanged(int value) { if (value == 2) ArchiveChoices.SelectAll(); else ArchiveChoices.Select(value == 1); }
    /// <summary>
    /// 0 checks every kind; other values are offset by one from CatalogueItemKind, so 1 selects the
    /// first kind.
    /// </summary>
    partial void OnKindFilterChanged(int value) { if (value == 0) KindChoices.SelectAll(); else KindChoices.Select((CatalogueItemKind)(value - 1)); }
    partial void OnStockFilterChanged(int value) { if (value == 0) StockChoices.SelectAll(); else StockChoices.Select((InventoryStockFilter)value); }
    /// <summary>
    /// Busy state feeds CanCreate, paging, EmptyMessage and editor state, so each change re-runs
    /// RefreshAccess.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        RefreshAccess();
    }
}
