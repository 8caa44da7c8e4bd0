/*
 * Edits an organisation's suggested item catalogue. A load stores the rows, their revision and a
 * JSON baseline of them. IsDirty compares a fresh serialization of the rows against that baseline.
 * Save sends the stored revision as ExpectedRevision and repopulates from the reply. Live reads
 * replace the rows only when there are no local edits; otherwise they set HasRemoteChanges, which
 * blocks saving until a reload. Each async path captures the selected session before awaiting and
 * drops the result if the selection changed. RefreshAccess re-raises every derived flag after
 * busy, load or remote-change updates.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Jobs.Items;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.ViewModels.Jobs;

/// <summary>Organisation catalogue editor.  Unlike a job's quantities, changes
/// here affect many future jobs; save therefore carries the revision of the
/// displayed catalogue.</summary>
public sealed partial class JobItemSuggestionsViewModel : ObservableObject
{
    private readonly IJobsClientService _jobs;
    private readonly OrganizationSessionStore _session;
    private readonly Func<Task> _onSaved;
    /// <summary>
    /// Fixed at construction, and Guid.Empty when nothing is selected. Can also requires the
    /// selected scope to carry this id, so switching organisation turns every permission check
    /// false.
    /// </summary>
    private readonly System.Guid _organizationId;
    /// <summary>
    /// Revision of the last populated catalogue. Save sends it as the expected revision, and live
    /// reads at or below it are ignored.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Stays false until the first Populate. Until then CanSave and CanChange are false, and a live
    /// read populates whatever revision it gets.
    /// </summary>
    private bool _loaded;
    private LiveRefresh? _liveRefresh;

    [ObservableProperty] private bool _hasRemoteChanges;

    /// <summary>The client interprets the server-issued access snapshot only;
    /// controls here merely shape the available actions.</summary>
    public bool CanView => Can("jobs.suggestions.view");

    /// <summary>True while a row is pending or the rows differ from the last
    /// loaded catalogue.</summary>
    public bool IsDirty => Items.HasPendingItem
        || JsonSerializer.Serialize(Items.BuildItems()) != _baseline;

    /// <summary>
    /// Needs at least one of the create, edit or remove rights. It is also false while remote
    /// changes are pending, so edits cannot be saved over a newer catalogue.
    /// </summary>
    public bool CanSave => _loaded && !IsBusy && !HasRemoteChanges && CanView && IsDirty
        && (Can("jobs.suggestions.create") || Can("jobs.suggestions.edit") || Can("jobs.suggestions.remove"));

    /// <summary>
    /// Starts as an empty serialized list, so an editor that has not loaded yet and has no rows is
    /// not dirty.
    /// </summary>
    private string _baseline = "[]";

    public JobItemListViewModel Items { get; }
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public JobItemSuggestionsViewModel(IJobsClientService jobs,
        OrganizationSessionStore session, Func<Task> onSaved)
    {
        _jobs = jobs;
        _session = session;
        _onSaved = onSaved;
        _organizationId = session.Selected?.OrganizationId ?? Guid.Empty;
        // The rights are passed as delegates and evaluated on each query, so changes to busy, load
        // or permission state apply without rebuilding the list. RefreshAccess is passed so the
        // list can trigger a re-evaluation.
        Items = new(() => CanChange("jobs.suggestions.create"),
            () => CanChange("jobs.suggestions.edit"),
            () => CanChange("jobs.suggestions.remove"),
            RefreshAccess);
    }

    public async Task LoadAsync()
    {
        // Stops overlapping loads or saves, and does nothing without view rights.
        if (IsBusy || !CanView)
        {
            return;
        }

        // Captured before the await and compared by reference afterwards. A response for a scope
        // that has since been replaced is dropped and shows no error.
        var scope = _session.Selected;
        IsBusy = true;
        ErrorMessage = StatusMessage = string.Empty;
        try
        {
            var response = await _jobs.GetItemSuggestionsAsync(
                new GetJobItemSuggestionsRequest { OrganizationId = _organizationId });
            if (scope != _session.Selected || !CanView)
            {
                return;
            }
            if (response is null || !response.Success || response.Data is null)
            {
                ErrorMessage = "The suggested list could not be loaded. Try reloading it.";
                return;
            }

            Populate(response.Data);
        }
        catch
        {
            if (scope == _session.Selected)
            {
                ErrorMessage = "The suggested list could not be loaded. Check the connection and try again.";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The refresher is created on first use with three parts: a guard that allows reads only when
    /// not busy, the read itself, and a callback that sets the connection error.
    /// </summary>
    public Task RefreshLiveAsync() => (_liveRefresh ??= new LiveRefresh(() => !IsBusy, ReadLiveAsync,
        () => ErrorMessage = "Live suggested items could not be loaded. Check your connection.")).RequestAsync();

    private async Task ReadLiveAsync()
    {
        if (!CanView)
        {
            return;
        }

        var scope = _session.Selected;
        var response = await _jobs.GetItemSuggestionsAsync(
            new GetJobItemSuggestionsRequest { OrganizationId = _organizationId });
        if (scope != _session.Selected || !CanView)
        {
            return;
        }
        // If a load or save started while this read was in flight, the result is discarded and
        // another live read is requested instead.
        if (IsBusy)
        {
            await _liveRefresh!.RequestAsync();
            return;
        }
        if (response is null || !response.Success || response.Data is null)
        {
            ErrorMessage = "The suggested list could not be updated.";
            return;
        }
        // After the first load, only a strictly newer revision changes anything. An equal
        // revision, such as the echo of our own save, is ignored.
        if (_loaded && response.Data.Revision <= _revision)
        {
            return;
        }

        // Local edits are never overwritten. The remote catalogue is only flagged, and CanSave
        // drops until the user reloads.
        if (IsDirty)
        {
            HasRemoteChanges = true;
            RefreshAccess();
        }
        else
        {
            Populate(response.Data);
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // A half-entered row must be committed into the list before BuildItems. If that fails,
        // nothing is sent and IsBusy stays false.
        if (!CanSave || !Items.TryCommitPending())
        {
            return;
        }

        var scope = _session.Selected;
        IsBusy = true;
        ErrorMessage = StatusMessage = string.Empty;
        try
        {
            var response = await _jobs.SaveItemSuggestionsAsync(new SaveJobItemSuggestionsAction
            {
                OrganizationId = _organizationId,
                ExpectedRevision = _revision,
                Items = Items.BuildItems(),
            });
            if (scope != _session.Selected || !CanView)
            {
                return;
            }
            if (response is null || !response.Success || response.Data is null)
            {
                // The server's own message is preferred. The generic text applies only when the
                // server gives none or there is no response.
                ErrorMessage = response?.ErrorMessage
                    ?? "The suggested list could not be saved. Your edits are still here.";
                return;
            }

            Populate(response.Data);
            StatusMessage = "Suggested items saved.";
            // Runs after the saved catalogue is shown. If it throws, the catch below replaces the
            // success message with the "could not be confirmed" error.
            await _onSaved();
        }
        catch
        {
            if (scope == _session.Selected)
            {
                ErrorMessage = "The save could not be confirmed. Your edits are still here; "
                    + "reload to check the saved list.";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The derived flags have no backing fields, so every dependent property and the command's
    /// CanExecute are re-raised here together.
    /// </summary>
    public void RefreshAccess()
    {
        Items.RefreshAccess();
        OnPropertyChanged(nameof(CanView));
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(CanSave));
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Busy gates CanSave and every row action, so access is recalculated on each change. Clearing
    /// it lets a live read that was held back resume.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        RefreshAccess();
        if (!value)
        {
            _liveRefresh?.ResumeAsync();
        }
    }

    /// <summary>
    /// Clears the remote flag first, then loads the rows. The baseline is taken from
    /// Items.BuildItems after the load rather than from the DTO, so it serializes the same way
    /// IsDirty does.
    /// </summary>
    private void Populate(JobItemSuggestionsDto data)
    {
        HasRemoteChanges = false;
        Items.Load(data.Items);
        _revision = data.Revision;
        _loaded = true;
        _baseline = JsonSerializer.Serialize(Items.BuildItems());
        RefreshAccess();
    }

    /// <summary>Local availability only; the server still performs the
    /// authoritative view/create/edit/remove checks and stale-revision guard.</summary>
    private bool CanChange(string key) => _loaded && !IsBusy && CanView && Can(key);

    /// <summary>
    /// Requires a selected scope with a permission snapshot, for this same organisation, that
    /// grants both "jobs.view" and the given key. A missing snapshot or a different organisation
    /// returns false.
    /// </summary>
    private bool Can(string key)
    {
        var scope = _session.Selected;
        return scope is not null
            && scope.PermissionSnapshot is { } permissions
            && scope.OrganizationId == _organizationId
            && permissions.Can("jobs.view")
            && permissions.Can(key);
    }

}
