/*
 * Wraps one job activity record for display. It joins the local timestamp and the actor name into
 * one context line. Each field change is turned into its own view model once, in the constructor,
 * so the change list stays fixed for the item's lifetime.
 */
using JobTracker.Client.Core.Services.Jobs;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Client.Core.ViewModels.Jobs;

public sealed class JobActivityItemViewModel
{
    private readonly JobActivityDto _activity;

    public JobActivityItemViewModel(JobActivityDto activity)
    {
        _activity = activity;
        Changes = _activity.Changes.Select(change => new JobFieldChangeViewModel(change)).ToArray();
    }

    public Guid ActivityId => _activity.ActivityId;
    public string Description => _activity.Description;
    public string ContextDisplay => JobDateTimeText.LocalTimestamp(_activity.CreatedUtc) + " · " + _activity.ActorName;
    public IReadOnlyList<JobFieldChangeViewModel> Changes { get; }
    public bool HasChanges => Changes.Count > 0;
    public string ChangesDisplay => Changes.Count == 1 ? "1 field changed" : $"{Changes.Count} fields changed";
}
