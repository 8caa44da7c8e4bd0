/*
 * One list row holding either a full job or an intake stub; the constructor used decides which
 * reference is set. Most properties read the job and fall back to the intake when there is none.
 * The date cue is cached in _dateState and recalculated by RefreshDateCue, which raises change
 * notifications only when the state actually differs. HasSameContents compares revisions and names
 * so a caller can tell whether a replacement row carries new content.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Core.Enums.Jobs;
using JobTracker.Client.Core.Services.Jobs;
using JobTracker.Shared.Enums.Jobs;

namespace JobTracker.Client.Core.ViewModels.Jobs;

/// <summary>UI row over either a complete job or an intake stub. Conversion
/// replaces the latter in place so selection is preserved naturally.</summary>
public sealed class JobListRowViewModel : ObservableObject
{
    /// <summary>
    /// Defaults to None. Intake rows never compute a cue, so they keep None and show no date
    /// grouping.
    /// </summary>
    private JobDateState _dateState;

    public JobListItemViewModel? JobItem { get; }
    public JobIntakeListItemViewModel? IntakeItem { get; }
    public bool IsQuick => IntakeItem is not null;
    public bool NeedsDetails => IsQuick && !IsArchived;
    /// <summary>
    /// The job's flag wins when there is a job. For an intake, the "== true" comparison yields a
    /// plain bool.
    /// </summary>
    public bool IsArchived => JobItem?.Job.IsArchived ?? IntakeItem?.Intake.IsArchived == true;
    /// <summary>
    /// The null-forgiving intake access relies on each constructor setting exactly one of the two
    /// items.
    /// </summary>
    public Guid Id => JobItem?.Job.JobId ?? IntakeItem!.Intake.IntakeId;
    public string Title => JobItem?.Title ?? IntakeItem!.Preview.ReplaceLineEndings(" ");
    public string ContactName => JobItem?.ContactName ?? "Quick job · " + IntakeItem!.Intake.CreatedByName;
    public string ReferenceAndContact
    {
        get
        {
            var reference = JobItem?.Job.JobReference;
            return string.IsNullOrEmpty(reference) ? ContactName : reference + " · " + ContactName;
        }
    }
    public string SettingDisplay => JobItem?.SettingDisplay ?? string.Empty;
    public string TimingDisplay => JobItem?.TimingDisplay
        ?? JobDateTimeText.LocalTimestamp(IntakeItem!.Intake.CreatedUtc);
    public string StateDisplay => JobItem?.StateDisplay
        ?? (IsArchived ? "Archived quick job" : "Needs details");
    /// <summary>
    /// Counts job items whose ItemId is missing from AccountedItemIds. For example, 3 items with 1
    /// accounted gives 2; an intake row gives 0.
    /// </summary>
    public int OutstandingCount => JobItem?.Job.Details.Items.Count(item =>
        !JobItem.Job.AccountedItemIds.Contains(item.ItemId)) ?? 0;
    /// <summary>
    /// Only completed jobs flag leftovers; items outstanding on an open job are expected.
    /// </summary>
    public bool HasOutstandingItems => JobItem?.Job.Status == JobStatus.Completed
        && OutstandingCount > 0;
    public string OutstandingDisplay => $"{OutstandingCount} outstanding";

    /// <summary>First-class screen details. Metadata remains empty for quick jobs.</summary>
    public string? Phone => JobItem?.Job.Details.Contact.Phone;
    /// <summary>
    /// Quick jobs show nothing. A job without an assignee name shows "Unassigned".
    /// </summary>
    public string AssignedToDisplay => IsQuick ? string.Empty : JobItem?.Job.AssignedToName ?? "Unassigned";
    public string? CustomerReference => JobItem?.Job.Details.CustomerReference;
    public string? Address => JobItem?.Job.Details.ServiceAddress;
    public string JobReference => JobItem?.Job.JobReference ?? "Quick job";
    public string? Email => JobItem?.Job.Details.Contact.Email;
    public string? PostalAddress => JobItem?.Job.Details.Contact.Address;
    public string CreatedDisplay => JobDateTimeText.LocalTimestamp(JobItem?.Job.CreatedUtc ?? IntakeItem!.Intake.CreatedUtc);
    public string UpdatedDisplay => JobItem is null ? string.Empty :
        JobDateTimeText.LocalTimestamp(JobItem.Job.UpdatedUtc);

    /// <summary>
    /// Yesterday counts as overdue and Tomorrow as upcoming, so the three groups cover every state
    /// except None.
    /// </summary>
    public bool IsOverdue => _dateState is JobDateState.Overdue or JobDateState.Yesterday;
    public bool IsToday => _dateState == JobDateState.Today;
    public bool IsUpcoming => _dateState is JobDateState.Upcoming or JobDateState.Tomorrow;

    /// <summary>False for rows without an actionable scheduled timing cue.</summary>
    public bool HasDateCue => _dateState != JobDateState.None;

    /// <summary>Compact date cue suitable for every row width.</summary>
    public string DateCue => !HasDateCue ? string.Empty : _dateState.ToString();

    public JobListRowViewModel(JobListItemViewModel job)
    {
        JobItem = job;
        // Computed against the current time so a job row has its cue from the start. Later
        // RefreshDateCue calls keep it current as days pass.
        RefreshDateCue(DateTimeOffset.UtcNow);
    }

    public JobListRowViewModel(JobIntakeListItemViewModel intake) => IntakeItem = intake;

    /// <summary>
    /// Assumes both rows are the same kind. Intakes compare revision and creator name; jobs compare
    /// revision and assignee name.
    /// </summary>
    internal bool HasSameContents(JobListRowViewModel next) =>
        JobItem is null
            ? IntakeItem!.Intake.Revision == next.IntakeItem!.Intake.Revision
                && IntakeItem.Intake.CreatedByName == next.IntakeItem.Intake.CreatedByName
            : JobItem.Job.Revision == next.JobItem!.Job.Revision
                && JobItem.Job.AssignedToName == next.JobItem.Job.AssignedToName;

    /// <summary>Recalculates and raises only a relevant date-group/cue change.</summary>
    public void RefreshDateCue(DateTimeOffset now)
    {
        var state = JobItem?.DateStateAt(now) ?? JobDateState.None;
        // An unchanged state returns early, so periodic refreshes raise no notifications for rows
        // whose group stays the same.
        if (_dateState == state)
        {
            return;
        }

        _dateState = state;
        OnPropertyChanged(nameof(IsOverdue));
        OnPropertyChanged(nameof(IsToday));
        OnPropertyChanged(nameof(IsUpcoming));
        OnPropertyChanged(nameof(HasDateCue));
        OnPropertyChanged(nameof(DateCue));
    }
}
