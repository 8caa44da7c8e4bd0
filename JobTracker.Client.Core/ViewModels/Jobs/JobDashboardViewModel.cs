/*
 * Loads the job counts for the organization that was selected when this view model was built and
 * writes each count into one of nine tiles. Loads run through a LiveRefresh, which is given
 * CanView, LoadAsync and a callback that clears the tiles with the load error. RefreshAccess
 * increments an access version that LoadAsync reads before its await and checks after it. A
 * response from a scope or access state that has since changed is therefore dropped. Tile clicks
 * and ViewAll raise JobsRequested, and CreateJob raises CreateJobRequested, but only while the
 * matching permission still holds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Client.Core.Enums.Jobs;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Organizations;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JobTracker.Client.Core.ViewModels.Jobs
{
    /// <summary>
    /// Explicit summary dashboard for the selected organization. Counts are read
    /// from the dedicated dashboard endpoint; no categories, staff, clients,
    /// attachments or visible job rows are enumerated here.
    /// </summary>
    public sealed partial class JobDashboardViewModel
        : ObservableObject
    {
        /// <summary>
        /// Used when the service call throws, and when a failed response carries no message of its
        /// own.
        /// </summary>
        private const string LoadError =
            "Job counts could not be loaded. Check the connection and try again.";

        private readonly OrganizationSessionStore _session;
        private readonly IJobsClientService _jobs;
        private readonly TimeProvider _clock;
        /// <summary>
        /// Fixed at construction, and Guid.Empty when nothing is selected; CanView compares the
        /// current selection against it, so switching organizations turns CanView off.
        /// </summary>
        private readonly Guid _organizationId;
        private readonly LiveRefresh _refresh;
        /// <summary>
        /// Incremented by RefreshAccess; LoadAsync compares it before and after its await to
        /// recognise results that are now stale.
        /// </summary>
        private int _accessVersion;
        /// <summary>
        /// Local date of the last calendar check, seeded here so a same-day RefreshCalendarAsync
        /// call returns false.
        /// </summary>
        private DateOnly _calendarDate;

        public JobDashboardViewModel(
            OrganizationSessionStore session,
            IJobsClientService jobs,
            TimeProvider? clock = null)
        {
            _session = session;
            _jobs = jobs;
            _clock = clock ?? TimeProvider.System;
            _calendarDate = DateOnly.FromDateTime(
                _clock.GetLocalNow().DateTime);
            _organizationId = session.Selected?.OrganizationId ?? Guid.Empty;
            _refresh = new LiveRefresh(
                () => CanView,
                LoadAsync,
                () => Clear(LoadError));

            // Every tile opens through Open, so clicks are checked against CanView; LoadAsync
            // fills each tile by its Section.
            Tiles =
            [
                new JobDashboardTileViewModel("Assigned to me", JobDashboardSection.MyJobs, Open),
                new JobDashboardTileViewModel("Today", JobDashboardSection.Today, Open),
                new JobDashboardTileViewModel("Tomorrow", JobDashboardSection.Tomorrow, Open),
                new JobDashboardTileViewModel("Last week", JobDashboardSection.LastWeek, Open),
                new JobDashboardTileViewModel("This week", JobDashboardSection.ThisWeek, Open),
                new JobDashboardTileViewModel("Next week", JobDashboardSection.NextWeek, Open),
                new JobDashboardTileViewModel("Overdue", JobDashboardSection.Overdue, Open),
                new JobDashboardTileViewModel(
                    "Completed, awaiting review",
                    JobDashboardSection.AwaitingReview,
                    Open),
                new JobDashboardTileViewModel(
                    "Needs details",
                    JobDashboardSection.NeedsDetails, Open)
            ];
        }

        public IReadOnlyList<JobDashboardTileViewModel> Tiles
        {
            get;
        }

        public event Action<JobDashboardSection>? JobsRequested;
        public event Action? CreateJobRequested;

        public bool CanView
        {
            get
            {
                var organization = _session.Selected;
                // A null selection, a different organization or a missing permission snapshot all
                // give false.
                return organization?.OrganizationId == _organizationId &&
                    organization.PermissionSnapshot?.Can(
                        "jobs.view") == true;
            }
        }

        /// <summary>
        /// Requires jobs.view on the bound organization as well as jobs.create.
        /// </summary>
        public bool CanCreate => CanView &&
            _session.Selected?.PermissionSnapshot?.Can(
                "jobs.create") == true;

        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private string _errorMessage = string.Empty;

        /// <summary>
        /// RetryAsync and RefreshCalendarAsync also load through this call.
        /// </summary>
        public Task RefreshLiveAsync() => _refresh.RequestAsync();

        /// <summary>
        /// The dashboard windows depend on the current calendar date. Periodic
        /// refreshes cross midnight without waiting for manual navigation.
        /// </summary>
        public async Task<bool> RefreshCalendarAsync()
        {
            DateOnly today = DateOnly.FromDateTime(
                _clock.GetLocalNow().DateTime);
            // Example: last check on day D and the clock now on D+1 stores D+1, refreshes and
            // returns true; a second call on D+1 returns false without loading.
            if (today == _calendarDate)
                return false;

            _calendarDate = today;
            await RefreshLiveAsync();
            return true;
        }

        public void RefreshAccess()
        {
            // Marks any load currently in flight as stale.
            _accessVersion++;
            OnPropertyChanged(nameof(CanView));
            OnPropertyChanged(nameof(CanCreate));
            // The generated commands re-read CanView and CanCreate only when notified.
            ViewAllCommand.NotifyCanExecuteChanged();
            CreateJobCommand.NotifyCanExecuteChanged();
            // With access lost, counts are cleared and no error is shown.
            if (!CanView)
                Clear(string.Empty);
        }

        [RelayCommand] private Task RetryAsync() => RefreshLiveAsync();

        [RelayCommand(CanExecute = nameof(CanView))]
        private void ViewAll() => Open(JobDashboardSection.All);

        [RelayCommand(CanExecute = nameof(CanCreate))]
        private void CreateJob()
        {
            // Checked again because Execute can be called without consulting CanExecute.
            if (CanCreate)
                CreateJobRequested?.Invoke();
        }

        private void Open(JobDashboardSection section)
        {
            if (CanView)
                JobsRequested?.Invoke(section);
        }

        private async Task LoadAsync()
        {
            // The selected object and the version are captured before the await, so they can be
            // compared after it.
            var scope = _session.Selected;
            int version = _accessVersion;
            IsBusy = true;
            ErrorMessage = string.Empty;
            try
            {
                var response = await _jobs.GetDashboardAsync(
                    new GetJobDashboardRequest
                    {
                        OrganizationId = _organizationId,
                        TimeZoneId = _clock.LocalTimeZone.Id
                    });
                // If the selection object was replaced, access was refreshed or viewing was lost
                // during the call, the tiles and error are left unchanged; finally still clears
                // IsBusy.
                if (!ReferenceEquals(scope, _session.Selected) ||
                    version != _accessVersion || !CanView)
                {
                    return;
                }
                if (!response.Success || response.Data is null)
                {
                    // A failed response shows its own message, or LoadError if it has none.
                    Clear(response.ErrorMessage ?? LoadError);
                    return;
                }

                var data = response.Data;
                foreach (var tile in Tiles)
                {
                    // Maps each tile's section to its field in the response; a section without a
                    // case gets a null count.
                    tile.Count = tile.Section switch
                    {
                        JobDashboardSection.AwaitingReview => data.AwaitingReview,
                        JobDashboardSection.MyJobs => data.MyJobs,
                        JobDashboardSection.Today => data.Today,
                        JobDashboardSection.Tomorrow => data.Tomorrow,
                        JobDashboardSection.ThisWeek => data.ThisWeek,
                        JobDashboardSection.LastWeek => data.LastWeek,
                        JobDashboardSection.NextWeek => data.NextWeek,
                        JobDashboardSection.Overdue => data.Overdue,
                        JobDashboardSection.NeedsDetails => data.NeedsDetails,
                        _ => null
                    };
                }
            }
            catch
            {
                // Applies the same staleness check as the success path, so an exception from an
                // outdated request shows no error.
                if (ReferenceEquals(scope, _session.Selected) &&
                    version == _accessVersion && CanView)
                {
                    Clear(LoadError);
                }
            }
            finally
            {
                // Runs on success, on failure and on a discarded result alike.
                IsBusy = false;
            }
        }

        private void Clear(string error)
        {
            // A null count, not zero, marks a count as not loaded.
            foreach (var tile in Tiles)
                tile.Count = null;
            ErrorMessage = error;
        }
    }
}
