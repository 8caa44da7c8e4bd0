using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.Commands.Requests.Accounts;
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.Enums.Accounts;
using JobTracker.Shared.Limits;
using JobTracker.Client.Core.Services.Accounts.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;

namespace JobTracker.Client.Core.ViewModels.Accounts;

/// <summary>
/// Holds unsaved personal preference requests for exactly one organization membership.
/// </summary>
public sealed partial class PersonalPreferencesViewModel : ObservableObject, IDisposable
{
    private readonly IPersonalPreferencesClientService _service;
    private readonly OrganizationSessionStore _session;
    private readonly ConnectionAccessState? _connection;
    private PersonalPreferencesDto _saved = new();
    private PersonalPreferencesDto _display = new();
    private CancellationTokenSource? _debounce;
    private bool _loaded;
    private bool _loading;
    private bool _saving;
    private bool _applying;
    private bool _refreshPending;
    private bool _disposed;
    private int _version;

    [ObservableProperty]
    private OrganizationDto? _selectedOrganization;

    [ObservableProperty]
    private OrganizationDto? _copySource;

    [ObservableProperty]
    private decimal? _defaultDateOffsetDays = JobLimits.DefaultDateOffsetDays;

    [ObservableProperty]
    private bool _printJobCard;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Initializes the dependencies needed to manage personal preferences.
    /// </summary>
    /// <param name="service">The client service that loads and persists preferences.</param>
    /// <param name="session">The organization session state.</param>
    /// <param name="connection">The connection state whose read-only mode must prevent changes.</param>
    public PersonalPreferencesViewModel(
        IPersonalPreferencesClientService service,
        OrganizationSessionStore session,
        ConnectionAccessState? connection = null)
    {
        _service = service;
        _session = session;
        this._connection = connection;
        PendingSave = Task.CompletedTask;
        PendingLoad = Task.CompletedTask;
    }

    /// <summary>
    /// Gets the organizations the current user belongs to.
    /// </summary>
    public IReadOnlyList<OrganizationDto> Organizations => this._session.Organizations;
    /// <summary>
    /// Gets the selected organization's copyable source memberships.
    /// </summary>
    public IEnumerable<OrganizationDto> CopySources => this.Organizations.Where(item => item.OrganizationId != SelectedOrganization?.OrganizationId);
    /// <summary>
    /// Gets a value indicating whether the user belongs to at least one organization.
    /// </summary>
    public bool HasOrganizations => this.Organizations.Count > 0;
    /// <summary>
    /// Gets a value indicating whether copying is currently available for a different source organization.
    /// </summary>
    public bool CanCopy => CanChange && !IsBusy && CopySources.Any();

    /// <summary>
    /// Gets a value indicating whether a load or save operation is in progress.
    /// </summary>
    public bool IsBusy => _loading || _saving || _debounce != null;
    /// <summary>
    /// Gets a value indicating whether the user may select a different organization.
    /// </summary>
    public bool CanSelectOrganization => !IsBusy;
    /// <summary>
    /// Gets a value indicating whether the view has an error to display.
    /// </summary>
    public bool HasError => this.ErrorMessage.Length > 0;

    /// <summary>
    /// Gets a value indicating whether controls should accept edits and reset commands.
    /// </summary>
    public bool CanChange => !_disposed && _loaded && !_loading && !_saving
        && this._connection?.IsReadOnly != true
        && this.Organizations.Any(item => item.OrganizationId == SelectedOrganization?.OrganizationId);

    /// <summary>
    /// Gets the mutable display values bound to the colour controls.
    /// </summary>
    public JobDateColoursDto DateColours => _display.JobList.DateColours;
    /// <summary>
    /// Gets the publicly awaitable save operation; it controls nothing.
    /// </summary>
    public Task PendingSave { get; private set; }
    /// <summary>
    /// Gets the publicly awaitable load operation; it controls nothing.
    /// </summary>
    public Task PendingLoad { get; private set; }

    /// <summary>
    /// Refreshes organizations and starts the first preference load.
    /// </summary>
    /// <returns>A task that completes when the initial load attempt settles.</returns>
    public Task InitializeAsync()
    {
        RefreshOrganizations();
        return PendingLoad = this.LoadAsync();
    }

