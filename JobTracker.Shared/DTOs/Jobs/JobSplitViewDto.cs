namespace JobTracker.Shared.DTOs.Jobs;

/// <summary>
/// Per-user, per-screen preferences of the Jobs split (two-pane) view: whether it is on, how
/// its two panes are arranged, and what each pane shows. Exactly one pane carries the
/// selected job (the <em>join</em>); the other carries the pinned secondary job.
/// </summary>
public sealed record JobSplitViewDto
{
    /// <summary>True when the split view is on.</summary>
    public bool Enabled { get; init; }

    /// <summary>True for a top/bottom split; false puts the panes side by side.</summary>
    public bool Stacked { get; init; }

    /// <summary>Share of the extent given to the first pane; clamped to [0.2, 0.8].</summary>
    public double FirstShare { get; init; } = 0.5;

    /// <summary>Display settings of the first pane.</summary>
    public JobPanePreferencesDto First { get; init; } = new() { Settings = [Enums.Jobs.JobWorkSetting.Workshop] };

    /// <summary>Display settings of the second pane.</summary>
    public JobPanePreferencesDto Second { get; init; } = new() { Settings = [Enums.Jobs.JobWorkSetting.OnSite] };

    /// <summary>True when both panes are attached and the divider share is within bounds.</summary>
    public bool IsValid() => FirstShare is >= 0.2 and <= 0.8 && (First?.IsValid() ?? false) && (Second?.IsValid() ?? false);
}
