/*
 * Backs a window that either signs off a job as completed (work done, performer, item checks and
 * stock used) or only records which items have been returned. Load fills Items from a job and
 * stores a JSON signature of the draft as the baseline, and IsDirty compares the current signature
 * against it. Every edit goes through RefreshState, which re-raises the derived properties and the
 * command CanExecute states. Saves send the job's revision as ExpectedRevision; a conflict sets
 * HasRemoteChanges, which blocks saving until a newer job is loaded. Each async call captures the
 * selected organization session and drops its result if the selection changed while awaiting.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Jobs.Items;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Enums.Jobs;
using JobTracker.Shared.Limits;

namespace JobTracker.Client.Core.ViewModels.Jobs;

public sealed partial class JobCompletionViewModel : ObservableObject
{
    private readonly IJobsClientService _jobs;
    private readonly OrganizationSessionStore _session;
    private readonly Func<JobDto, Task> _onSaved;
    private JobDto _job;
    /// <summary>
    /// Version 7 id sent as CompletionId; it survives repeated save attempts and is replaced only
    /// in UseLatestAsync after a reload.
    /// </summary>
    private Guid _completionId = Guid.CreateVersion7();
    /// <summary>
    /// The current user's name and account, used as the default performer and restored whenever
    /// "jobs.complete.others" is not granted.
    /// </summary>
    private readonly string _selfName;
    private readonly Guid? _selfAccountId;
    private Guid? _performedByAccountId;
    /// <summary>
    /// True only inside SetPerformer, so OnPerformedByChanged keeps the chosen account id instead
    /// of clearing it.
    /// </summary>
    private bool _selectingPerformer;
    /// <summary>
    /// Signature captured at the last load, save or clean stock load; IsDirty compares against it.
    /// </summary>
    private string _baseline = string.Empty;
    /// <summary>
    /// While true, RefreshState does nothing and IsDirty reports false, so bulk changes raise one
    /// notification at the end.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set by Observe when a newer revision is archived while a draft is kept; cleared again by
    /// Load.
    /// </summary>
    private bool _archivedRemotely;

    public JobCompletionViewModel(IJobsClientService jobs, OrganizationSessionStore session,
        JobDto job, bool isCompletion, string performedBy, Func<JobDto, Task> onSaved,
        Guid? currentAccountId = null)
    {
        _jobs = jobs;
        _session = session;
        _job = job;
        IsCompletion = isCompletion;
        _onSaved = onSaved;
        // Assigning the backing field skips OnPerformedByChanged, so the account id set on the
        // next line is not cleared.
        _performedBy = _selfName = performedBy;
        _performedByAccountId = _selfAccountId = currentAccountId;
        // Builds Items and the baseline; stock is not loaded here and needs LoadStockAsync.
        Load(job);
    }

    public string RecordedBy => _selfName;
    public bool CanChangePerformer => !IsBusy && Can("jobs.complete.others");
    public Guid? PerformedByAccountId => _performedByAccountId;
    public bool IsCompletion { get; }
    public JobDto? CompletedJob { get; private set; }
    /// <summary>
    /// Offering an invoice needs all five permissions; any one missing hides it.
    /// </summary>
    public bool CanRaiseInvoice => IsCompletion && Can("jobs.view")
        && Can("invoices.view") && Can("invoices.create") && Can("invoices.issue") && Can("invoices.link");
    public Guid CompletionId => _completionId;
    public string WindowTitle => (IsCompletion ? "Complete job" : "Update item checks") + " · " + _job.JobReference;
    public string JobTitle => _job.Details.Title;
    public string SaveLabel => IsCompletion ? "Complete job" : "Save item checks";
    [ObservableProperty] private bool _raiseInvoice;
    /// <summary>
    /// False when nothing is selected, the selected organization is not the job's, or there is no
    /// permission snapshot; Can builds on this, so every permission check fails outside the job's
    /// organization.
    /// </summary>
    public bool CanView => _session.Selected?.OrganizationId == _job.OrganizationId
        && (_session.Selected.PermissionSnapshot?.Can("jobs.view") ?? false);
    public ObservableCollection<JobReturnItemViewModel> Items { get; } = [];
    [ObservableProperty] private string _workDone = string.Empty;
    [ObservableProperty] private string _performedBy = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _hasRemoteChanges;
    public bool CanRecordReturns => !IsBusy && !_job.IsArchived && !_archivedRemotely
        && Can("jobs.items.return");
    public bool CanSelectAllItems => CanRecordReturns && OutstandingCount > 0;
    public bool CanClearAllItems => CanRecordReturns && Items.Any(item => item.IsAccountedFor);
    public bool ShowCloseChoice => IsCompletion && Can("jobs.close") && Can("jobs.complete");
    private bool CanCompleteAndClose => CanSave && ShowCloseChoice;
    /// <summary>
    /// A completion also needs the job to be Open, while an item-check update needs an unsaved
    /// change; when stock is visible, a failed stock read blocks saving until a later load
    /// succeeds.
    /// </summary>
    public bool CanSave => !IsBusy && !HasRemoteChanges && !_job.IsArchived && !_archivedRemotely
        && Can(IsCompletion ? "jobs.complete" : "jobs.items.return")
        && (!IsCompletion || _job.Status == JobStatus.Open)
        && (IsCompletion || IsDirty) && !IsStockLoading && (!CanViewStock || !_stockReadFailed);
    public bool IsDirty => !_loading && Signature() != _baseline;
    public bool HasItems => Items.Count > 0;
    public int OutstandingCount => Items.Count(item => !item.IsAccountedFor);
    public string ItemSummary => OutstandingCount == 0 ? "All accounted for" : $"{OutstandingCount} outstanding";
    public ObservableCollection<JobStockUsageViewModel> StockItems { get; } = [];
    [ObservableProperty] private IReadOnlyList<JobSupplyGroupViewModel> _supplyGroups = [];
    [ObservableProperty] private bool _isStockLoading;
    [ObservableProperty] private bool _stockLoaded;
    private bool _stockReadFailed;
    public event Action? Saved;
    public event Action? DraftChanged;

    /// <summary>
    /// Sorted so the signature does not depend on item order.
    /// </summary>
    private Guid[] CheckedIds() => Items.Where(item => item.IsAccountedFor).Select(item => item.ItemId).Order().ToArray();

    /// <summary>
    /// Ticking and then unticking an item yields the same JSON again, so IsDirty returns to false.
    /// </summary>
    private string Signature() => JsonSerializer.Serialize(new
        { WorkDone, PerformedBy, performedByAccountId = PerformedByAccountId, items = CheckedIds(), stock = SelectedStock() });

    /// <summary>
    /// The null-forgiving operators rely on CanView having already confirmed the selection and its
    /// snapshot.
    /// </summary>
    private bool Can(string key) => CanView && _session.Selected!.PermissionSnapshot!.Can(key);

    /// <summary>
    /// Returns members whose Label contains the trimmed text, ignoring case; empty or null text
    /// matches every member, and lacking permission, cancellation, a failed response or an
    /// exception all give an empty list.
    /// </summary>
    public async Task<IReadOnlyList<JobMemberDto>> SuggestPerformersAsync(
        string text, CancellationToken cancellationToken = default)
    {
        if (!IsCompletion || !Can("jobs.complete") || !Can("jobs.complete.others")
            || cancellationToken.IsCancellationRequested) return [];
        var scope = _session.Selected;
        try
        {
            var response = await _jobs.GetMembersAsync(new()
            {
                OrganizationId = _job.OrganizationId
            }, cancellationToken);
            // Permissions are checked again after the await because the selection or its snapshot
            // may have changed meanwhile.
            if (!ReferenceEquals(scope, _session.Selected) || !Can("jobs.complete")
                || !Can("jobs.complete.others") || cancellationToken.IsCancellationRequested) return [];
            var data = response?.Success == true && response.Data is not null ? response.Data : null;
            return data?.Members.Where(member => member.Label.Contains(
                text?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase)).ToArray()
                ?? Array.Empty<JobMemberDto>();
        }
        catch
        {
            return [];
        }
    }

    public void SelectPerformer(JobMemberDto member)
    {
        if (!CanChangePerformer) return;
        SetPerformer(member.AccountId, member.DisplayName);
    }

    /// <summary>
    /// Sets the account id and name as one choice, then notifies and refreshes once.
    /// </summary>
    private void SetPerformer(Guid? accountId, string name)
    {
        _selectingPerformer = true;
        try
        {
            _performedByAccountId = accountId;
            PerformedBy = name;
        }
        finally
        {
            // Reset in finally so a throwing change handler cannot leave later manual edits
            // keeping a stale account id.
            _selectingPerformer = false;
        }
        OnPropertyChanged(nameof(PerformedByAccountId));
        RefreshState();
    }

    [RelayCommand(CanExecute = nameof(CanSelectAllItems))]
    private void SelectAllItems()
    {
        SetAllItems(true);
    }

    [RelayCommand(CanExecute = nameof(CanClearAllItems))]
    private void ClearAllItems()
    {
        SetAllItems(false);
    }

    /// <summary>
    /// Each item's own RefreshState callback is suppressed through _loading, and a single refresh
    /// runs in finally.
    /// </summary>
    private void SetAllItems(bool accountedFor)
    {
        if (!CanRecordReturns) return;
        _loading = true;
        try
        {
            foreach (var item in Items) item.IsAccountedFor = accountedFor;
        }
        finally
        {
            _loading = false;
            RefreshState();
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task SaveAsync() => SaveChangesAsync(close: false);

    [RelayCommand(CanExecute = nameof(CanCompleteAndClose))]
    private Task CompleteAndCloseAsync() => SaveChangesAsync(close: true);

    /// <summary>
    /// Shared by both save commands; close chooses Closed instead of Completed and needs
    /// CanCompleteAndClose.
    /// </summary>
    private async Task SaveChangesAsync(bool close)
    {
        // && binds tighter than ||, so close is only checked against CanCompleteAndClose when
        // close is true.
        if (!CanSave || close && !CanCompleteAndClose) return;
        // Without "jobs.complete.others", the performer is forced back to the current user before
        // validating.
        if (IsCompletion && !Can("jobs.complete.others"))
            SetPerformer(_selfAccountId, _selfName);
        // Both fields must be non-blank and within JobLimits lengths; item-check updates skip
        // this.
        if (IsCompletion
            && (string.IsNullOrWhiteSpace(WorkDone) || WorkDone.Length > JobLimits.Description
                || string.IsNullOrWhiteSpace(PerformedBy) || PerformedBy.Length > JobLimits.Name))
        {
            ErrorMessage = "Enter the work completed and who performed it.";
            return;
        }

        // Each ticked stock row needs a quantity above zero and no more than its Maximum; with
        // Maximum 5, a quantity of 6 stops the save.
        if (StockItems.Any(row => row.IsSelected
            && (!row.Quantity.HasValue || row.Quantity <= 0 || row.Quantity > row.Maximum)))
        {
            ErrorMessage = "Enter a quantity above zero and within the quoted balance, or untick the line.";
            return;
        }

        // Captured so a response that arrives after the organization changed is discarded.
        var organizationScope = _session.Selected;
        IsBusy = true;
        ErrorMessage = string.Empty;
        var completed = false;
        try
        {
            var response = IsCompletion
                ? await _jobs.SetStatusAsync(new()
                {
                    OrganizationId = _job.OrganizationId,
                    JobId = _job.JobId,
                    ExpectedRevision = _job.Revision,
                    Status = close ? JobStatus.Closed : JobStatus.Completed,
                    Completion = new()
                    {
                        CompletionId = _completionId,
                        WorkDone = WorkDone,
                        PerformedBy = PerformedBy,
                        PerformedByAccountId = _performedByAccountId,
                        AccountedItemIds = CheckedIds(),
                        StockUsage = SelectedStock()
                    }
                })
                : await _jobs.SetItemReturnsAsync(new()
                {
                    OrganizationId = _job.OrganizationId,
                    JobId = _job.JobId,
                    ExpectedRevision = _job.Revision,
                    AccountedItemIds = CheckedIds()
                });
            // Discarded silently: no error is shown, completed stays false, so Saved is not
            // raised, and IsBusy is still cleared in finally.
            if (!ReferenceEquals(organizationScope, _session.Selected) || !CanView) return;

            var updated = response?.Success == true && response.Data is not null ? response.Data : null;
            if (updated is null)
            {
                ErrorMessage = response?.ErrorMessage ?? "The change could not be confirmed. Your entries are still here.";
                // A conflict flags remote changes, which disables CanSave until Observe or
                // UseLatestAsync loads a newer job.
                if (response?.Error?.Type == ErrorType.Conflict)
                    HasRemoteChanges = true;
                return;
            }
            // A response for a different job or organization is not applied.
            if (updated.JobId != _job.JobId || updated.OrganizationId != _job.OrganizationId)
            {
                ErrorMessage = "The saved job response was invalid.";
                return;
            }
            // The baseline is reset and completed set before _onSaved runs, so the draft reads
            // clean and Saved is raised in finally even if the callback throws.
            _baseline = Signature();
            completed = true;
            if (IsCompletion) CompletedJob = updated;
            await _onSaved(updated);
        }
        catch
        {
            ErrorMessage = "The save could not be confirmed. Your entries are still here. "
                + "Reconnect and review the saved job before trying again.";
        }
        finally
        {
            IsBusy = false;
            if (completed) Saved?.Invoke();
        }
    }

    /// <summary>
    /// Ignores other jobs and revisions not newer than the current one. With a draft or save in
    /// progress, it keeps the entries and only flags remote changes (and archiving); otherwise it
    /// reloads from the newer job.
    /// </summary>
    public void Observe(JobDto job)
    {
        if (job.JobId != _job.JobId || job.OrganizationId != _job.OrganizationId || job.Revision <= _job.Revision)
            return;
        if (IsDirty || IsBusy)
        {
            _archivedRemotely = job.IsArchived;
            HasRemoteChanges = true;
            RefreshState();
            return;
        }
        Load(job);
    }

    /// <summary>
    /// Replaces the draft with the server's latest job, clears WorkDone and starts a new completion
    /// id; the performer is kept.
    /// </summary>
    public async Task UseLatestAsync()
    {
        if (!CanView || IsBusy) return;
        var organizationScope = _session.Selected;
        IsBusy = true;
        try
        {
            var response = await _jobs.GetAsync(new()
            {
                OrganizationId = _job.OrganizationId,
                JobId = _job.JobId
            });
            if (!ReferenceEquals(organizationScope, _session.Selected) || !CanView) return;
            if (response?.Success == true && response.Data is { } latest
                && latest.JobId == _job.JobId && latest.OrganizationId == _job.OrganizationId)
            {
                WorkDone = string.Empty;
                _completionId = Guid.CreateVersion7();
                Load(latest);
            }
            else
            {
                ErrorMessage = response?.ErrorMessage ?? "The saved job could not be loaded.";
            }
        }
        catch
        {
            ErrorMessage = "The saved job could not be loaded. Your entries are still here.";
        }
        finally
        {
            IsBusy = false;
        }
        // Runs after finally because LoadStockAsync returns early while IsBusy is true.
        await LoadStockAsync();
    }

    /// <summary>
    /// Rebuilds items and clears stock rows and stock state; WorkDone and the performer are left as
    /// they are. The baseline is taken with stock empty.
    /// </summary>
    private void Load(JobDto job)
    {
        _loading = true;
        _job = job;
        _archivedRemotely = false;
        StockLoaded = false;
        _stockReadFailed = false;
        StockItems.Clear();
        SupplyGroups = Array.Empty<JobSupplyGroupViewModel>();
        Items.Clear();
        foreach (var item in job.Details.Items)
            Items.Add(new(item.ItemId, item.Name, job.AccountedItemIds.Contains(item.ItemId), RefreshState));
        HasRemoteChanges = false;
        // An archived job takes precedence over the already-completed message.
        ErrorMessage = job.IsArchived
            ? "This job is archived. Restore it before changing its work or item checks."
            : IsCompletion && job.Status != JobStatus.Open
                ? "This job is already completed. Its sign-off records are in the Completion tab."
                : string.Empty;
        _baseline = Signature();
        _loading = false;
        RefreshState();
    }

    /// <summary>
    /// Applies a change in permissions to the draft; when the job can no longer be viewed, the
    /// entries are wiped.
    /// </summary>
    public void RefreshAccess()
    {
        if (!CanView)
        {
            WorkDone = PerformedBy = string.Empty;
            Items.Clear();
        }
        else if (!Can("jobs.complete.others"))
        {
            SetPerformer(_selfAccountId, _selfName);
        }
        // Rows tied to an inventory item are removed when "inventory.view" is lost, and the groups
        // are rebuilt from what remains.
        if (!Can("inventory.view") && StockItems.Any(item => item.Requirement.ItemId.HasValue))
        {
            foreach (var item in StockItems.Where(item => item.Requirement.ItemId.HasValue).ToArray())
                StockItems.Remove(item);
            RebuildSupplyGroups();
        }
        // Inventory-backed rows stay selectable only with both inventory permissions; rows that
        // cannot be selected are unticked.
        foreach (var item in StockItems)
        {
            item.CanSelect = !item.Requirement.ItemId.HasValue || CanUseStock;
            if (!item.CanSelect) item.IsSelected = false;
        }
        if (!CanViewStock)
        {
            StockItems.Clear();
            SupplyGroups = Array.Empty<JobSupplyGroupViewModel>();
            StockLoaded = false;
        }
        RefreshState();
    }

    /// <summary>
    /// Re-raises every derived property and command state and raises DraftChanged; does nothing
    /// while _loading is set.
    /// </summary>
    private void RefreshState()
    {
        if (_loading) return;
        foreach (var name in new[]
        {
            nameof(CanRaiseInvoice), nameof(CanViewStock), nameof(CanDeductStock),
            nameof(ShowCloseChoice), nameof(HasStockItems), nameof(ShowSupplySection),
            nameof(CanView), nameof(CanSave), nameof(CanChangePerformer), nameof(CanRecordReturns),
            nameof(CanSelectAllItems), nameof(CanClearAllItems),
            nameof(IsDirty), nameof(HasItems), nameof(ItemSummary), nameof(JobTitle), nameof(WindowTitle)
        }) OnPropertyChanged(name);
        SaveCommand.NotifyCanExecuteChanged();
        CompleteAndCloseCommand.NotifyCanExecuteChanged();
        SelectAllItemsCommand.NotifyCanExecuteChanged();
        ClearAllItemsCommand.NotifyCanExecuteChanged();
        DraftChanged?.Invoke();
    }

    public bool CanViewStock => IsCompletion && Can("quotes.view");
    private bool CanUseStock => Can("inventory.view") && Can("inventory.use");
    public bool CanDeductStock => CanViewStock && !IsBusy && !IsStockLoading && StockLoaded
        && StockItems.Count > 0;
    public bool HasStockItems => StockItems.Count > 0;
    /// <summary>
    /// The supply section also shows while loading or after a failed read, so the error and Refresh
    /// stay visible.
    /// </summary>
    public bool ShowSupplySection => CanViewStock && (HasStockItems || _stockReadFailed || IsStockLoading);

    /// <summary>
    /// Skips rows without a positive quantity and inventory-backed rows the user cannot use;
    /// quantities above Maximum are not filtered here but are rejected in SaveChangesAsync.
    /// </summary>
    private JobStockUsageInputDto[] SelectedStock() => StockItems
        .Where(row => row.IsSelected && row.Quantity.HasValue && row.Quantity > 0
            && (!row.Requirement.ItemId.HasValue || CanUseStock))
        .Select(row => row.Build()).ToArray();

    /// <summary>
    /// Loads outstanding stock requirements and merges them with the rows already shown.
    /// </summary>
    [RelayCommand]
    public async Task LoadStockAsync()
    {
        if (!CanViewStock || IsBusy || IsStockLoading) return;
        var organizationScope = _session.Selected;
        IsStockLoading = true;
        try
        {
            var response = await _jobs.GetStockRequirementsAsync(new GetJobStockRequirementsRequest
            { OrganizationId = _job.OrganizationId, JobId = _job.JobId });
            if (!ReferenceEquals(organizationScope, _session.Selected) || !CanViewStock) return;
            // A failed read sets _stockReadFailed, which keeps CanSave false.
            if (response?.Success != true || response.Data is not { } data)
            {
                _stockReadFailed = true;
                ErrorMessage = response?.ErrorMessage
                    ?? "Parts and services could not be loaded. Use Refresh before completing the job.";
                return;
            }
            // Clears only an error that came from an earlier stock failure.
            if (_stockReadFailed) ErrorMessage = string.Empty;
            _stockReadFailed = false;
            // Read before the rows are replaced; if the draft was clean, the baseline is retaken
            // afterwards, so default selections don't count as edits.
            var wasDirty = IsDirty;
            // Two existing rows with the same key make ToDictionary throw, and the catch reports
            // that as a failed read.
            var previous = StockItems.ToDictionary(row => (row.Requirement.QuoteId, row.Requirement.LineId,
                row.Requirement.ItemId, row.Requirement.AcceptedVersion));
            _loading = true;
            StockItems.Clear();
            // Requirements with nothing outstanding get no row. New rows start ticked when
            // selectable; a matching earlier row supplies its tick and quantity.
            foreach (var requirement in data.Items.Where(row => row.OutstandingQuantity > 0))
            {
                var canSelect = !requirement.ItemId.HasValue || CanUseStock;
                var row = new JobStockUsageViewModel(requirement, RefreshState)
                { IsSelected = canSelect, CanSelect = canSelect };
                if (previous.TryGetValue((requirement.QuoteId, requirement.LineId, requirement.ItemId,
                    requirement.AcceptedVersion), out var previousRow))
                {
                    row.IsSelected = canSelect && previousRow.IsSelected;
                    row.Quantity = previousRow.Quantity;
                }
                StockItems.Add(row);
            }
            StockLoaded = true;
            RebuildSupplyGroups();
            if (!wasDirty) _baseline = Signature();
        }
        catch
        {
            // A failure after the organization changed leaves no error behind.
            if (ReferenceEquals(organizationScope, _session.Selected) && CanViewStock)
            {
                _stockReadFailed = true;
                ErrorMessage = "Parts and services could not be loaded. Use Refresh to try again.";
            }
        }
        finally
        {
            _loading = false;
            IsStockLoading = false;
            RefreshState();
        }
    }

    /// <summary>
    /// Groups rows by quote and accepted version, keeping each group's expanded state by Key; new
    /// groups start expanded.
    /// </summary>
    private void RebuildSupplyGroups()
    {
        var expanded = SupplyGroups.ToDictionary(group => group.Key, group => group.IsExpanded);
        SupplyGroups = StockItems
            .GroupBy(item => (item.Requirement.QuoteId, item.Requirement.AcceptedVersion))
            .Select(group => new JobSupplyGroupViewModel(group.ToArray())
            {
                IsExpanded = expanded.GetValueOrDefault(group.Key, true)
            })
            .ToArray();
    }

    partial void OnWorkDoneChanged(string value) => RefreshState();
    /// <summary>
    /// Typing a name directly (outside SetPerformer) unlinks the chosen account, so
    /// PerformedByAccountId becomes null.
    /// </summary>
    partial void OnPerformedByChanged(string value)
    {
        if (!_selectingPerformer) _performedByAccountId = null;
        OnPropertyChanged(nameof(PerformedByAccountId));
        RefreshState();
    }
    /// <summary>
    /// IsBusy and IsStockLoading feed CanSave and the other flags, so every change triggers a
    /// refresh.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => RefreshState();
    partial void OnIsStockLoadingChanged(bool value) => RefreshState();
}