    /// <summary>
    /// Reconciles list choices with the current organization session.
    /// </summary>
    public void RefreshOrganizations()
    {
        OnPropertyChanged(nameof(Organizations));
        OnPropertyChanged(nameof(HasOrganizations));
        // Keeps the current choice if still a membership, else the session's selected
        // organization, else the first one; null when the user has no organizations.
        var selected = this.Organizations.FirstOrDefault(item =>
                           item.OrganizationId == SelectedOrganization?.OrganizationId)
                       ?? this.Organizations.FirstOrDefault(item =>
                           item.OrganizationId == this._session.Selected?.OrganizationId)
                       ?? this.Organizations.FirstOrDefault();

        // _applying stops the change handler from clearing saved values and starting a second load
        // when the selection is first set or keeps the same organization; a different organization
        // resets and reloads.
        _applying = SelectedOrganization == null || selected == null
            || selected.OrganizationId == SelectedOrganization.OrganizationId;
        try { SelectedOrganization = selected; }
        finally { _applying = false; }

        if (selected == null)
        {
            CancelPending();
            _loaded = false;
        }
        RefreshState();
    }

    /// <summary>
    /// Replaces the whole preference value with date-colour changes.
    /// </summary>
    /// <param name="value">Valid colours to save, or <see langword="null"/> to reset to defaults.</param>
    public void SetDateColours(JobDateColoursDto? value)
    {
        // A null value is allowed and resets colours to defaults; a non-null value must pass
        // validation or the call is ignored.
        if (!CanChange || value is not null && !value.IsValid())
            return;
        Queue(_display with { JobList = _display.JobList with { DateColours = value } });
    }
    /// <summary>
    /// Resets date colours to their default preferences.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChange))]
    private void ResetColours() => SetDateColours(null);
    /// <summary>
    /// Clears the saved window positions and sizes for this organization.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChange))]
    private void ResetWindowLayouts() => Queue(_display with { WindowLayouts = new Dictionary<DesktopWindowKind, WindowPlacementDto>() });
    private void Queue(PersonalPreferencesDto value)
    {
        // Cancels any earlier pause so only the latest edit is saved; rapid edits collapse into
        // one request 300 ms after the last one.
        CancelPending();
        _display = value;
        ErrorMessage = string.Empty;
        Status = "Saving…";
        var debounce = _debounce = new CancellationTokenSource();
        var version = _version;
        // CanChange is checked before every call to Queue, and it requires a selected organization
        // that is still a membership, so this is non-null.
        var organizationId = SelectedOrganization!.OrganizationId;
        var generation = this._connection?.Generation;
        RefreshState();
        PendingSave = SaveAfterPauseAsync(value, organizationId, generation, version, debounce);
    }

    private async Task SaveAfterPauseAsync(PersonalPreferencesDto value, Guid organizationId, long? generation, int version, CancellationTokenSource debounce)
    {
        try
        {
            await Task.Delay(300, debounce.Token);
            // Leaves _debounce set when the request is stale so the finally block, not this path,
            // decides whether to roll back.
            if (!Current(organizationId, generation, version) || this._connection?.IsReadOnly == true) return;
            _debounce = null;
            _saving = true;
            RefreshState();
            await SaveResultAsync(() => _service.SaveAsync(new SavePersonalPreferencesAction
            {
                OrganizationId = organizationId,
                Preferences = value with { Revision = _saved.Revision }
            }), organizationId, generation, version);
        }
        catch (OperationCanceledException) when (debounce.IsCancellationRequested) { }
        finally
        {
            // Only clear the field if it still holds this save's token; a newer Queue call may
            // already have replaced it, and clearing that one would mark the view idle while a
            // save is still waiting.
            if (ReferenceEquals(_debounce, debounce))
                _debounce = null;
            debounce.Dispose();
            // A pause that ended without saving (organization switched, connection changed or
            // read-only) rolls the display back to the last confirmed value, but only when no
            // newer request has taken over and no save is running.
            if (version == _version && !_saving && (!Current(organizationId, generation, version) || this._connection?.IsReadOnly == true))
            {
                _loaded = false;
                Apply(_saved);
                Status = "Not confirmed";
            }
            RefreshState();
            // A reload requested while this save was pending was deferred by LoadAsync's busy
            // check; it runs here once the view is idle.
            if (version == _version && _refreshPending && this._connection?.IsReadOnly != true && !_disposed)
                await LoadAsync(false);
        }
    }

