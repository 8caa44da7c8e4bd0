using System;
using JobTracker.Client.Core.Enums.Jobs;
using JobTracker.Client.Core.Services.Jobs;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Enums.Jobs;

namespace JobTracker.Client.Core.ViewModels.Jobs;

/// <summary>Immutable projection of a server job row.  A new item is created only when an
/// authoritative response/notification is applied.</summary>
public sealed class JobListItemViewModel(JobDto job, TimeZoneInfo? localZone = null, string? linkDescription = null)
{
    public JobDto Job { get; } = job;

    public string? LinkDescription { get; } = linkDescription;

    public string Title => Job.Details.Title;

    public string ContactName => Job.Details.Contact.Name;

    /// <summary>Archive is a lifecycle state, not the job's day-to-day progress status.</summary>
    public string StateDisplay => $"{(Job.IsArchived ? "Archived · " : string.Empty)}{Job.Status}";

    /// <summary>Where the work takes place; the job's lifecycle status is shown separately.</summary>
    public string SettingDisplay => Job.Details.WorkSetting == JobWorkSetting.OnSite ? "Mobile" : "Workshop";

    /// <summary>Status-derived cue only; the server remains the source of job state.</summary>
    public JobDateState DateStateAt(DateTimeOffset now)
    {
        // Only active scheduled jobs get a date cue; archived or other statuses never show one.
        if (Job.IsArchived || Job.Status != JobStatus.Open)
        {
            return JobDateState.None;
        }

        // A supplied zone is used for day boundaries; otherwise the machine's local zone.
        var zone = localZone ?? TimeZoneInfo.Local;
        var due = JobLocalTime.From(Job.Details, zone).Date;
        if (due is null)
        {
            return JobDateState.None;
        }

        // Today is taken in the same zone as the due date, so days count whole calendar days; e.g.
        // due Tuesday viewed Sunday gives 2, Upcoming.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);
        var days = due.Value.DayNumber - today.DayNumber;
        // Two or more days past is Overdue; -1, 0 and 1 map to Yesterday, Today and Tomorrow.
        return days < -1 ? JobDateState.Overdue :
            days switch { -1 => JobDateState.Yesterday, 0 => JobDateState.Today, 1 => JobDateState.Tomorrow, _ => JobDateState.Upcoming };
    }

    /// <summary>Display-only schedule/completion text. The UI formats timestamps;
    /// this never participates in job matching or grouping.</summary>
    public string TimingDisplay
    {
        get
        {
            var (date, time) = JobLocalTime.From(Job.Details, localZone ?? TimeZoneInfo.Local);
            return JobDateTimeText.Schedule(date, time);
        }
    }

}
