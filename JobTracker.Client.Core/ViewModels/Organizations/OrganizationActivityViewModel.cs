/*
 * Loads a paged, filterable, sortable activity history for the organisation selected at
 * construction, but only while the session still grants the activity view permission. Search,
 * filter and sort changes go through FilterChanged, which resets to page 1 and runs a 250 ms
 * debounced load. Paging, refresh, initialise and live refresh call LoadAsync directly. Every load
 * takes a new generation from _request and drops its result if a newer request started, the
 * selected session object changed, or permission was lost. RefreshAccess wipes all loaded data
 * once permission is gone.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Commands.Requests.Organizations;

namespace JobTracker.Client.Core.ViewModels.Organizations;

/// <summary>Read-only, permission-gated history of organisation grants and boundary changes.</summary>
public sealed partial class OrganizationActivityViewModel : ObservableObject
{
    private const int PageSize = 50;
    private readonly OrganizationSessionStore _organizationSession;
    private readonly IOrganizationsClientService _organizations;
    private readonly Guid _organizationId;
    private bool _initialized;
    /// <summary>
    /// Generation counter incremented by every load, filter reset and access wipe; a load only
    /// applies results while its captured value still matches.
    /// </summary>
    private int _request;
    private Services.Networking.LiveRefresh? _liveRefresh;

    /// <summary>
    /// False when no organisation is selected, a different one is selected, or the permission
    /// snapshot is null.
    /// </summary>
    private bool CanView => _organizationSession.Selected?.OrganizationId == _organizationId &&
                            (_organizationSession.Selected.PermissionSnapshot?.Can("organisation.activity.view") ?? false);

    /// <summary>
    /// Created lazily on first use; it is given a not-busy check, a reload of the current page and
    /// a callback that sets the connection error text.
    /// </summary>
    public Task RefreshLiveAsync() => (_liveRefresh ??= new Services.Networking.LiveRefresh(
        () => !IsBusy, () => LoadAsync(PageNumber),
        () => { ErrorMessage = "Activity could not be updated. Check the connection."; }))
        .RequestAsync();

    public ViewModels.Filters.CheckedSelection<Guid> People { get; }
    public ViewModels.Filters.CheckedSelection<string> Permissions { get; }
    /// <summary>
    /// The default sort is Date, newest first; SetSort with a null column returns to this.
    /// </summary>
    private Shared.DTOs.Accounts.DirectoryColumn _sort = Shared.DTOs.Accounts.DirectoryColumn.Date;
    private bool _descending = true;

    public WorkspaceRows<OrganizationActivityEntryViewModel, Guid> Entries { get; }
        = WorkspaceRows<OrganizationActivityEntryViewModel, Guid>.ForHistory(entry => entry.OrganizationActivityId);

    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private int _pageNumber = 1;
    [ObservableProperty] private int _pageCount;
    [ObservableProperty] private long _totalCount;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public OrganizationActivityViewModel(
        OrganizationSessionStore organizationSession,
        IOrganizationsClientService organizations)
    {
        _organizationSession = organizationSession;
        _organizations = organizations;
        // Captured once, so switching organisations later makes CanView false for this instance
        // rather than retargeting it.
        _organizationId = organizationSession.Selected?.OrganizationId ?? Guid.Empty;
        // Both filters start with no options; each selection change goes through FilterChanged.
        People = new ViewModels.Filters.CheckedSelection<Guid>([], FilterChanged);
        Permissions = new ViewModels.Filters.CheckedSelection<string>([], FilterChanged);
    }

    partial void OnSearchChanged(string value) => FilterChanged();

    partial void OnTotalCountChanged(long value) => OnPropertyChanged(nameof(CountDisplay));

    partial void OnIsBusyChanged(bool value)
    {
        // When a load finishes, live refresh is resumed; the returned task is not awaited.
        if (!value && _liveRefresh is not null) _liveRefresh.ResumeAsync();
    }

    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(ShowEmpty));

    /// <summary>
    /// N0 groups digits by the current culture, so 1234 shows as "1,234 matching changes" in
    /// English cultures.
    /// </summary>
    public string CountDisplay => TotalCount == 1 ? "1 matching change" : $"{TotalCount:N0} matching changes";
    /// <summary>
    /// A null column ignores the descending argument: SetSort(null, false) gives Date descending.
    /// Nothing reloads when both values are unchanged.
    /// </summary>
    public void SetSort(Shared.DTOs.Accounts.DirectoryColumn? column, bool descending)
    {
        var next = column ?? Shared.DTOs.Accounts.DirectoryColumn.Date;
        var direction = column is null || descending;
        if (next == _sort && direction == _descending) return;
        _sort = next;
        _descending = direction;
        FilterChanged();
    }

    /// <summary>
    /// Bumping _request first makes any in-flight LoadAsync discard its response. The rows and
    /// counts are then cleared and IsBusy is shown straight away, before the debounce delay ends.
    /// </summary>
    private void FilterChanged()
    {
        if (!CanView) return;
        _request++;
        Entries.Clear();
        TotalCount = PageCount = 0;
        OnPropertyChanged(nameof(HasEntries));
        PageNumber = 1;
        IsBusy = true;
        RefreshNavigationState();
        // Executions may overlap, so the pending debounce is cancelled and a new one is started
        // without waiting for the old one.
        FilterCommand.Cancel();
        _ = FilterCommand.ExecuteAsync(null);
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task FilterAsync(CancellationToken ct)
    {
        try
        {
            // Each keystroke or filter change cancels the previous delay, so only the last change
            // within 250 ms reaches LoadAsync.
            await Task.Delay(250, ct);
            // Once the delay has passed, the token is not passed on; a superseded load is dropped
            // by the generation check instead.
            await LoadAsync(1);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>Closes stale server data after a live permission change removes this page.</summary>
    public void RefreshAccess()
    {
        // Nothing happens while access remains. Otherwise _initialized is cleared so a later
        // InitializeAsync loads again.
        if (CanView) return;
        _request++;
        FilterCommand.Cancel();
        _initialized = false;
        Entries.Clear();
        People.ReplaceOptions([]);
        Permissions.ReplaceOptions([]);
        People.SelectAll(true);
        Permissions.SelectAll(true);
        TotalCount = PageCount = 0;
        PageNumber = 1;
        ErrorMessage = string.Empty;
        IsBusy = false;
        OnPropertyChanged(nameof(HasEntries));
        RefreshNavigationState();
    }

    public bool HasEntries => Entries.Count > 0;
    /// <summary>
    /// The empty state shows only when nothing is loading, there are no rows and no error is
    /// displayed.
    /// </summary>
    public bool ShowEmpty => !IsBusy && !HasEntries && string.IsNullOrEmpty(ErrorMessage);
    public bool CanGoPrevious => PageNumber > 1 && !IsBusy;
    public bool CanGoNext => PageNumber < PageCount && !IsBusy;
    public string PageDisplay => PageCount == 0 ? "No activity" : $"Page {PageNumber} of {PageCount}";

    /// <summary>
    /// _initialized is set only after a successful page, so a failed first load is retried on the
    /// next call.
    /// </summary>
    public Task InitializeAsync() => _initialized ? Task.CompletedTask : LoadAsync(1);

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync(PageNumber);

    [RelayCommand]
    private Task PreviousPageAsync() => CanGoPrevious ? LoadAsync(PageNumber - 1) : Task.CompletedTask;

    [RelayCommand]
    private Task NextPageAsync() => CanGoNext ? LoadAsync(PageNumber + 1) : Task.CompletedTask;

    private async Task LoadAsync(int pageNumber)
    {
        if (!CanView)
        {
            RefreshAccess();
            return;
        }
        var generation = ++_request;
        // The session object is kept so that a switch during the await is detected by reference,
        // even if the identifier matches.
        var scope = _organizationSession.Selected;
        IsBusy = true;
        ErrorMessage = string.Empty;
        RefreshNavigationState();
        try
        {
            var request = new GetOrganizationActivityRequest
            {
                OrganizationId = _organizationId,
                PageNumber = pageNumber,
                PageSize = PageSize,
                Search = Search.Trim(),
                ActorAccountIds = People.FilterValues,
                PermissionKeys = Permissions.FilterValues,
                SortBy = _sort,
                Descending = _descending,
            };
            var response = await _organizations.GetActivityAsync(request);
            // Stale, switched or no-longer-permitted responses are dropped without touching state;
            // the newer request owns IsBusy.
            if (generation != _request || !ReferenceEquals(scope, _organizationSession.Selected) || !CanView) return;
            // On failure the rows are cleared and the server's message is shown, or a fallback
            // when it is blank.
            if (!response.Success || response.Data is null)
            {
                Entries.Clear();
                PageCount = 0;
                TotalCount = 0;
                OnPropertyChanged(nameof(HasEntries));
                ErrorMessage = string.IsNullOrWhiteSpace(response.ErrorMessage)
                    ? "Organisation activity could not be loaded."
                    : response.ErrorMessage;
                return;
            }
            UpdateFilters(response.Data);

            // Checked again after the filter options are replaced; if _request has moved on
            // meanwhile, the newer load owns the rows.
            if (generation != _request) return;
            Entries.Refresh(response.Data.Items.Select(entry => new OrganizationActivityEntryViewModel(entry)),
                response.Data.PageNumber);
            // The page number comes from the response, which may differ from the one requested.
            PageNumber = response.Data.PageNumber;
            PageCount = response.Data.PageCount;
            TotalCount = response.Data.TotalCount;
            _initialized = true;
            OnPropertyChanged(nameof(HasEntries));
            OnPropertyChanged(nameof(PageDisplay));
        }
        catch
        {
            // Any exception shows the connection message but keeps the rows already on screen.
            if (generation != _request || !CanView) return;
            ErrorMessage = "JobTracker could not reach the server. Check the connection and try again.";
        }
        finally
        {
            // Only the latest request clears busy, so a superseded call cannot end the spinner of
            // the one that replaced it.
            if (generation == _request)
            {
                IsBusy = false;
                RefreshNavigationState();
            }
        }
    }

    /// <summary>Applies the filter options returned with the current page.</summary>
    private void UpdateFilters(Shared.DTOs.Organizations.OrganizationActivityPageDto page)
    {
        // Names are compared case-insensitively in the current culture. Two people whose names
        // differ only by case are both labelled with the first 8 hex digits of their account
        // identifier.
        var duplicateNames = page.People
            .GroupBy(p => p.DisplayName, System.StringComparer.CurrentCultureIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(System.StringComparer.CurrentCultureIgnoreCase);
        People.ReplaceOptions(page.People
            .Select(person => new ValueTuple<Guid, string>(
                person.AccountId,
                duplicateNames.Contains(person.DisplayName)
                    ? $"{person.DisplayName} ({person.AccountId.ToString("N")[..8]})"
                    : person.DisplayName)));
        // An empty permission key is kept as a filter value but labelled "No recorded permission".
        Permissions.ReplaceOptions(page.Permissions
            .Select(key => new ValueTuple<string, string>(key, key.Length == 0 ? "No recorded permission" : key)));
    }

    /// <summary>
    /// These computed properties depend on IsBusy and paging, which have no change handlers of
    /// their own for them.
    /// </summary>
    private void RefreshNavigationState()
    {
        OnPropertyChanged(nameof(ShowEmpty));
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(PageDisplay));
    }
}