    private bool CanCopySelected => CanCopy && CopySource is not null && CopySources.Any(item => item.OrganizationId == CopySource.OrganizationId);
    /// <summary>
    /// Copies preferences from the selected source membership.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopySelected))]
    private async Task CopyAsync()
    {
        if (!CanCopySelected) return;
        var organizationId = SelectedOrganization!.OrganizationId;
        var sourceId = CopySource!.OrganizationId;
        // Setting _saving before the await disables copy and edits until the result settles,
        // preventing a second concurrent copy.
        _saving = true;
        Status = "Saving…";
        ErrorMessage = string.Empty;
        RefreshState();
        await SaveResultAsync(() => _service.CopyAsync(new CopyPersonalPreferencesAction
        {
            OrganizationId = organizationId,
            SourceOrganizationId = sourceId,
            ExpectedRevision = _saved.Revision
        }), organizationId, this._connection?.Generation, _version);
    }
    /// <summary>
    /// Applies only a valid response for the current request and otherwise remains
    /// unconfirmed with nothing queued.
    /// </summary>
    private async Task SaveResultAsync(Func<Task<CommandResponse<PersonalPreferencesDto>>> save, Guid organizationId, long? generation, int version)
    {
        try
        {
            var response = await save();
            if (!Current(organizationId, generation, version)) return;
            if (response is { Success: true, Data: { } data } && data.IsValid())
            {
                _saved = data;
                Apply(data);
                Status = "Saved";
            }
            else
            {
                // A failed or invalid response marks the view unloaded and schedules a reload so
                // edits resume only from server state.
                ErrorMessage = response?.ErrorMessage ?? "The change could not be confirmed.";
                _loaded = false;
                _refreshPending = true;
            }
        }
        catch
        {
            if (Current(organizationId, generation, version))
            {
                ErrorMessage = "The change could not be confirmed. Nothing has been queued.";
                _loaded = false;
                _refreshPending = true;
            }
        }
        finally
        {
            _saving = false;
            // A stale response never applies its data; the display falls back to the last
            // confirmed value.
            if (!Current(organizationId, generation, version))
            {
                _loaded = false;
                Apply(_saved);
                Status = "Not confirmed";
            }
            else if (HasError)
            {
                Apply(_saved);
                Status = "Not confirmed";
            }
            RefreshState();
            // A reload is skipped while read-only; the pending flag stays set for a later load.
            if (_refreshPending && this._connection?.IsReadOnly != true && !_disposed)
                await LoadAsync(false);
        }
    }
    /// <summary>
    /// Retries loading the current organization's preferences.
    /// </summary>
    [RelayCommand]
    private Task RetryAsync() => LoadAsync();

