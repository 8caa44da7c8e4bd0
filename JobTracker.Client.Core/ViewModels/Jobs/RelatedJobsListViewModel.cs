namespace JobTracker.Client.Core.ViewModels.Jobs;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Documents;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Enums.Jobs;

/// <summary>
/// The server-paged Jobs browser with the linked-document scope (`QuoteId` /
/// `InvoiceId`): the shared Search/Status filter and sort headers reread the
/// selected organization's jobs, and the picker form (`ExcludeLinked`) narrows
/// further to not-archived jobs not already on a document (the server guards
/// too). Selecting a job picks it without acting.
/// </summary>
public sealed partial class RelatedJobsListViewModel : DocumentFilterViewModel
{
    private readonly IJobsClientService jobs;
    private readonly OrganizationSessionStore session;
    private readonly Guid organizationId;
    private readonly Guid? quoteId;
    private readonly Guid? invoiceId;
    private readonly bool picker;
    private readonly Func<JobDto, string>? describeLink;
    private int _request;
    private int _page = 1;
    private bool _hasMore;
    private JobListColumn _sort = JobListColumn.Created;
    private bool _descending = true;

    /// <summary>The status filter options — All first.</summary>
    public override IReadOnlyList<string> StatusOptions { get; } =
        ["All statuses", nameof(JobStatus.Open), nameof(JobStatus.Completed), nameof(JobStatus.Closed)];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSelect))]
    private JobListItemViewModel? _selected;

    /// <summary>The typed item rows for the columns (identity by job id).</summary>
    public WorkspaceRows<JobListItemViewModel, Guid> Items { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSelect))]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public bool ShowEmpty => !IsLoading && Items.Count == 0 && ErrorMessage.Length == 0;

    /// <summary>
    /// The blank message — the picker form says "available", so a blank
    /// linked-jobs browser is never mistaken for the with-nothing-to-link blank.
    /// </summary>
    public string EmptyMessage => this.picker
        ? "No matching jobs available to link."
        : "No matching linked jobs.";

    public bool CanView
    {
        get
        {
            // Exactly one document scope, the selected organization, and view access to jobs and the document.
            var current = this.session.Selected;
            // Exactly one of the quote and invoice ids may be set (XOR); both or neither denies
            // viewing, and the document right checked follows whichever is set.
            return (this.quoteId.HasValue ^ this.invoiceId.HasValue)
                && current?.OrganizationId == this.organizationId
                && (current.PermissionSnapshot?.Can("jobs.view") ?? false)
                && (current.PermissionSnapshot?.Can(this.quoteId.HasValue ? "quotes.view" : "invoices.view")
                    ?? false);
        }
    }

    /// <summary>The Select button needs a chosen job.</summary>
    public bool CanSelect => this.CanView && !this.IsLoading && this.Selected is not null;

    public bool CanPrevious => !this.IsLoading && this._page > 1;

    public bool CanNext => !this.IsLoading && this._hasMore;

    /// <summary>The page indicator text.</summary>
    public string PageDisplay => $"Page {this._page}";

    public RelatedJobsListViewModel(
        IJobsClientService jobs,
        OrganizationSessionStore session,
        Guid organizationId,
        Guid? quoteId,
        Guid? invoiceId,
        bool picker,
        Func<JobDto, string>? describeLink = null)
    {
        this.jobs = jobs;
        this.session = session;
        this.organizationId = organizationId;
        this.quoteId = quoteId;
        this.invoiceId = invoiceId;
        this.picker = picker;
        this.describeLink = describeLink;
        this.Items = new WorkspaceRows<JobListItemViewModel, Guid>(row => row.Job.JobId);
    }

    protected override void ResetFilter()
    {
        // Bumping the request counter makes any read still in flight stale, so its late result is
        // dropped instead of overwriting the filtered page.
        this._request++;
        this._page = 1;
        this.Selected = null;
    }

    /// <summary>Applies a header click — a sort change resets to the first page.</summary>
    public void SetSort(JobListColumn column, bool descending)
    {
        if (this._sort == column && this._descending == descending)
        {
            return;
        }

        this._descending = descending;
        this._sort = column;
        this._page = 1;
        _ = this.RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(CanPrevious))]
    private async Task PreviousAsync()
    {
        this._page--;
        await this.RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(CanNext))]
    private async Task NextAsync()
    {
        this._page++;
        await this.RefreshAsync();
    }

    protected override async Task ReadPageAsync(CancellationToken ct)
    {
        // Each read takes a new request number; only the read holding the latest number may write
        // rows, errors or the loading flag.
        var request = ++this._request;
        // Captured before the await so a read that finishes after the user switched organization
        // is discarded rather than shown under the new one.
        var organization = this.session.Selected;
        this.IsLoading = true;
        try
        {
            // Scope first — out of scope clears jobs that never loaded here.
            if (!this.CanView)
            {
                this.Items.Clear();
                this.Selected = null;
                this._hasMore = false;
                return;
            }

            var response = await this.jobs.GetPageAsync(
                new GetJobsRequest
                {
                    OrganizationId = this.organizationId,
                    QuoteId = this.quoteId,
                    InvoiceId = this.invoiceId,

                    // The picker excludes archived jobs — the server guards too.
                    ExcludeLinked = this.picker && (this.quoteId.HasValue || this.invoiceId.HasValue),
                    Archived = this.picker ? false : null,
                    Search = this.Search,
                    PageNumber = this._page,
                    Status = this.Statuses.Count == 1 ? (JobStatus)this.Statuses.Values[0] : null,

                    // The checkbox set — a full set normalizes to All: no restriction.
                    Statuses = this.Statuses.AllChecked || this.Statuses.Count == 1
                        ? null
                        : this.Statuses.Values.Select(value => (JobStatus)value).ToArray(),
                    SortBy = this._sort,
                    SortDescending = this._descending
                },
                ct);

            var page = response is { Success: true } ? response.Data : null;
            // Rechecked after the await: a newer request, a changed organization or lost access
            // since the call makes this result stale, and it is dropped untouched.
            if (request != this._request || organization != this.session.Selected || !this.CanView)
            {
                return;
            }

            if (page is null)
            {
                this.ErrorMessage = response?.ErrorMessage ?? "Could not load jobs.";
                this.Items.Clear();
                this.Selected = null;
                this._hasMore = false;
                return;
            }

            // The selection is carried across the refresh by job id; it becomes null when the job
            // is not on the new page.
            var selectedJobId = this.Selected?.Job.JobId;
            this.Items.Refresh(
                page.Items.Select(job => new JobListItemViewModel(job, null, this.describeLink?.Invoke(job))),
                (this._page, this.Search, this.Statuses.Key, this._sort, this._descending));
            this.Selected = this.Items.FirstOrDefault(row => row.Job.JobId == selectedJobId);
            this._hasMore = page.HasMore;
            this.ErrorMessage = string.Empty;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Restore or newer reload superseded this read — not its error.
        }
        catch
        {
            // Only the latest read reports a failure; an older one failing must not clear rows a
            // newer read already showed.
            if (request == this._request)
            {
                this.Items.Clear();
                this.Selected = null;
                this._hasMore = false;
                this.ErrorMessage = "Unable to load jobs. Refresh to try again.";
            }
        }
        finally
        {
            // Only the latest read ends loading; an older read finishing first would otherwise
            // switch the spinner off while a newer one is still pending.
            if (request == this._request)
            {
                this.IsLoading = false;
                this.OnPropertyChanged(nameof(this.ShowEmpty));
                this.OnPropertyChanged(nameof(this.PageDisplay));
                // Paging availability depends on IsLoading and _hasMore, which the generated
                // command state does not observe on its own.
                this.PreviousCommand.NotifyCanExecuteChanged();
                this.NextCommand.NotifyCanExecuteChanged();
            }
        }
    }
}
