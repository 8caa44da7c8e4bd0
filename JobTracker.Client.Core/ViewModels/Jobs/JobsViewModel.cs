/*
 * Drives a job list: it turns search text and checked filter selections into paged job requests
 * plus optional quick-job (intake) requests, publishes the results as rows, and opens job and
 * quick-job editors from those rows. Each filter change bumps _filterVersion and reaches LoadAsync
 * through ApplyFiltersCommand and RequestLoadAsync. LoadAsync drops responses whose version or
 * organization scope is stale, and FinishLoadingAsync then runs one queued reload and one queued
 * open. The same class also serves as a split-view pane: a pane has _workspace set, shares the
 * owner's layout preferences, stores its filters in one split slot, and leaves every editor to the
 * owner (Records).
 */
using CommunityToolkit.Mvvm.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;
using System.Text.Json;
using JobTracker.Client.Core.Enums.Jobs;
using JobTracker.Client.Core.Models.Jobs;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.Enums.Jobs;
using JobTracker.Shared.Enums;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Client.Core.ViewModels.Filters;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Jobs;
using JobTracker.Shared.DTOs.Jobs;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.Preferences;

namespace JobTracker.Client.Core.ViewModels.Jobs;

public sealed partial class JobsViewModel : ObservableObject
{
    /// <summary>
    /// Result text for row actions, set by ChangeSelectedStatusAsync and by a failed sign-off in
    /// RunRowActionAsync; ActionFailed tells whether that text reports a failure. Load and archive
    /// errors go to ErrorMessage instead.
    /// </summary>
    [ObservableProperty]
    private string _actionMessage = string.Empty;
    [ObservableProperty]
    private bool _actionFailed;
    /// <summary>
    /// Fixed assignment choices shared by every instance. LoadAssignmentFiltersAsync puts them
    /// first in each rebuilt list and finds the prior selection by Filter and AccountId, not by
    /// reference; AllAssignments is the fallback when nothing is selected.
    /// </summary>
    private static readonly JobAssignmentFilterOption AllAssignments = new(JobAssignmentFilter.All, "All staff");
    private static readonly JobAssignmentFilterOption MyAssignments = new(JobAssignmentFilter.Mine, "My jobs");
    private static readonly JobAssignmentFilterOption UnassignedJobs = new(JobAssignmentFilter.Unassigned, "Unassigned");

