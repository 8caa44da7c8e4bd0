/*
 * Edits the notes of one quick job intake for the organization selected when the editor is built,
 * saving through the jobs service with expected revisions and pulling newer server copies on
 * request. Notes are compared with a baseline to detect edits, and the revision, saved intake and
 * any held remote copy together with session permissions gate editing, saving and archiving. Save,
 * archive and live reads each capture the session scope before awaiting and drop the reply if the
 * selection changed meanwhile. IsBusy keeps live copies from being applied while a request runs,
 * and clearing it resumes the live refresh helper.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Client.Core.ViewModels.Jobs;

public sealed partial class QuickJobEditorViewModel : ObservableObject
{
    private readonly IJobsClientService _jobs;
    private readonly OrganizationSessionStore _session;
    private readonly Func<Task> _onSaved;
    /// <summary>
    /// The intake id is fixed for the editor's lifetime, so every save and archive call targets the
    /// same record.
    /// </summary>
    private readonly Guid _organizationId, _intakeId;
    /// <summary>
    /// Zero means no confirmed server copy yet, which makes CanEdit require jobs.create instead of
    /// jobs.edit; the value is sent as ExpectedRevision.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Last notes known to match the server; IsDirty compares Notes against it.
    /// </summary>
    private string _baseline;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty)), NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string _notes = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _hasRemoteChanges;
    /// <summary>
    /// Newer server copy held back while local notes are dirty; IsArchived prefers it over
    /// SavedIntake, and UseLatest applies it.
    /// </summary>
    private JobIntakeDto _remoteIntake;
    private JobTracker.Client.Core.Services.Networking.LiveRefresh _liveRefresh;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEdit)), NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool _isBusy;
    /// <summary>
    /// Set while a save may have reached the server without a usable reply, so ReadLiveAsync may
    /// look up an intake that has no SavedIntake yet.
    /// </summary>
    private bool _saveUnconfirmed;
    public JobIntakeDto SavedIntake { get; private set; }
    public Guid IntakeId => _intakeId;
    public event Action Saved;

    public bool IsDirty => Notes != _baseline;
    public bool IsArchived => (_remoteIntake ?? SavedIntake)?.IsArchived == true;
    public string StateDisplay => IsArchived ? "Archived quick job" : "Quick job";
    public string ArchiveLabel => IsArchived ? "Restore quick job" : "Archive quick job";
    /// <summary>
    /// Requires no pending edits or remote changes, a saved intake not yet converted, the same
    /// selected organization, jobs.view, and jobs.restore or jobs.archive depending on the current
    /// state.
    /// </summary>
    public bool CanArchive => !IsBusy && !IsDirty && !HasRemoteChanges && SavedIntake is { ConvertedJobId: null } && _session.Selected?.OrganizationId == _organizationId && _session.Selected.PermissionSnapshot?.Can("jobs.view") == true
        && _session.Selected.PermissionSnapshot.Can(IsArchived ? "jobs.restore" : "jobs.archive");
    /// <summary>
    /// For example, a new editor at revision 0 needs jobs.create; once a save returns revision 1 it
    /// needs jobs.edit.
    /// </summary>
    public bool CanEdit => !IsBusy && !IsArchived && !HasRemoteChanges && SavedIntake?.ConvertedJobId is null && _session.Selected is { } scope && scope.PermissionSnapshot is { } snapshot
                             && scope.OrganizationId == _organizationId && snapshot.Can("jobs.view")
                             && snapshot.Can(_revision == 0 ? "jobs.create" : "jobs.edit");
    public bool CanSave => CanEdit && !string.IsNullOrWhiteSpace(Notes);
    public void RefreshAccess()
    {
        // The derived properties have no backing fields, so their change notifications are raised
        // here whenever an input they read changes.
        foreach (var name in new[] { nameof(CanEdit), nameof(CanArchive), nameof(IsArchived), nameof(StateDisplay), nameof(ArchiveLabel) })
            OnPropertyChanged(name);
        SaveCommand.NotifyCanExecuteChanged();
        ArchiveOrRestoreCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The helper is created on first use with a busy guard, the reader and an error callback, then
    /// reused so OnIsBusyChanged can resume the same instance.
    /// </summary>
    public Task RefreshLiveAsync() => (_liveRefresh ??= new(
        () => !IsBusy,
        ReadLiveAsync,
        () => ErrorMessage = "The latest quick job could not be loaded. Check your connection.")).RequestAsync();
    private async Task ReadLiveAsync()
    {
        // Nothing to read unless the intake is saved or possibly saved, and the session still
        // selects this organization with jobs.view.
        if ((SavedIntake is null && !_saveUnconfirmed) || _session.Selected?.OrganizationId != _organizationId
            || _session.Selected.PermissionSnapshot?.Can("jobs.view") != true)
            return;
        var scope = _session.Selected;
        var response = await _jobs.GetIntakeAsync(new GetJobIntakeRequest { OrganizationId = _organizationId, IntakeId = _intakeId });
        if (scope != _session.Selected)
            return;
        // A save or archive started during the read, so another read is requested instead of
        // applying a copy that may predate it.
        if (IsBusy)
            await _liveRefresh.RequestAsync();
        else if (response?.Success == true && response.Data is { } intake)
        {
            _saveUnconfirmed = false;
            ApplyLive(intake);
        }
        else if (SavedIntake is null && response.Error is { Type: ErrorType.NotFound })
        {
            _saveUnconfirmed = false;
            ErrorMessage = "The interrupted save did not create this quick job. Review your entries and save when ready.";
        }
        else
            ErrorMessage = "The latest quick job could not be loaded.";
    }
    private void ApplyLive(JobIntakeDto intake)
    {
        // Drops copies of another intake, copies not newer than the held revision (held 3,
        // incoming 3 is ignored), and anything arriving while busy.
        if (intake.IntakeId != _intakeId || intake.Revision <= _revision || IsBusy)
            return;
        // Local edits win: the copy is parked and HasRemoteChanges blocks editing and archiving
        // until UseLatest.
        if (IsDirty)
        {
            _remoteIntake = intake;
            HasRemoteChanges = true;
            ErrorMessage = "This quick job changed elsewhere. Your notes are still here.";
            RefreshAccess();
            return;
        }
        SavedIntake = intake;
        _remoteIntake = null;
        HasRemoteChanges = false;
        ErrorMessage = string.Empty;
        _revision = intake.Revision;
        Notes = _baseline = intake.Notes;
        StatusMessage = intake.ConvertedJobId is not null ? "This quick job has already become a job." : string.Empty;
        OnPropertyChanged(nameof(SavedIntake));
        // Needed when Notes already equals the incoming text: the setter raises nothing although
        // _baseline moved, e.g. local "a" against baseline "b" becomes clean when the server sends
        // "a".
        OnPropertyChanged(nameof(IsDirty));
        RefreshAccess();
    }

    public void UseLatest()
    {
        if (IsBusy || _remoteIntake is not { } intake)
            return;
        // Reverting to the baseline first makes IsDirty false, so ApplyLive takes the clean path
        // instead of parking the copy again.
        Notes = _baseline;
        ApplyLive(intake);
        // Cleared here as well because ApplyLive can return early, for instance when the parked
        // revision is no longer newer.
        _remoteIntake = null;
        HasRemoteChanges = false;
        ErrorMessage = string.Empty;
    }

    public QuickJobEditorViewModel(IJobsClientService jobs, OrganizationSessionStore session, Func<Task> onSaved,
        JobIntakeDto intake = null)
    {
        _jobs = jobs;
        _session = session;
        _onSaved = onSaved;
        // The organization is captured once; a later switch to another organization disables the
        // editor rather than retargeting it.
        _organizationId = session.Selected?.OrganizationId ?? Guid.Empty;
        // A new intake gets a time-ordered version 7 id before it is ever saved.
        _intakeId = intake?.IntakeId ?? Guid.CreateVersion7();
        _revision = intake?.Revision ?? 0;
        Notes = _baseline = intake?.Notes ?? string.Empty;
        SavedIntake = intake;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task SaveAsync() => SaveCoreAsync(closeAfterSave: true);
    /// <summary>
    /// Saves without raising Saved, and the result tells the caller whether conversion can
    /// continue.
    /// </summary>
    public Task<bool> SaveForConversionAsync() => SaveCoreAsync(closeAfterSave: false);
    [RelayCommand(CanExecute = nameof(CanArchive))]
    private async Task ArchiveOrRestoreAsync()
    {
        // Rechecked because state may have changed since CanExecute was last evaluated.
        if (!CanArchive)
            return;
        var archived = !IsArchived;
        var scope = _session.Selected;
        IsBusy = true;
        ErrorMessage = StatusMessage = string.Empty;
        try
        {
            var response = await _jobs.SetIntakeArchivedAsync(new SetJobIntakeArchivedAction
            {
                OrganizationId = _organizationId, IntakeId = _intakeId, ExpectedRevision = _revision, Archived = archived
            });
            if (scope != _session.Selected)
                return;
            if (response?.Success != true || response.Data is not { } intake)
            {
                ErrorMessage = response?.ErrorMessage ?? "The quick job could not be updated.";
                return;
            }
            SavedIntake = intake;
            _revision = intake.Revision;
            _remoteIntake = null;
            HasRemoteChanges = false;
            Notes = _baseline = intake.Notes;
            OnPropertyChanged(nameof(SavedIntake));
            OnPropertyChanged(nameof(IsDirty));
            StatusMessage = intake.IsArchived ? "Quick job archived." : "Quick job restored.";
            // Awaited inside the try, so a failing callback also ends in the catch message.
            await _onSaved();
        }
        catch
        {
            ErrorMessage = "The archive change could not be confirmed. Review the saved quick job before trying again.";
        }
        finally { IsBusy = false; }
    }
    private async Task<bool> SaveCoreAsync(bool closeAfterSave)
    {
        if (!CanSave)
            return false;
        var saved = false;
        var scope = _session.Selected;
        IsBusy = true;
        ErrorMessage = StatusMessage = string.Empty;
        try
        {
            // Set before sending, so a thrown call leaves it set and a later live read can check
            // whether the intake was created.
            _saveUnconfirmed = true;
            var response = await _jobs.SaveIntakeAsync(new SaveJobIntakeAction { OrganizationId = _organizationId, IntakeId = _intakeId, ExpectedRevision = _revision, Notes = Notes });
            if (scope != _session.Selected)
                return false;
            // Only service-unavailable, internal or network errors leave the outcome uncertain;
            // any other reply clears the flag.
            _saveUnconfirmed = response.Error?.Type is
                ErrorType.ServiceUnavailable or ErrorType.InternalError or ErrorType.NetworkError;
            if (response?.Success != true || response.Data is null)
            {
                ErrorMessage = string.IsNullOrWhiteSpace(response?.ErrorMessage) ? "The quick job could not be saved." : response.ErrorMessage;
                return false;
            }
            SavedIntake = response.Data;
            _remoteIntake = null;
            HasRemoteChanges = false;
            _revision = response.Data.Revision;
            Notes = _baseline = response.Data.Notes;
            OnPropertyChanged(nameof(IsDirty));
            OnPropertyChanged(nameof(SavedIntake));
            StatusMessage = response.Data.ConvertedJobId is null ? "Quick job saved." : "This quick job has already become a job.";
            saved = true;
            await _onSaved();
        }
        catch
        {
            ErrorMessage = "The save could not be confirmed. Your notes are still here. Reconnect to check the saved record before trying again.";
        }
        finally
        {
            IsBusy = false;
            // Saved fires only after IsBusy is cleared, and conversion saves skip it so the editor
            // stays open.
            if (saved && closeAfterSave)
                Saved?.Invoke();
        }
        return saved;
    }

    /// <summary>
    /// Every edit re-evaluates CanSave and the other derived gates.
    /// </summary>
    partial void OnNotesChanged(string value) => RefreshAccess();

    partial void OnIsBusyChanged(bool value)
    {
        RefreshAccess();
        // Resumes the helper once busy clears, matching the guard that refuses live reads while
        // busy.
        if (!value && _liveRefresh is not null)
            _liveRefresh.ResumeAsync();
    }
}