    /// <summary>
    /// Loads the selected organization's preferences and ignores stale responses.
    /// </summary>
    /// <param name="clearError"><see langword="true"/> to clear the current displayed error when loading starts.</param>
    /// <returns>A task that completes after the current load attempt settles.</returns>
    public async Task LoadAsync(bool clearError = true)
    {
        if (_disposed)
            return;
        // While loading, saving or waiting to save, the load is only marked pending; the running
        // operation reloads when it settles, so two loads never race.
        if (IsBusy)
        {
            _refreshPending = true;
            return;
        }

        _refreshPending = false;
        var organization = SelectedOrganization;
        if (organization == null || this.Organizations.All(item => item.OrganizationId != organization.OrganizationId))
        {
            _loaded = false;
            RefreshState();
            return;
        }

        // Each load takes a fresh version, making any earlier load or save stale.
        var version = ++this._version;
        var generation = this._connection?.Generation;
        // Automatic refreshes must not make an unchanged confirmation look stale.
        var confirmedStatus = !clearError && Status == "Saved" ? "Saved" : string.Empty;
        _loading = true;
        _loaded = false;
        if (clearError) ErrorMessage = string.Empty;
        Status = "Loading…";
        RefreshState();
        try
        {
            var response = await _service.GetAsync(new GetPersonalPreferencesRequest
            {
                OrganizationId = organization.OrganizationId
            });
            if (!Current(organization.OrganizationId, generation, version))
                return;
            if (response is { Success: true, Data: { } data } && data.IsValid())
            {
                _saved = data;
                Apply(data);
                _loaded = true;
                // A load that succeeds while an earlier save error is still shown keeps reporting
                // that the change was not confirmed.
                Status = HasError ? "Not confirmed" : confirmedStatus;
            }
            else ErrorMessage = response?.ErrorMessage ?? "Preferences could not be loaded.";
        }
        catch
        {
            if (Current(organization.OrganizationId, generation, version))
                ErrorMessage = "Preferences could not be loaded. Try again when connected.";
        }
        finally
        {
            _loading = false;
            // A failed or stale load leaves no "Loading…" text behind.
            if (!_loaded) Status = string.Empty;
            RefreshState();
            // Picks up a refresh requested while this load ran, such as an outside change notice;
            // clearError is false so the current error stays visible.
            if (_refreshPending && !_disposed) await LoadAsync(false);
        }
    }
    /// <summary>
    /// Reloads preferences when an external settings change affects the selected organization.
    /// </summary>
    /// <param name="organizationId">The organization whose preferences changed externally.</param>
    /// <returns>A task that completes after any required reload settles.</returns>
    public Task InvalidateAsync(Guid organizationId) => SelectedOrganization?.OrganizationId == organizationId
        ? LoadAsync(false)
        : Task.CompletedTask;
    private void Apply(PersonalPreferencesDto value)
    {
        _display = value;
        // Property setters raise their changed handlers; _applying makes them skip queuing a save
        // for values that came from the server.
        _applying = true;
        try
        {
            DefaultDateOffsetDays = value.JobCreation.DefaultDateOffsetDays;
            PrintJobCard = value.JobCreation.PrintJobCard;
            OnPropertyChanged(nameof(DateColours));
        }
        finally { _applying = false; }
    }
    /// <summary>
    /// A result counts only if nothing newer started (version), the connection generation is
    /// unchanged, the same organization is still selected and the user still belongs to it; any
    /// mismatch means the response is stale and must not touch the UI.
    /// </summary>
    private bool Current(Guid organizationId, long? generation, int version) =>
        !_disposed && version == _version && generation == this._connection?.Generation
        && SelectedOrganization?.OrganizationId == organizationId
        && Organizations.Any(item => item.OrganizationId == organizationId);
    private void CancelPending()
    {
        // Bumping the version invalidates every in-flight load or save captured before this point,
        // so their late responses fail Current and are dropped.
        ++_version;
        var debounce = _debounce;
        _debounce = null;
        debounce?.Cancel();
    }
    private void RefreshState()
    {
        // Refresh every command-availability query as one coherent unit.
        foreach (var property in new[] { nameof(IsBusy), nameof(CanChange), nameof(CanSelectOrganization), nameof(CanCopy), nameof(CopySources) })
            OnPropertyChanged(property);
        CopyCommand.NotifyCanExecuteChanged();
        ResetColoursCommand.NotifyCanExecuteChanged();
        ResetWindowLayoutsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Cancels pending work and prevents late load or save responses from changing the UI.
    /// </summary>
    public void Dispose()
    {
        // Set before cancelling so the cancelled save's finally block sees the view as disposed
        // and neither reloads nor applies anything.
        _disposed = true;
        CancelPending();
    }

    partial void OnSelectedOrganizationChanged(OrganizationDto? value)
    {
        // Reconciliation in RefreshOrganizations that keeps the same organization sets the selection
        // with _applying on, so it does not reset or reload.
        if (_applying)
            return;
        CancelPending();
        CopySource = null;
        _loaded = false;
        // Clears the previous organization's values so they are never shown or saved under the new
        // one while its load runs.
        _saved = new PersonalPreferencesDto();
        Apply(_saved);
        RefreshState();
        PendingLoad = this.LoadAsync();
    }
    partial void OnCopySourceChanged(OrganizationDto? value) => CopyCommand.NotifyCanExecuteChanged();
    partial void OnDefaultDateOffsetDaysChanged(decimal? value)
    {
        if (_applying || !CanChange)
            return;
        // Accepts only whole numbers from 0 to 365; for example 7 is queued, while 7.5, -1 or an
        // empty field show an error and queue nothing.
        if (value is not { } days || days < 0
            || days > JobLimits.MaximumDateOffsetDays || days != decimal.Truncate(days))
        {
            Status = string.Empty;
            ErrorMessage = "Enter a whole number from 0 to 365.";
            return;
        }
        // The cast is safe because the value was checked to be a whole number within 0 to 365.
        Queue(_display with { JobCreation = _display.JobCreation with { DefaultDateOffsetDays = (int)value } });
    }
    partial void OnPrintJobCardChanged(bool value)
    {
        if (!_applying && CanChange)
            Queue(_display with { JobCreation = _display.JobCreation with { PrintJobCard = value } });
    }
}