    /// <summary>
    /// Until members load, only the three fixed choices are offered; CreatePane copies this list
    /// into each new pane.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<JobAssignmentFilterOption> _assignmentFilters = [
        AllAssignments,
        MyAssignments,
        UnassignedJobs
    ];
    [ObservableProperty]
    private JobAssignmentFilterOption _selectedAssignmentFilter = AllAssignments;
    /// <summary>
    /// While true, OnSelectedAssignmentFilterChanged ignores the selection being restored, so
    /// rebuilding the list does not overwrite the staff checks.
    /// </summary>
    private bool _loadingAssignmentFilters;
    /// <summary>
    /// Bumped by each LoadAssignmentFiltersAsync call; a response is applied only when no later
    /// call has started since.
    /// </summary>
    private int _assignmentFilterRequest;

    public async Task LoadAssignmentFiltersAsync()
    {
        // The counter is bumped before the permission check, so even a denied call makes older
        // in-flight calls discard their results. Example: calls 1 and 2 overlap; when call 1's
        // response arrives, 1 != 2 and it returns without changes.
        var request = ++_assignmentFilterRequest;
        // Captured by reference; if another organization is selected during the await,
        // ReferenceEquals fails and the response is ignored.
        var scope = _session.Selected;
        if (!Can("jobs.view")) return;
        try
        {
            var response = await _jobs.GetMembersAsync(new GetJobMembersRequest
            {
                OrganizationId = _organizationId
            });
            // Request number, organization and permission are all rechecked after the await, since
            // any of them can change while the request runs; a failed response leaves the current
            // choices in place.
            if (request != _assignmentFilterRequest || !ReferenceEquals(scope, _session.Selected) || !Can("jobs.view") ||
                response is not { Success: true, Data: { } data }) return;
            var selected = SelectedAssignmentFilter ?? AllAssignments;
            var options = new List<JobAssignmentFilterOption>{AllAssignments, MyAssignments, UnassignedJobs};
            options.AddRange(data.Members.Select(member => new JobAssignmentFilterOption(
                JobAssignmentFilter.Member, member.Label, member.AccountId)));
            // Member options are new objects on every rebuild, so the previous choice is matched
            // by value. If that member is no longer returned, the old option is appended at the
            // end so the user's selection survives instead of falling back to All.
            var restored = options.FirstOrDefault(option => option.Filter == selected.Filter
                && option.AccountId == selected.AccountId);
            if (restored is null)
            {
                restored = selected;
                options.Add(restored);
            }
            // The flag is cleared in finally even if a setter throws. Staff receives the same
            // choices minus All.
            _loadingAssignmentFilters = true;
            try
            {
                AssignmentFilters = options;
                Staff.ReplaceOptions(StaffOptions(options));
                SelectedAssignmentFilter = restored;
            }
            finally { _loadingAssignmentFilters = false; }
            // Panes keep their own staff checks, so each copies the new list and re-applies its
            // stored member selection.
            FirstPane?.UpdatePaneMembers();
            SecondPane?.UpdatePaneMembers();
        }
        catch { /* The list can still be used while the member filter reloads. */ }
    }
    /// <summary>
    /// The owning view model when this instance is a split-view pane; null for the owner or a
    /// standalone list. Records, IsPane, Preferences and ChangeLayout all branch on it.
    /// </summary>
    JobsViewModel _workspace;
    /// <summary>
    /// This pane's stored filters, sort and page as last applied or remembered; null outside a
    /// pane. Layout takes its sort from here, and ApplyPane compares against it to skip unchanged
    /// values.
    /// </summary>
    JobPanePreferencesDto _pane;
    /// <summary>
    /// Chooses which slot, First or Second, of the split settings this pane reads and writes.
    /// </summary>
    bool _firstPane;
    /// <summary>
    /// Set on the owner while a dashboard section is shown; it makes IsSplit false so one complete
    /// list replaces the panes.
    /// </summary>
    bool _dashboardList;
    /// <summary>
    /// Set by a pane's filter change so RememberPaneFilters writes the pane's filters back once per
    /// change.
    /// </summary>
    bool _paneFiltersChanged;
    /// <summary>
    /// Page stored for a pane by ApplyPane; the next RefreshAsync loads it once and clears it, and
    /// any filter change discards it.
    /// </summary>
    int? _restorePage;
    private readonly IJobsClientService _jobs;
    private readonly OrganizationSessionStore _session;
    private readonly ICustomersClientService _customers;
    private readonly ConnectionAccessState _connectionAccess;
    /// <summary>
    /// Fixed at construction from the selected organization, or Guid.Empty when none. Can compares
    /// it with the current selection, so after a switch to another organization this instance
    /// grants no permission.
    /// </summary>
    private readonly Guid _organizationId;
    private int _page = 1;
    private bool _hasMore;
    /// <summary>
    /// _filterVersion grows on each filter, sort, pane or access change and marks in-flight loads
    /// as stale; _loadedFilterVersion is the version of the rows on screen. Paging stays disabled
    /// while the two differ, so page numbers never mix two queries.
    /// </summary>
    private int _filterVersion;
    private int _loadedFilterVersion;
    [ObservableProperty]
    private string _search = string.Empty;
    /// <summary>
    /// Index-based filter controls; their change handlers translate an index into checks on the
    /// matching CheckedSelection, which is what LoadAsync reads.
    /// </summary>
    [ObservableProperty]
    private int _statusFilterIndex;
    [ObservableProperty]
    private int _settingFilterIndex;
    [ObservableProperty]
    private int _archiveFilterIndex;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DateFilter))]
    private JobDateFilterOption _selectedDateFilter;
    /// <summary>
    /// Number of intake pages LoadAsync reads, starting from page 1. SelectionChanged and ApplyPane
    /// reset it to 1; MoreQuickJobsAsync raises it.
    /// </summary>
    private int _intakePages = 1;
    /// <summary>
    /// Set by ShowDashboardSectionAsync so quick jobs are listed beside open jobs; the next user
    /// filter change clears it.
    /// </summary>
    private bool _pinDashboardIntakes;
    [ObservableProperty]
    private bool _isBusy;
    [ObservableProperty]
    private long _pendingIntakeCount;
    [ObservableProperty]
    private bool _hasMoreIntakes;
    [ObservableProperty]
    private string _errorMessage = string.Empty;
    [ObservableProperty]
    private JobEditorViewModel _editor;
    [ObservableProperty]
    private QuickJobEditorViewModel _quickEditor;
    [ObservableProperty]
    private JobListItemViewModel _selectedJob;
    [ObservableProperty]
    private JobIntakeListItemViewModel _selectedIntake;
    [ObservableProperty]
    private JobListRowViewModel _selectedRow;
    /// <summary>
    /// Local day last seen by RefreshCalendarAsync; relative date filters reload when it changes.
    /// </summary>
    private DateOnly _calendarDate;
    /// <summary>
    /// While true, FiltersChanged does nothing, so a batch of programmatic filter assignments leads
    /// to one load started by its caller rather than one per property.
    /// </summary>
    private bool _applyingDashboardFilter;
    CheckedSelection<JobStatusChoice> _jobStatuses;
    CheckedSelection<bool> _archives;
    CheckedSelection<JobWorkSetting> _settings;
    CheckedSelection<JobDateFilter> _dates;
    CheckedSelection<(JobAssignmentFilter, Guid?)> _staff;
    /// <summary>
    /// Converts assignment options to staff check choices keyed by (filter, account id). All is
    /// dropped because 'all staff' is expressed by checking every choice.
    /// </summary>
    private static IEnumerable<((JobAssignmentFilter, Guid?), string)> StaffOptions(IEnumerable<JobAssignmentFilterOption> options) =>
        options.Where(option => option.Filter != JobAssignmentFilter.All)
            .Select(option => ((option.Filter, option.AccountId), option.Label));
    /// <summary>Job list customisation shared by every pane of this list.</summary>
    SavedListPreferences<JobListPreferencesDto> _preferences;
    /// <summary>A filter change cannot load a page until the current page has
    /// finished. Keep one pending request so repeated selections still settle on
    /// the latest state.</summary>
    private int? _pendingRefreshPage;
    /// <summary>A selected row may be loading the same filtered page. It is
    /// opened only after that normal filter request has published its rows.</summary>
    private JobListItemViewModel _pendingOpenJob;
    /// <summary>Every open job and quick-job draft is retained until it is closed.</summary>
    private readonly List<JobEditorViewModel> _editors = [];
    /// <summary>
    /// Quick-job drafts are kept like _editors; panes reach both lists through Records.
    /// </summary>
    private readonly List<QuickJobEditorViewModel> _quickEditors = [];

    /// <summary>
    /// customers and connectionAccess may be null: a null access state counts as not read-only, and
    /// a null customers service makes NewJobForCustomer do nothing. The date filter is assigned
    /// through its backing field, so no change handler runs during construction.
    /// </summary>
    public JobsViewModel(OrganizationSessionStore session, IJobsClientService jobs,
        ICustomersClientService customers = null, ConnectionAccessState connectionAccess = null)
    {
        _session = session;
        _jobs = jobs;
        _customers = customers;
        _connectionAccess = connectionAccess;
        _organizationId = _session.Selected?.OrganizationId ?? Guid.Empty;
        _selectedDateFilter = DateFilters[0];
        _calendarDate = DateOnly.FromDateTime(DateTime.Now);
    }

    /// <summary>
    /// Used by the Complete row action when no editor is open for the job: a temporary editor is
    /// created, this handler is awaited, and the editor is closed afterwards. With no subscriber,
    /// that action does nothing.
    /// </summary>
    public event Func<JobEditorViewModel, Task> SignOffRequested;

    /// <summary>
    /// Opening is allowed while a load is running; every other action waits until IsBusy is false.
    /// </summary>
    public bool CanRunRowAction(JobListRowViewModel row, JobRowAction action) =>
        (action == JobRowAction.Open || !IsBusy) && Eligible(row, action);

    private bool Eligible(JobListRowViewModel row, JobRowAction action)
    {
        // The row's record must belong to the organization this instance was built for, so rows
        // from an earlier scope are rejected. Editors are looked up on Records, so a pane sees the
        // owner's open editors.
        var organizationId = row.JobItem?.Job.OrganizationId ?? row.IntakeItem?.Intake.OrganizationId;
        if (!Can("jobs.view") || organizationId != _organizationId) return false;
        if (action == JobRowAction.Open) return true;
        if (_connectionAccess?.IsReadOnly == true) return false;
        var job = Records._editors.FirstOrDefault(editor => editor.JobId == row.Id);
        var quick = Records._quickEditors.FirstOrDefault(editor => editor.IntakeId == row.Id);
        // A row with an open, busy or unsaved editor is changed only through that editor.
        var pending = job?.IsBusy == true || job?.IsDirty == true || job?.CompletionDraft is not null ||
                      quick?.IsBusy == true || quick?.IsDirty == true ||
                      row.IsQuick && Records._editors.Any(editor => editor.SourceIntakeId == row.Id);

        // Status moves apply only to non-archived job rows (a quick row has no JobItem) whose
        // editor is not in edit mode, and only when JobWorkflow allows moving from the current
        // status to the target.
        bool CanChangeStatus(JobStatus target, string permission) =>
            !pending && job?.IsEditing != true && !row.IsArchived && row.JobItem is { } item &&
            JobWorkflow.CanChangeAfterCompletion(item.Job.Status, target) && Can(permission);

        // ReturnForReview targets Completed and shares the close permission. Edit needs an Open
        // job or a quick row, Complete needs an Open job, and Convert needs a non-archived quick
        // row plus create and edit permissions. Any other action is refused.
        return action switch
        {
            JobRowAction.Edit => !pending && !row.IsArchived && Can("jobs.edit") &&
                                 (row.IsQuick || row.JobItem.Job.Status == JobStatus.Open),
            JobRowAction.Complete => !pending && job?.IsEditing != true && !row.IsArchived &&
                                     row.JobItem?.Job.Status == JobStatus.Open && Can("jobs.complete"),
            JobRowAction.Close => CanChangeStatus(JobStatus.Closed, "jobs.close"),
            JobRowAction.ReturnForReview => CanChangeStatus(JobStatus.Completed, "jobs.close"),
            JobRowAction.Reopen => CanChangeStatus(JobStatus.Open, "jobs.reopen"),
            JobRowAction.Archive => !pending && !row.IsArchived && Can("jobs.archive"),
            JobRowAction.Restore => !pending && row.IsArchived && Can("jobs.restore"),
            JobRowAction.Convert => !pending && row.IsQuick && !row.IsArchived && CanConvert,
            _ => false
        };
    }

    public async Task RunRowActionAsync(JobListRowViewModel row, JobRowAction action)
    {
        // Rechecked here because the row, the busy state or permissions may have changed since the
        // control was enabled.
        if (!CanRunRowAction(row, action)) return;
        // Editors belong to the shared owner, so a pane forwards the actions that open them.
        if (IsPane && action is JobRowAction.Open or JobRowAction.Edit or JobRowAction.Complete or JobRowAction.Convert)
        {
            await Records.RunRowActionAsync(row, action);
            return;
        }
        // Archive, restore and status changes run on this instance even in a pane, so the pane's
        // own IsBusy and refresh apply.
        if (action is JobRowAction.Archive or JobRowAction.Restore)
        {
            await SetRowArchivedAsync(row, action == JobRowAction.Archive);
            return;
        }
        if (action is JobRowAction.Reopen or JobRowAction.Close or JobRowAction.ReturnForReview)
        {
            await ChangeSelectedStatusAsync([row], action);
            return;
        }
        // Quick rows: Convert reuses the open draft for this intake or builds an unlisted one for
        // ConvertCaptureCommand; Open and Edit show the capture editor. Complete never gets here
        // for a quick row because it has no JobItem.
        if (row.IntakeItem is { } intake)
        {
            if (action == JobRowAction.Convert)
            {
                var quick = Records._quickEditors.FirstOrDefault(item => item.IntakeId == row.Id)
                    ?? new QuickJobEditorViewModel(_jobs, _session, RefreshListsAsync, intake.Intake);
                await ConvertCaptureCommand.ExecuteAsync(quick);
            }
            else OpenCaptureCommand.Execute(intake);
            return;
        }
        if (action == JobRowAction.Complete && row.JobItem is { } jobItem)
        {
            // An open editor completes through its own command. Otherwise the temporary editor
            // sits in _editors for the whole sign-off, so Eligible treats the row as pending, and
            // CloseEditor removes it in finally even if the handler throws.
            var opened = _editors.FirstOrDefault(item => item.JobId == row.Id);
            if (opened is not null) opened.CompleteCommand.Execute(null);
            else if (SignOffRequested is { } signOff)
            {
                var editor = new JobEditorViewModel(_jobs, _session, RefreshListsAsync, jobItem.Job, customers: _customers);
                _editors.Add(editor);
                try
                {
                    await signOff(editor);
                    if (!string.IsNullOrEmpty(editor.ErrorMessage))
                    {
                        ActionFailed = true;
                        ActionMessage = editor.ErrorMessage;
                    }
                }
                finally { CloseEditor(editor); }
            }
            return;
        }
        // Open and Edit on job rows. OpenJobCommand may defer the open while a load runs, or fail
        // to load; then no editor exists yet and Edit returns without starting edit mode.
        await OpenJobCommand.ExecuteAsync(row.JobItem);
        var existing = Records._editors.FirstOrDefault(item => item.JobId == row.Id);
        if (existing is null) return;
        if (action == JobRowAction.Edit && existing.CanStartEditing) existing.BeginEditCommand.Execute(null);
    }

    public IReadOnlyList<JobEditorViewModel> OpenEditors => _editors;
    public IReadOnlyList<QuickJobEditorViewModel> OpenQuickEditors => _quickEditors;
    public event Action<JobEditorViewModel> EditorRequested;
    public event Action<QuickJobEditorViewModel> QuickEditorRequested;
    public event Action<JobItemSuggestionsViewModel> ItemSuggestionsClosed;

    public JobItemSuggestionsViewModel ItemSuggestionsEditor { get; private set; }

    public event Action EditorsClosed;

    public event Action<QuickJobEditorViewModel> CaptureConverted;

    /// <summary>
    /// Index 0 is All and is the initial selection; Dates offers every other entry as a check
    /// choice.
    /// </summary>
    public static IReadOnlyList<JobDateFilterOption> DateFilters { get; } = Array.AsReadOnly(
    [
        new JobDateFilterOption(JobDateFilter.All, "All dates"),
        new JobDateFilterOption(JobDateFilter.Overdue, "Overdue"),
        new JobDateFilterOption(JobDateFilter.Yesterday, "Yesterday"),
        new JobDateFilterOption(JobDateFilter.Today, "Today"),
        new JobDateFilterOption(JobDateFilter.Tomorrow, "Tomorrow"),
        new JobDateFilterOption(JobDateFilter.LastWeek, "Last week"),
        new JobDateFilterOption(JobDateFilter.ThisWeek, "This week"),
        new JobDateFilterOption(JobDateFilter.NextWeek, "Next week"),
        new JobDateFilterOption(JobDateFilter.Upcoming, "Upcoming")
    ]);

    public ObservableCollection<JobListItemViewModel> Jobs { get; } = [];
    public ObservableCollection<JobIntakeListItemViewModel> Intakes { get; } = [];
    /// <summary>
    /// Rows combine intakes and jobs; the key includes IsQuick so a job and a quick job with the
    /// same Id stay separate rows.
    /// </summary>
    public WorkspaceRows<JobListRowViewModel, (bool Quick, Guid Id)> Rows { get; } = new(
        row => (row.IsQuick, row.Id),
        (a, b) => a.HasSameContents(b));
    public bool CanCreate => Can("jobs.create");
    public bool CanPrint => Can("jobs.print");
    public bool HasEditor => Editor is not null || QuickEditor is not null;
    public bool HasUnsavedChanges => _editors.Any(editor => editor.IsDirty) ||
                                     _quickEditors.Any(editor => editor.IsDirty) ||
                                     ItemSuggestionsEditor?.IsDirty == true;
    /// <summary>
    /// Includes both panes' IsBusy and any completion draft, so DiscardEditor without force also
    /// refuses while a pane is loading or a sign-off runs.
    /// </summary>
    public bool HasPendingOperation => IsBusy || _editors.Any(editor =>
                                                  editor.IsBusy ||
                                                  editor.CompletionDraft?.IsBusy == true) ||
                                       _quickEditors.Any(editor => editor.IsBusy) ||
                                       ItemSuggestionsEditor?.IsBusy == true ||
                                       FirstPane?.IsBusy == true ||
                                       SecondPane?.IsBusy == true;
    public bool CanViewItemSuggestions => Can("jobs.suggestions.view");
    public bool HasItems => Rows.Count > 0;

    /// <summary>
    /// A quick-only view has no job paging, so the count of loaded quick jobs is shown instead.
    /// </summary>
    public string PageDisplay => QuickJobsOnly
        ? $"{Intakes.Count} quick jobs shown"
        : $"Page {_page}";

    /// <summary>
    /// Both paging buttons stay disabled while a filter change is not yet loaded, so Next never
    /// pages through a query other than the one displayed.
    /// </summary>
    public bool CanPrevious => !IsBusy && _filterVersion == _loadedFilterVersion && _page > 1;
    public bool CanNext => !IsBusy && _filterVersion == _loadedFilterVersion && _hasMore;
    public bool CanConvert => Can("jobs.create") && Can("jobs.edit");

    public async Task InitializeAsync()
    {
        await LoadLayoutAsync();
        await LoadAssignmentFiltersAsync();
        await RefreshListsAsync();
    }

    /// <summary>
    /// AllowConcurrentExecutions lets FiltersChanged cancel a waiting run and start a new one at
    /// once. A debounced run waits 300 ms, and a keystroke within that time cancels it, so only the
    /// last search text loads. Cancellation of any other token is not swallowed.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ApplyFiltersAsync(bool debounce, CancellationToken cancellationToken)
    {
        try
        {
            if (debounce) await Task.Delay(300, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Pane filters are saved before the load so the stored split settings match what is
            // requested.
            RememberPaneFilters(); await RequestLoadAsync(1);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A newer filter change superseded this timer.
        }
    }

    [RelayCommand]
    public Task RefreshAsync()
    {
        // Cancels a pending debounced apply, since this refresh already reads the current filters.
        ApplyFiltersCommand.Cancel();
        RememberPaneFilters();
        // A stored pane page wins; else the current page when the shown rows match the current
        // filters; else page 1. Example: _page is 3 but a filter change moved _filterVersion to 5
        // while 4 is loaded, so page 1 is read.
        var page = _restorePage
            ?? (_filterVersion == _loadedFilterVersion ? _page : 1);
        _restorePage = null;
        return RequestLoadAsync(page);
    }

    /// <summary>
    /// While a load runs, only the latest requested page is kept, and FinishLoadingAsync loads it
    /// once the current load ends. Example: pages 2 then 1 requested during one load leave only
    /// page 1 pending.
    /// </summary>
    private Task RequestLoadAsync(int page)
    {
        if (IsBusy)
        {
            _pendingRefreshPage = page;
            return Task.CompletedTask;
        }
        return LoadAsync(page);
    }

    /// <summary>
    /// Skipped during batched assignments. Otherwise the pane is marked for saving, a stored page
    /// and the dashboard pin are dropped, the version is bumped so paging disables at once, and a
    /// new apply replaces any pending one.
    /// </summary>
    private void FiltersChanged(bool debounce)
    {
        if (_applyingDashboardFilter) return;
        _paneFiltersChanged = IsPane; _restorePage = null;
        _pinDashboardIntakes = false;
        _filterVersion++;
        UpdatePaging();
        ApplyFiltersCommand.Cancel();
        ApplyFiltersCommand.Execute(debounce);
    }

    public JobDateFilter DateFilter => SelectedDateFilter?.Value ?? JobDateFilter.All;

    /// <summary>
    /// True only when the single checked status is NeedsDetails; LoadAsync then reads intakes and
    /// skips the job request.
    /// </summary>
    public bool QuickJobsOnly =>
        JobStatuses.Count == 1 && JobStatuses.Contains(JobStatusChoice.NeedsDetails);
    /// <summary>
    /// Created on first use with SelectionChanged passed as its change callback; the same pattern
    /// builds the archive, setting, date and staff selections.
    /// </summary>
    public CheckedSelection<JobStatusChoice> JobStatuses =>
        _jobStatuses ??= new([
            (JobStatusChoice.Open, "Open"),
            (JobStatusChoice.Completed, "Completed"),
            (JobStatusChoice.Closed, "Closed"),
            (JobStatusChoice.ItemsOutstanding, "Items outstanding"),
            (JobStatusChoice.NeedsDetails, "Needs details")
        ], SelectionChanged, [
            default,
            JobStatusChoice.Completed,
            JobStatusChoice.NeedsDetails
        ]);
    public CheckedSelection<bool> ArchiveChoices =>
        _archives ??= DirectorySelections.Archive(SelectionChanged);
    public CheckedSelection<JobWorkSetting> Settings =>
        _settings ??= new([
            (JobWorkSetting.Workshop, "Workshop"),
            (JobWorkSetting.OnSite, "Mobile")
        ], SelectionChanged);
    public CheckedSelection<JobDateFilter> Dates =>
        _dates ??= new(DateFilters.Where(option => option.Value != JobDateFilter.All)
            .Select(option => (option.Value, option.Label)), SelectionChanged);
    /// <summary>
    /// Built from AssignmentFilters on first use; LoadAssignmentFiltersAsync and UpdatePaneMembers
    /// later replace its options.
    /// </summary>
    public CheckedSelection<(JobAssignmentFilter, Guid?)> Staff =>
        _staff ??= new(StaffOptions(AssignmentFilters), SelectionChanged);
    
    /// <summary>
    /// A null or All choice checks every staff option; any other choice checks only its (filter,
    /// account id) pair.
    /// </summary>
    partial void OnSelectedAssignmentFilterChanged(JobAssignmentFilterOption value)
    {
        if (_loadingAssignmentFilters) return;
        if (value is not { Filter: not JobAssignmentFilter.All }) Staff.SelectAll();
        else Staff.Select([(value.Filter, value.AccountId)]);
    }
    /// <summary>
    /// Search is the only filter that debounces, so typing reloads after a pause.
    /// </summary>
    partial void OnSearchChanged(string value) => FiltersChanged(true);
    partial void OnStatusFilterIndexChanged(int value)
    {
        // Index 2 checks every status; any other index is cast to JobStatusChoice and checks only
        // that choice.
        if (value == 2) JobStatuses.SelectAll();
        else JobStatuses.Select([(JobStatusChoice)value]);
    }
    /// <summary>
    /// Index 0 checks both settings; index n checks (JobWorkSetting)(n - 1), so index 1 maps to
    /// enum value 0.
    /// </summary>
    partial void OnSettingFilterIndexChanged(int value)
    {
        if (value == 0) Settings.SelectAll();
        else Settings.Select([(JobWorkSetting)(value - 1)]);
    }
    /// <summary>
    /// Index 2 checks both states; index 1 shows only archived records and index 0 only active
    /// ones.
    /// </summary>
    partial void OnArchiveFilterIndexChanged(int value)
    {
        if (value == 2) ArchiveChoices.SelectAll();
        else ArchiveChoices.Select([value == 1]);
    }
    /// <summary>
    /// Same rule as the staff filter: null or All checks every date choice.
    /// </summary>
    partial void OnSelectedDateFilterChanged(JobDateFilterOption value)
    {
        if (value is not { Value: not JobDateFilter.All }) Dates.SelectAll();
        else Dates.Select([value.Value]);
    }
    partial void OnIsBusyChanged(bool value) => UpdatePaging();
    partial void OnEditorChanged(JobEditorViewModel value) => OnPropertyChanged(nameof(HasEditor));
    partial void OnQuickEditorChanged(QuickJobEditorViewModel value) => OnPropertyChanged(nameof(HasEditor));
    /// <summary>
    /// Mirrors the row's job and intake items; a missing item sets the matching property to null.
    /// </summary>
    partial void OnSelectedRowChanged(JobListRowViewModel value)
    {
        SelectedJob = value?.JobItem;
        SelectedIntake = value?.IntakeItem;
    }

    /// <summary>
    /// A check change resets the quick-job list to one page, updates titles that depend on the
    /// checks, and reloads without debounce.
    /// </summary>
    private void SelectionChanged()
    {
        _intakePages = 1;
        OnPropertyChanged(nameof(QuickJobsOnly));
        OnPropertyChanged(nameof(PaneTitle));
        FiltersChanged(false);
    }

    SavedListPreferences<JobListPreferencesDto> Preferences
    {
        get
        {
            // A pane uses the owner's store, so the owner and both panes share one preference
            // object. It is created on first access with load and save delegates bound to this
            // organization, a validator, the current scope and a list refresh.
            if (_workspace is not null) return _workspace.Preferences;
            if (_preferences is not null) return _preferences;
            _preferences = new(() => _jobs.GetListPreferencesAsync(new GetJobListPreferencesRequest { OrganizationId = _organizationId }),
                (value, expected) => _jobs.SaveListPreferencesAsync(new SaveJobListPreferencesAction
                {
                    OrganizationId = _organizationId, Preferences = value, ExpectedPreferences = expected
                }), value => value.IsValid(), () => _session.Selected, RefreshListsAsync);
            // Sort seen before each Changed notification. When a load (loaded is true) brings a
            // different sort, the version is bumped so a page being read with the old sort is
            // discarded.
            var previousSort = (_preferences.Value.SortBy, _preferences.Value.SortDescending);
            _preferences.Changed += loaded =>
            {
                var sort = (_preferences.Value.SortBy, _preferences.Value.SortDescending);
                // A loaded sort change makes the page being read obsolete.
                if (loaded && sort != previousSort) _filterVersion++;
                previousSort = sort;
                // Panes are created or re-applied from the new split settings before views are
                // told the layout changed.
                SynchronizePanes();
                OnPropertyChanged(nameof(Layout));
                OnPropertyChanged(nameof(LayoutError));
                OnPropertyChanged(nameof(HasLayoutError));
            };
            return _preferences;
        }
    }
    /// <summary>
    /// A pane overlays its own sort on the shared layout. Example: shared sort is column A
    /// ascending and the pane stored column B descending; the pane shows the shared columns sorted
    /// by B descending.
    /// </summary>
    public JobListPreferencesDto Layout => _pane is { } pane
        ? Preferences.Value with {SortBy = pane.SortBy, SortDescending = pane.SortDescending}
        : Preferences.Value;

    public string LayoutError => Preferences.Error;
    public bool HasLayoutError => !string.IsNullOrEmpty(LayoutError);
    public IAsyncRelayCommand SyncLayoutCommand => Preferences.SaveCommand;
    public IAsyncRelayCommand RetryLayoutCommand => Preferences.RetryCommand;

    public void SortBy(JobListColumn column)
    {
        // Undefined enum values are ignored. Example: sorted by A ascending, activating A gives A
        // descending and again A ascending; activating B gives B ascending. The sort changes which
        // rows a page holds, so the list reloads.
        if (!Enum.IsDefined(column) || !Can("jobs.view")) return;
        // Activating the current header toggles direction; another header sorts
        // ascending first.
        ChangeLayout(Layout with
        {
            SortBy = column,
            SortDescending = Layout.SortBy == column && !Layout.SortDescending
        });
        FiltersChanged(false);
    }

    /// <summary>Record a title-bar drag order without loading the table again.</summary>
    public void SetColumnOrder(IEnumerable<JobListColumn> columns)
    {
        // Materialised once so it can be validated and compared; an invalid or unchanged order, or
        // a missing view permission, saves nothing.
        var order = columns.ToArray();
        if (!(Layout with {ColumnOrder = order}).IsValid() || Layout.ColumnOrder.SequenceEqual(order) ||
            !Can("jobs.view")) return;
        ChangeLayout(Layout with {ColumnOrder = order});
    }

    /// <summary>Shows or hides one column; hiding the last visible column is ignored.</summary>
    public void SetColumnVisible(JobListColumn column, bool visible)
    {
        // Distinct keeps an already visible column from appearing twice; an invalid or unchanged
        // result, or a missing view permission, saves nothing.
        var shown = visible ? Layout.VisibleColumns.Append(column).Distinct().ToArray() : Layout.VisibleColumns.Where(item => item != column).ToArray();
        if (shown.Length == 0 || !(Layout with {VisibleColumns = shown}).IsValid() || Layout.VisibleColumns.SequenceEqual(shown) ||
            !Can("jobs.view")) return;
        ChangeLayout(Layout with {VisibleColumns = shown});
    }
    
    [RelayCommand] private void ResetLayout()
    {
        if (!Can("jobs.view")) return;
        // Every other layout field takes the DTO's default value; date colours and split settings
        // are carried over. The reload follows because the sort may change.
        ChangeLayout(new() {DateColours = Layout.DateColours, SplitView = Layout.SplitView});
        FiltersChanged(false);
    }

    /// <summary>Store the current database's calendar colours with the table layout.</summary>
    public void SetDateColours(JobDateColoursDto colours)
    {
        // Requires a real organization that is still selected rather than a permission; null
        // colours pass and are stored as null, while invalid ones are ignored.
        if (_organizationId == Guid.Empty || _session.Selected?.OrganizationId != _organizationId) return;
        if (colours is not null && !colours.IsValid()) return;
        ChangeLayout(Layout with {DateColours = colours});
    }
    
    /// <summary>Record a finished resize without rebuilding the loaded page.</summary>
    public void SetColumnWidths(IReadOnlyDictionary<JobListColumn, double> widths)
    {
        // Skipped when every given width already equals the stored width after rounding to one
        // decimal. Example: stored 120.0 and a resize ending at 120.04 rounds to 120.0, so nothing
        // is saved. Otherwise the new widths are merged into the stored ones.
        if (!Can("jobs.view") || !ListColumnWidths.IsValid(widths) || widths.All(pair =>
                Layout.ColumnWidths.TryGetValue(pair.Key, out var width) && width == Math.Round(pair.Value, 1))) return;
        ChangeLayout(Layout with {ColumnWidths = ListColumnWidths.Merge(Layout.ColumnWidths, widths)});
    }

    [RelayCommand] private void ResetColumnWidths()
    {
        // Clears only when some width is stored, so an unchanged layout is not saved again.
        if (Can("jobs.view") && Layout.ColumnWidths.Count > 0)
            ChangeLayout(Layout with { ColumnWidths = new Dictionary<JobListColumn, double>() });
    }

    /// <summary>Save a layout change; a pane keeps its own sort in the split view.</summary>
    void ChangeLayout(JobListPreferencesDto layout)
    {
        // The owner or a standalone list writes the layout as given.
        if (_workspace is null || _pane is null)
        {
            Preferences.Change(layout);
            return;
        }
        // A pane keeps the owner's top-level sort and writes its own sort into its split slot
        // along with the other layout changes. _pane is updated first so this pane's Layout
        // already carries the new sort.
        var complete = _workspace.Layout;
        var pane = _pane with
        {
            SortBy = layout.SortBy,
            SortDescending = layout.SortDescending
        };
        var split = complete.SplitView;
        _pane = pane;
        Preferences.Change(layout with
        {
            SortBy = complete.SortBy,
            SortDescending = complete.SortDescending,
            SplitView = split with
            {
                First = _firstPane ? pane : split.First,
                Second = _firstPane ? split.Second : pane
            }
        });
    }

    /// <summary>The personal default starts only after a database is open.</summary>
    Task LoadLayoutAsync() =>
        _organizationId == Guid.Empty ? Task.CompletedTask : Preferences.LoadAsync();
    public Task InitializePreferencesAsync() => LoadLayoutAsync();
    
    /// <summary>Applies a synchronised backend change without disturbing any unsaved table edits.</summary>
    public async Task RefreshLiveAsync(WorkspaceChangedEvent change = null)
    {
        // Changes for other organizations are ignored. A null change runs every branch below
        // except the customer-label reload.
        if (change is not null && change.OrganizationId != _organizationId) return;
        if (change is null or { Kind: WorkspaceChangeKind.OrganizationAdministration })
        {
            await LoadAssignmentFiltersAsync();
            // Snapshots with ToArray, since the editor lists can change during these awaits.
            foreach (var job in _editors.ToArray()) await job.LoadAssigneesAsync();
        }
        if (change is null or { Kind: WorkspaceChangeKind.JobPreferences or WorkspaceChangeKind.PersonalPreferences })
            await Preferences.InvalidateAsync();
        // Administration changes are not among the kinds handled by the next block, so the list is
        // read once here and not twice.
        if (change?.Kind == WorkspaceChangeKind.OrganizationAdministration) await RefreshListsAsync();
        if (change is null or { Kind: WorkspaceChangeKind.Jobs or WorkspaceChangeKind.JobPreferences or WorkspaceChangeKind.PersonalPreferences })
        {
            await RefreshListsAsync();
            // A change naming one record refreshes only its editors.
            foreach (var job in _editors.ToArray())
                if (change?.RecordId is not { } recordId || job.JobId == recordId) await job.RefreshLiveAsync();
            foreach (var quickJob in _quickEditors.ToArray()) await quickJob.RefreshLiveAsync();
        }
        if (change is null or { Kind: WorkspaceChangeKind.ItemSuggestions })
        {
            var suggestions = ItemSuggestionsEditor;
            if (suggestions is not null) await suggestions.RefreshLiveAsync();
            foreach (var job in _editors.ToArray()) await job.LoadItemSuggestionsAsync();
        }
        if (change?.Kind == WorkspaceChangeKind.Customers)
            foreach (var job in _editors.ToArray()) await job.LoadCustomerLabelsAsync();
    }
    
    /// <summary>
    /// A multi-pane workspace is a passive presentation owner. Its active panes
    /// keep their independent queries; the empty owner only shares commands.
    /// </summary>
    public JobsViewModel Records => _workspace ?? this;
    public JobsViewModel FirstPane { get; private set; }
    public JobsViewModel SecondPane { get; private set; }
    public bool IsPane => _workspace is not null;
    /// <summary>
    /// Only the owner can be split, and not while a dashboard section is shown.
    /// </summary>
    public bool IsSplit =>
        !IsPane && !_dashboardList && Layout.SplitView.Enabled && Can("jobs.view");
    public bool ShowCreateActions => !IsPane && CanCreate;
    public bool CanSplit => !IsPane && Can("jobs.view");
    /// <summary>
    /// With exactly one work setting checked the title names it; otherwise the slot decides.
    /// </summary>
    public string PaneTitle => Settings.Count == 1
        ? Settings.Values[0] == JobWorkSetting.Workshop ? "Workshop" : "Mobile"
        : _firstPane ? "First view" : "Second view";
    /// <summary>
    /// The initializer sets the new pane's private fields. A pane reads the session itself, so its
    /// organization is fixed when it is created.
    /// </summary>
    private JobsViewModel CreatePane(bool first) => new(_session, _jobs, _customers, _connectionAccess)
    {
        _workspace = this, _firstPane = first, AssignmentFilters = AssignmentFilters
    };
    private void SynchronizePanes()
    {
        // Panes are created once and then kept, even when split is turned off; each call
        // re-applies the stored slots, and ApplyPane skips a slot whose value is unchanged.
        if (IsPane) return;
        if (IsSplit)
        {
            FirstPane ??= CreatePane(true);
            SecondPane ??= CreatePane(false);
            FirstPane.ApplyPane(Layout.SplitView.First);
            SecondPane.ApplyPane(Layout.SplitView.Second);
        }
        OnPropertyChanged(nameof(IsSplit)); OnPropertyChanged(nameof(CanSplit));
    }
    
    /// <summary>
    /// Views are notified first because a shared layout change, such as columns or widths, reaches
    /// a pane even when its own slot is unchanged.
    /// </summary>
    private void ApplyPane(JobPanePreferencesDto value)
    {
        // Error state belongs to the shared owner, not to a pane's local
        // working filters.
        OnPropertyChanged(nameof(Layout));
        OnPropertyChanged(nameof(LayoutError));
        OnPropertyChanged(nameof(HasLayoutError));
        // Compared by reference, then by JSON form, because preference reloads create new objects
        // with equal contents; reapplying those would reset the pane's working filters.
        if (ReferenceEquals(value, _pane) || _pane is not null &&
            JsonSerializer.Serialize(_pane) == JsonSerializer.Serialize(value)) return;
        // Assignments are batched under the flag so no per-property load starts; the version bump
        // and stored page make the next RefreshAsync read this pane's stored page.
        _applyingDashboardFilter = true;
        try
        {
            _pane = value; Search = value.Search; Restore(JobStatuses, value.Statuses);
            Restore(Settings, value.Settings); Restore(Dates, value.Dates);
            Restore(ArchiveChoices, value.Archived); RestoreStaff(value); _intakePages = 1;
            // Invalidate work left by the previous stored filter.
            _filterVersion++;
            _restorePage = value.Page;
        }
        finally { _applyingDashboardFilter = false; }
        OnPropertyChanged(nameof(PaneTitle));
        UpdatePaging();
    }
    
    private static void Restore<T>(CheckedSelection<T> selection, T[] values)
    {
        // A null stored array means the filter was left fully checked.
        if (values is null) selection.SelectAll();
        else selection.Select(values);
    }
    
    private void RestoreStaff(JobPanePreferencesDto value)
    {
        // Stored member ids no longer offered are dropped; Mine and Unassigned come back from
        // their flags.
        if (value.Members is null) { Staff.SelectAll(); return; }
        Staff.Select(StaffOptions(AssignmentFilters).Select(option => option.Item1)
            .Where(staff => staff.Item1 switch
            {
                JobAssignmentFilter.Mine => value.Mine,
                JobAssignmentFilter.Unassigned => value.Unassigned,
                _ => staff.Item2 is { } id && value.Members.Contains(id)
            }));
    }

    /// <summary>
    /// Refreshes only the selection choices whose assignee membership changed.
    /// A pane's visible table and page state stay untouched.
    /// </summary>
    private void UpdatePaneMembers()
    {
        // Only panes update here; the flag keeps the staff re-selection from starting a load of
        // the pane's table.
        if (_pane is null || _workspace is null) return;
        _applyingDashboardFilter = true;
        try
        {
            AssignmentFilters = _workspace.AssignmentFilters;
            Staff.ReplaceOptions(StaffOptions(AssignmentFilters));
            RestoreStaff(_pane);
        }
        finally { _applyingDashboardFilter = false; }
    }
    
    private void RememberPane(JobPanePreferencesDto value)
    {
        var workspace = _workspace;
        // Nothing is stored unless the owner is split and the connection is writable. The owner,
        // having no _pane, writes the whole layout with only this slot replaced.
        if (workspace is not { IsSplit: true } || _connectionAccess?.IsReadOnly == true) return;
        _pane = value;
        var split = workspace.Layout.SplitView;
        workspace.ChangeLayout(workspace.Layout with
        {
            SplitView = split with
            {
                First = _firstPane ? value : split.First,
                Second = _firstPane ? split.Second : value
            }
        });
    }
    
    private void RememberPaneFilters()
    {
        // Runs once per batch of pane filter changes and stores the pane at page 1. Staff checks
        // are split into member ids plus Mine and Unassigned flags; a null staff selection stores
        // null members, which RestoreStaff brings back as all checked.
        if (_pane is null || !_paneFiltersChanged || _workspace?.IsSplit != true) return;
        _paneFiltersChanged = false;
        var staff = Staff.FilterValues;
        RememberPane(_pane with
        {
            Search = Search, Statuses = JobStatuses.FilterValues, Settings = Settings.FilterValues,
            Dates = Dates.FilterValues, Archived = ArchiveChoices.FilterValues,
            Members = staff?.Where(item => item.Item2.HasValue).Select(item => item.Item2!.Value).ToArray(),
            Mine = staff?.Any(item => item.Item1 == JobAssignmentFilter.Mine) == true,
            Unassigned = staff?.Any(item => item.Item1 == JobAssignmentFilter.Unassigned) == true, Page = 1
        });
    }
    
    [RelayCommand] private async Task ToggleSplitAsync()
    {
        // Pending pane edits are saved first so the split change does not lose a debounced filter;
        // leaving dashboard mode lets the new split setting take effect.
        if (!CanSplit || _connectionAccess?.IsReadOnly == true) return;
        SavePendingPaneFilters();
        var split = !IsSplit; _dashboardList = false;
        ChangeLayout(Layout with
        {
            SplitView = Layout.SplitView with {Enabled = split}
        });
        await RefreshListsAsync();
    }

    [RelayCommand] private void RotateSplit()
    {
        if (IsSplit && _connectionAccess?.IsReadOnly != true)
            ChangeLayout(Layout with
            {
                SplitView = Layout.SplitView with { Stacked = !Layout.SplitView.Stacked }
            });
    }

    /// <summary>
    /// Record the proportional share chosen by the resize grip. Bounds match
    /// the presentation's minimum pane size and the preference contract.
    /// </summary>
    public void SetSplitShare(double share)
    {
        // Example: 0.85 is clamped to 0.8 and 0.33333 rounds to 0.333; an unchanged share saves
        // nothing.
        if (!IsSplit || !double.IsFinite(share) || _connectionAccess?.IsReadOnly == true) return;
        share = Math.Round(Math.Clamp(share, .2, .8), 3);
        if (Layout.SplitView.FirstShare != share)
            ChangeLayout(Layout with {SplitView = Layout.SplitView with {FirstShare = share}});
    }
    
    private void SavePendingPaneFilters()
    {
        // A debounced apply would save later; cancelling and saving now captures the edits before
        // the layout changes.
        foreach (var pane in new[] { FirstPane, SecondPane })
        {
            pane?.ApplyFiltersCommand.Cancel(); pane?.RememberPaneFilters();
        }
    }
    
    public void ShowPersonalViews()
    {
        // Leaves dashboard mode; only split panes need a reload, and that reload is started
        // without awaiting it.
        if (!_dashboardList) return;
        _dashboardList = false;
        SynchronizePanes();
        if (IsSplit) RefreshListsAsync();
    }
    
    /// <summary>Refreshes the single list or both split panes.</summary>
    private Task RefreshListsAsync() => IsPane
        ? Records.RefreshListsAsync()
        : IsSplit && FirstPane is not null && SecondPane is not null
            ? Task.WhenAll(FirstPane.RefreshAsync(), SecondPane.RefreshAsync())
            : RefreshAsync();
    
    /// <summary>Dashboard actions show one complete view in the single list.</summary>
    public Task ShowDashboardSectionAsync(JobDashboardSection section)
    {
        // Saves pane edits, then switches to one complete list. The filter assignments are batched
        // so a single page-1 load follows; archived records are hidden and every work setting is
        // shown.
        SavePendingPaneFilters(); _dashboardList = true;
        OnPropertyChanged(nameof(IsSplit));
        _applyingDashboardFilter = true;
        try
        {
            Search = string.Empty;
            ArchiveChoices.Select([false]);
            Settings.SelectAll();
            SelectedAssignmentFilter = section == JobDashboardSection.MyJobs ? MyAssignments : AllAssignments;
            ArchiveFilterIndex = 0; SettingFilterIndex = 0;
            // Index 4 is used for the needs-details section, 1 for awaiting review and 0
            // otherwise; OnStatusFilterIndexChanged casts it to one status choice.
            StatusFilterIndex = section == JobDashboardSection.NeedsDetails ? 4
                : section == JobDashboardSection.AwaitingReview ? 1 : 0;
            var filter = section switch
            {
                JobDashboardSection.Today => JobDateFilter.Today,
                JobDashboardSection.Tomorrow => JobDateFilter.Tomorrow,
                JobDashboardSection.ThisWeek => JobDateFilter.ThisWeek,
                JobDashboardSection.LastWeek => JobDateFilter.LastWeek,
                JobDashboardSection.NextWeek => JobDateFilter.NextWeek,
                JobDashboardSection.Overdue => JobDateFilter.Overdue,
                _ => JobDateFilter.All
            };
            SelectedDateFilter = DateFilters.Single(option => option.Value == filter);
            // Property setters skip their handlers when the value is unchanged, so the handlers
            // are called directly to force the matching checks.
            OnStatusFilterIndexChanged(StatusFilterIndex);
            OnSelectedDateFilterChanged(SelectedDateFilter);
            OnSelectedAssignmentFilterChanged(SelectedAssignmentFilter);
        }
        finally { _applyingDashboardFilter = false; }
        // Keeps quick jobs listed beside open jobs in this view until the user changes a filter.
        _pinDashboardIntakes = true;
        _intakePages = 1; _filterVersion++; UpdatePaging(); ApplyFiltersCommand.Cancel();
        return RequestLoadAsync(1);
    }
    
    public Task RefreshCalendarAsync(DateTimeOffset now)
    {
        // Due cues are presentation state only; retain filters and expanded rows.
        foreach (var row in Rows) row.RefreshDateCue(now);
        // Date cues refresh on every call, but a reload happens only when the local day changed
        // and a relative date filter is active. Example: just after midnight with Today checked,
        // the list reloads at page 1.
        var day = DateOnly.FromDateTime(now.LocalDateTime);
        if (_calendarDate == day) return Task.CompletedTask;
        _calendarDate = day;
        // Unfiltered date rows are all dates/quick jobs; only relative date
        // filters can change merely because the calendar day changed.
        if (Dates.AllChecked || QuickJobsOnly) return Task.CompletedTask;
        _filterVersion++;UpdatePaging();ApplyFiltersCommand.Cancel();
        return RequestLoadAsync(1);
    }
    
    private async Task LoadAsync(int page)
    {
        // A second load while one runs is ignored here; RequestLoadAsync queues it instead.
        if (IsBusy || !Can("jobs.view")) return;
        // Scope and request version are captured with the filter values, so a
        // response for an older filter or another organization is discarded.
        var scope = _session.Selected;
        var filterVersion = _filterVersion;
        var search = Search;
        var choices = JobStatuses.Values;
        var quickJobsOnly = QuickJobsOnly;
        // An empty choice in any filter matches nothing.
        var nothingSelected = choices.Count == 0 || ArchiveChoices.Count == 0 ||
                              !quickJobsOnly && (Settings.Count == 0 || Staff.Count == 0 || Dates.Count == 0);
        // Intakes are read for quick-only views, for a dashboard view that includes open jobs, or
        // when Needs details is checked with settings, staff and dates all unfiltered. Example:
        // Open and Needs details checked with one work setting chosen reads jobs only.
        var includeIntakes = !nothingSelected && (quickJobsOnly ||
                             _pinDashboardIntakes && JobStatuses.Contains(JobStatusChoice.Open) ||
                             JobStatuses.Contains(JobStatusChoice.NeedsDetails) && Settings.AllChecked &&
                             Staff.AllChecked && Dates.AllChecked);
        // One checked state filters by it and both checked send null; no checks never reaches a
        // request.
        bool? archived = ArchiveChoices.Count == 1 ? ArchiveChoices.Values[0] : null;
        // Examples: {Open} sends Status Open; {ItemsOutstanding} alone sends Status Completed with
        // OutstandingItemsOnly; {Open, ItemsOutstanding} sends no single Status, Statuses [Open]
        // and IncludeOutstandingItems. Statuses is null when every choice is checked.
        var statuses = new List<JobStatus>();
        if (choices.Contains(JobStatusChoice.Open)) statuses.Add(JobStatus.Open);
        if (choices.Contains(JobStatusChoice.Completed)) statuses.Add(JobStatus.Completed);
        if (choices.Contains(JobStatusChoice.Closed)) statuses.Add(JobStatus.Closed);
        var outstandingOnly = choices.SequenceEqual(new[] { JobStatusChoice.ItemsOutstanding });
        JobStatus? status = null;
        if (!choices.Contains(JobStatusChoice.ItemsOutstanding) && statuses.Count == 1) status = statuses[0];
        else if (outstandingOnly) status = JobStatus.Completed;
        var staff = Staff.Values;
        // A single checked staff choice is sent as one assignment filter; with every choice
        // checked AllChecked wins and no staff filter is sent.
        var selectedSingleStaff = staff.Count == 1 && !Staff.AllChecked;
        IsBusy = true; ErrorMessage = string.Empty;
        try
        {
            JobPageDto loadedJobs;
            // No job request is made when only quick jobs are listed or a filter has nothing
            // checked; an empty page object is used.
            if (quickJobsOnly || nothingSelected) loadedJobs = new();
            else
            {
                var jobsResponse = await _jobs.GetPageAsync(new GetJobsRequest
                {
                    OrganizationId = _organizationId,
                    Search = search,
                    PageNumber = page,
                    Archived = archived,
                    AssignmentFilter = selectedSingleStaff ? staff[0].Item1 : JobAssignmentFilter.All,
                    AssignedToAccountId = selectedSingleStaff ? staff[0].Item2 : null,
                    StaffIds = Staff.AllChecked || selectedSingleStaff ? null : staff
                        .Where(item => item.Item2.HasValue).Select(item => item.Item2!.Value).ToArray(),
                    IncludeMine = staff.Any(item => item.Item1 == JobAssignmentFilter.Mine),
                    IncludeUnassigned = staff.Any(item => item.Item1 == JobAssignmentFilter.Unassigned),
                    Status = status,
                    Statuses = JobStatuses.AllChecked ? null : statuses,
                    IncludeOutstandingItems = choices.Contains(JobStatusChoice.ItemsOutstanding),
                    OutstandingItemsOnly = outstandingOnly,
                    WorkSetting = Settings.Count == 1 ? Settings.Values[0] : null,
                    DateFilter = Dates.Count == 1 ? Dates.Values[0] : JobDateFilter.All,
                    Dates = Dates.AllChecked || Dates.Count == 1 ? null : Dates.Values,
                    // Run the operational calendar in this user's zone.
                    TimeZoneId = TimeZoneInfo.Local.Id,
                    SortBy = Layout.SortBy,
                    SortDescending = Layout.SortDescending
                });
                // Dropped without touching rows if filters, organization or permission changed
                // during the await; a newer filter change queues its own load.
                if (!IsCurrentLoad(filterVersion, scope)) return;
                if (jobsResponse is not { Success: true, Data: { } jobData })
                {
                    ErrorMessage = jobsResponse.ErrorMessage ?? "Jobs could not be loaded.";
                    return;
                }
                loadedJobs = jobData;
            }
            // An empty page after the first falls back to an earlier page.
            if (!quickJobsOnly && page > 1 && loadedJobs.Items.Count == 0)
            {
                // Example: refreshing page 3, the current page, after its last jobs vanished
                // queues page 2; Next from page 2 to an empty page 3 queues page 1. The current
                // rows stay until that load finishes.
                _pendingRefreshPage = page == _page ? page - 1 : 1;
                return;
            }
            var loadedIntakes = new List<JobIntakeDto>();
            JobIntakePageDto loadedPage = null;
            // Intake pages are read one by one from 1 up to _intakePages and stop early when the
            // server reports no more.
            for (var intakePage = 1; includeIntakes && intakePage <= _intakePages; intakePage++)
            {
                var intakesResponse = await _jobs.GetIntakesAsync(new GetJobIntakesRequest
                {
                    OrganizationId = _organizationId, PageNumber = intakePage,
                    Archived = archived, Search = search
                });
                if (!IsCurrentLoad(filterVersion, scope)) return;
                if (intakesResponse is not { Success: true, Data: { } intakeData })
                {
                    ErrorMessage = intakesResponse.ErrorMessage ?? "Quick jobs could not be loaded.";
                    return;
                }
                loadedPage = intakeData;
                loadedIntakes.AddRange(intakeData.Items);
                if (!intakeData.HasMore) break;
            }
            // No await may occur after rows advance to the newly collected
            // filter version.
            var previousSelection = SelectedRow;
            Jobs.Clear(); Intakes.Clear();
            foreach (var job in loadedJobs.Items)
                Jobs.Add(new JobListItemViewModel(job));
            // Consecutive intake pages can repeat a record that moved between reads, so each
            // intake appears once.
            foreach (var intake in loadedIntakes.DistinctBy(item => item.IntakeId))
                Intakes.Add(new JobIntakeListItemViewModel(intake));
            Rows.Refresh(Intakes.Select(intake => new JobListRowViewModel(intake)).Concat(
                Jobs.Select(job => new JobListRowViewModel(job))),
                (page, filterVersion));
            // A selection whose row object was replaced moves to the new row with the same Id and
            // kind; without a match it becomes null.
            if (previousSelection is null || SelectedRow is null || !Rows.Contains(SelectedRow))
                SelectedRow = previousSelection is null ? null : Rows
                    .FirstOrDefault(row => row.Id == previousSelection.Id && row.IsQuick == previousSelection.IsQuick);
            _page = loadedJobs.PageNumber;
            // A pane stores the page it now shows, so a later ApplyPane restores it.
            if (_pane is not null && _pane.Page != _page) RememberPane(_pane with { Page = _page });
            _hasMore = loadedJobs.HasMore;
            // Marking the version loaded re-enables paging once IsBusy turns false and
            // UpdatePaging runs.
            _loadedFilterVersion = filterVersion;
            PendingIntakeCount = loadedPage?.PendingIntakeCount ?? 0;
            HasMoreIntakes = loadedPage?.HasMore == true;
        }
        catch { if (IsCurrentLoad(filterVersion, scope)) ErrorMessage = "The list could not be loaded. Check the connection and try again."; }
        finally
        {
            OnPropertyChanged(nameof(HasItems));
            OnPropertyChanged(nameof(PageDisplay));
            // Runs after stale or failed reads too, so IsBusy is cleared and queued work still
            // happens.
            await FinishLoadingAsync();
        }
    }
    
    /// <summary>
    /// Also used by the catch, so a failed stale read shows no error.
    /// </summary>
    private bool IsCurrentLoad(int filterVersion, OrganizationDto scope) =>
        filterVersion == _filterVersion && ReferenceEquals(scope, _session.Selected) && Can("jobs.view");
    
    private async Task FinishLoadingAsync()
    {
        // The queued page loads before a queued open, so the open finds the rows of the latest
        // filter; that LoadAsync ends with its own call here, which handles anything queued
        // meanwhile.
        IsBusy = false;
        if (_pendingRefreshPage is { } pendingPage)
        {
            _pendingRefreshPage = null;
            await LoadAsync(pendingPage);
        }

        var pendingOpen = _pendingOpenJob;
        if (pendingOpen is not null)
        {
            _pendingOpenJob = null;
            await OpenJobAsync(pendingOpen);
        }
    }

    private void UpdatePaging()
    {
        OnPropertyChanged(nameof(CanPrevious)); OnPropertyChanged(nameof(CanNext));
        PreviousCommand.NotifyCanExecuteChanged(); NextCommand.NotifyCanExecuteChanged();
    }
    private bool Can(string permission)
    {
        // Returns false with no selected organization, when another organization is selected, or
        // without the given permission.
        var scope = _session.Selected;
        // Every permission also requires access to the jobs list itself.
        return scope?.PermissionSnapshot is { } snapshot
            && scope.OrganizationId == _organizationId && snapshot.Can("jobs.view")
            && snapshot.Can(permission);
    }

    /// <summary>
    /// CanExecute follows CanPrevious and CanNext, which UpdatePaging re-evaluates.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrevious))]
    private Task PreviousAsync() => LoadAsync(_page - 1);

    [RelayCommand(CanExecute = nameof(CanNext))]
    private Task NextAsync() => LoadAsync(_page + 1);

    [RelayCommand]
    private Task MoreQuickJobsAsync()
    {
        // Every intake page from 1 is read again with one more page added; the job page stays
        // where it is when filters are loaded.
        if (IsBusy || !HasMoreIntakes) return Task.CompletedTask;
        _intakePages++;
        return RefreshAsync();
    }

    [RelayCommand] private void NewJob()
    {
        if (CanCreate)
            ShowEditor(new(_jobs, _session, RefreshListsAsync, customers: _customers));
    }

    [RelayCommand] private async Task ManageItemSuggestionsAsync()
    {
        // One item-suggestions editor at a time; the callback passed to it reloads suggestions in
        // each open job editor.
        if (!CanViewItemSuggestions || ItemSuggestionsEditor is not null) return;
        var editor = new JobItemSuggestionsViewModel(_jobs, _session, () => Task.WhenAll(_editors.ToArray()
            .Select(job => job.LoadItemSuggestionsAsync())));
        ItemSuggestionsEditor = editor;
        await editor.LoadAsync();
    }

    public void CloseEditor(JobItemSuggestionsViewModel editor)
    {
        if (ReferenceEquals(ItemSuggestionsEditor, editor)) ItemSuggestionsEditor = null;
    }

    /// <summary>Start a matching job from a newly created customer.</summary>
    public void NewJobForCustomer(CustomerDto customer)
    {
        // Archived customers, customers of another organization or a missing customers service
        // start nothing.
        if (!CanCreate || !Can("customers.view") || customer.IsArchived ||
            customer.OrganizationId != _organizationId || _customers is null) return;
        var editor = new JobEditorViewModel(_jobs, _session, RefreshListsAsync, customers: _customers);
        editor.SelectCustomerSuggestion(customer);
        ShowEditor(editor);
    }

    [RelayCommand] private void QuickJob()
    {
        if (!CanCreate) return;
        ShowQuickEditor(new QuickJobEditorViewModel(_jobs, _session, RefreshListsAsync));
    }

    [RelayCommand] private async Task OpenJobAsync(JobListItemViewModel item)
    {
        if (item is null || !Can("jobs.view")) return;
        // Opening a job while a filter is still reading waits until that
        // read has finished.
        if (IsBusy) { _pendingOpenJob = item; return; }
        // An already open editor is made current and requested again instead of opening a second
        // one.
        var existing = _editors.FirstOrDefault(editor => editor.JobId == item.Job.JobId);
        if (existing is not null) { Editor = existing; EditorRequested?.Invoke(existing); return; }
        // Read-only accounts open the visible row's data without another server read.
        if (_connectionAccess is { IsReadOnly: true }) { ShowEditor(new(_jobs, _session, RefreshListsAsync, item.Job, customers: _customers)); return; }
        // IsBusy stays set through the read and history load, and FinishLoadingAsync then runs
        // anything queued meanwhile; an organization switch during the read discards the result.
        var scope = _session.Selected;
        IsBusy = true; ErrorMessage = string.Empty;
        try
        {
            var loaded = await _jobs.GetAsync(new GetJobRequest { OrganizationId = _organizationId, JobId = item.Job.JobId });
            if (!ReferenceEquals(scope, _session.Selected)) return;
            if (!loaded.Success || loaded.Data is null)
            {
                ErrorMessage = loaded.ErrorMessage ?? "The job could not be loaded.";
                return;
            }
            var editor = new JobEditorViewModel(_jobs, _session, RefreshListsAsync, loaded.Data, customers: _customers);
            ShowEditor(editor);
            await editor.InitializeHistoryAsync();
        }
        catch { ErrorMessage = "The job could not be loaded. Check the connection and try again."; }
        finally { await FinishLoadingAsync(); }
    }

    [RelayCommand] private void OpenCapture(JobIntakeListItemViewModel item)
    {
        if (item is null || !Can("jobs.view")) return;
        // An open draft is requested again without changing QuickEditor.
        var existing = _quickEditors.FirstOrDefault(editor => editor.IntakeId == item.Intake.IntakeId);
        if (existing is not null) { QuickEditorRequested?.Invoke(existing); return; }
        ShowQuickEditor(new QuickJobEditorViewModel(_jobs, _session, RefreshListsAsync, item.Intake));
    }

    public async Task ChangeSelectedStatusAsync(IReadOnlyList<JobListRowViewModel> selection, JobRowAction action)
    {
        // Unsupported actions throw before any state changes; the busy check keeps two batches
        // from overlapping.
        if (IsBusy || _connectionAccess?.IsReadOnly == true || selection.Count == 0) return;
        var target = action switch
        {
            JobRowAction.Close => JobStatus.Closed,
            JobRowAction.Reopen => JobStatus.Open,
            JobRowAction.ReturnForReview => JobStatus.Completed,
            _ => throw new ArgumentOutOfRangeException(nameof(action))
        };
        var scope = _session.Selected;
        var changed = 0;
        string failure = null;
        // Presentation rows can briefly appear twice while a refresh swaps
        // pages. Apply each durable job once.
        var rows = selection.DistinctBy(row => (row.Id, row.IsQuick)).ToArray();
        IsBusy = true; ActionMessage = string.Empty;
        try
        {
            // Rows change one at a time. Eligible, not CanRunRowAction, is rechecked because
            // IsBusy is now set and would refuse every row. A scope change stops the batch and
            // suppresses the summary.
            foreach (var row in rows)
            {
                if (!ReferenceEquals(scope, _session.Selected)) return;
                // Any job that changed elsewhere keeps its own conflict result.
                if (!Eligible(row, action) || row.JobItem is not { } item) continue;
                var response = await _jobs.SetStatusAsync(new SetJobStatusAction
                {
                    OrganizationId = _organizationId, JobId = row.Id,
                    ExpectedRevision = item.Job.Revision, Status = target
                });
                if (!ReferenceEquals(scope, _session.Selected)) return;
                // The first failure message is kept and the loop continues with the remaining
                // rows.
                if (!response.Success) { failure ??= response.ErrorMessage ?? "Refresh and check the job."; continue; }
                changed++;
                if (Records._editors.FirstOrDefault(editor => editor.JobId == row.Id) is { } opened)
                    await opened.RefreshLiveAsync();
            }
        }
        catch { failure = "Check the connection and review the latest job statuses."; }
        finally
        {
            if (ReferenceEquals(scope, _session.Selected))
            {
                // Example: three rows, two closed and one refused gives '2 of 3 jobs closed.' plus
                // the first failure. Rows skipped as ineligible leave ActionFailed false and use
                // the default sentence.
                var verb = action == JobRowAction.Reopen ? "reopened" :
                    action == JobRowAction.Close ? "closed" : "returned for review";
                ActionFailed = failure is not null;
                ActionMessage = changed == rows.Length
                    ? $"{changed} {(changed == 1 ? "job" : "jobs")} {verb}."
                    : $"{changed} of {rows.Length} jobs {verb}. {failure ?? "The other jobs are not eligible."}";
                await RefreshListsAsync();
            }
            await FinishLoadingAsync();
        }
    }

    /// <summary>Archives or restores one row against its expected revision.</summary>
    private async Task SetRowArchivedAsync(JobListRowViewModel row, bool archived)
    {
        // The row's revision is sent with the change; a refused change shows its error and skips
        // the refresh.
        var scope = _session.Selected;
        IsBusy = true; ErrorMessage = string.Empty;
        try
        {
            if (row.IntakeItem is { } intake)
            {
                var intakeResult = await _jobs.SetIntakeArchivedAsync(new()
                {
                    OrganizationId = _organizationId, IntakeId = row.Id,
                    ExpectedRevision = intake.Intake.Revision, Archived = archived
                });
                if (!ReferenceEquals(scope, _session.Selected)) return;
                if (!intakeResult.Success)
                { ErrorMessage = intakeResult.ErrorMessage ?? "The quick job could not be updated."; return; }
            }
            else
            {
                var jobResult = await _jobs.SetArchivedAsync(new()
                {
                    OrganizationId = _organizationId, JobId = row.Id,
                    ExpectedRevision = row.JobItem!.Job.Revision, Archived = archived
                });
                if (!ReferenceEquals(scope, _session.Selected)) return;
                if (!jobResult.Success) { ErrorMessage = jobResult.ErrorMessage ?? "The job could not be updated."; return; }
            }
            await RefreshListsAsync();
            // Keep open editors in step with the new archive state.
            foreach (var job in Records._editors.Where(item => item.JobId == row.Id).ToArray()) await job.RefreshLiveAsync();
            foreach (var quickJob in Records._quickEditors.Where(item => item.IntakeId == row.Id).ToArray()) await quickJob.RefreshLiveAsync();
        }
        catch { if (ReferenceEquals(scope, _session.Selected)) ErrorMessage = "The change could not be confirmed. Check the connection and review the latest record."; }
        finally { await FinishLoadingAsync(); }
    }

    [RelayCommand]
    private async Task ConvertCaptureAsync(QuickJobEditorViewModel quick = null)
    {
        // Without an argument the current quick editor is converted.
        quick ??= QuickEditor;
        if (!CanConvert || quick is null || quick.IsBusy || quick.IsArchived) return;
        // Unsaved or never-saved drafts are saved first; a failed save stops the conversion.
        if ((quick.SavedIntake is null || quick.IsDirty) && !await quick.SaveForConversionAsync()) return;
        // Rechecked after the save: access may have changed during it, and the saved intake may
        // already be converted or archived.
        if (!CanConvert || quick.SavedIntake is not { ConvertedJobId: null, IsArchived: false })
        {
            quick.ErrorMessage = "This quick job has already become a job, or your access has changed. Refresh the jobs list.";
            return;
        }
        // Reuse only the exact job converted from this capture. A second
        // editor for a different capture must not redirect here.
        if (_editors.FirstOrDefault(editor => editor.SourceIntakeId == quick.SavedIntake.IntakeId) is { } existing)
        { EditorRequested?.Invoke(existing); return; }
        // The saved intake is taken before CloseEditor, and the new job editor is built from it.
        var capture = quick.SavedIntake;
        // The quick-job editor closes and the converted job opens in its place.
        CloseEditor(quick);
        CaptureConverted?.Invoke(quick);
        ShowEditor(new JobEditorViewModel(_jobs, _session, RefreshListsAsync, capture: capture, customers: _customers));
        ErrorMessage = string.Empty;
    }

    private void ShowEditor(JobEditorViewModel editor)
    {
        // The editor becomes current and the view is asked to show it.
        _editors.Add(editor); Editor = editor; EditorRequested?.Invoke(editor);
    }
    private void ShowQuickEditor(QuickJobEditorViewModel editor)
    {
        _quickEditors.Add(editor); QuickEditor = editor; QuickEditorRequested?.Invoke(editor);
    }

    public void CloseEditor(JobEditorViewModel editor)
    {
        // Closing the current editor makes the most recently opened remaining one current, or
        // none.
        _editors.Remove(editor); if (ReferenceEquals(Editor, editor)) Editor = _editors.LastOrDefault();
    }
    public void CloseEditor(QuickJobEditorViewModel editor)
    {
        _quickEditors.Remove(editor); if (ReferenceEquals(QuickEditor, editor)) QuickEditor = _quickEditors.LastOrDefault();
    }

    public void DiscardEditor(bool force = false)
    {
        // Leaving the workspace must not discard busy work.
        if (!force && HasPendingOperation) return;
        // Everything is dropped without saving; only EditorsClosed is raised, not
        // ItemSuggestionsClosed.
        _editors.Clear(); _quickEditors.Clear(); Editor = null; QuickEditor = null; ItemSuggestionsEditor = null;
        ErrorMessage = string.Empty;
        EditorsClosed?.Invoke();
    }

    /// <summary>Disable actions in editors that outlived a live membership revocation.</summary>
    public void RefreshAccess()
    {
        // Panes update first; the owner then re-evaluates IsSplit, which depends on permission.
        FirstPane?.RefreshAccess();
        SecondPane?.RefreshAccess();
        if (!IsPane) SynchronizePanes();
        foreach (var editor in _editors)
        {
            editor.RefreshState();
            editor.CompletionDraft?.RefreshAccess();
        }
        foreach (var quickJob in _quickEditors) quickJob.RefreshAccess();
        ItemSuggestionsEditor?.RefreshAccess();
        // A suggestions editor that can no longer be viewed is closed and reported.
        if (!CanViewItemSuggestions && ItemSuggestionsEditor is { } suggestions)
        { ItemSuggestionsEditor = null; ItemSuggestionsClosed?.Invoke(suggestions); }
        if (!Can("jobs.view"))
        {
            // Losing list access invalidates in-flight loads, drops queued work, and forcibly
            // discards editors and rows.
            _filterVersion++;
            ApplyFiltersCommand.Cancel();
            _pendingRefreshPage = null; _pendingOpenJob = null;
            ActionMessage = string.Empty;
            DiscardEditor(true);
            ClearRows();
        }
        OnPropertyChanged(nameof(CanCreate)); OnPropertyChanged(nameof(ShowCreateActions));
        OnPropertyChanged(nameof(CanPrint)); OnPropertyChanged(nameof(CanConvert)); OnPropertyChanged(nameof(CanViewItemSuggestions));
    }
    private void ClearRows()
    {
        // Clears the collections and every selection, so no old row stays selectable.
        Jobs.Clear(); Intakes.Clear(); Rows.Clear();
        SelectedRow = null; SelectedJob = null; SelectedIntake = null;
        OnPropertyChanged(nameof(HasItems));
    }
}
