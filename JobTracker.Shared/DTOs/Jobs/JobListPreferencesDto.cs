/*
 * Holds a user's job list layout and sorting, and checks every part for validity before use. A
 * fresh instance lists every defined column in declaration order and shows four of them.
 */
using JobTracker.Shared.Enums.Jobs;
using JobTracker.Shared.Preferences;

namespace JobTracker.Shared.DTOs.Jobs;

/// <summary>
///     User preferences for the job list's columns.
/// </summary>
public sealed record JobListPreferencesDto
{
    public JobListColumn[] ColumnOrder { get; init; } = Enum.GetValues<JobListColumn>();
    public JobListColumn[] VisibleColumns { get; init; } = [
        JobListColumn.Date,
        JobListColumn.Job,
        JobListColumn.Setting,
        JobListColumn.Status
    ];
    public JobListColumn SortBy { get; init; } = JobListColumn.Date;
    public bool SortDescending { get; init; }

    public Dictionary<JobListColumn, double> ColumnWidths { get; init; } = new();
    public JobSplitViewDto SplitView { get; init; } = new();
    public JobDateColoursDto? DateColours { get; init; }

    /// <summary>
    /// Delegates to ListColumns.CompleteOrder rather than returning the stored ColumnOrder array as
    /// it stands.
    /// </summary>
    public JobListColumn[] GetColumnOrder() => ListColumns.CompleteOrder<JobListColumn>(ColumnOrder);

    /// <summary>
    /// SplitView is null-checked before IsValid is called because an init setter can replace the
    /// default with null, while a null DateColours is accepted.
    /// </summary>
    public bool IsValid() => Enum.IsDefined(SortBy) &&
                             ListColumns.IsValid<JobListColumn>(ColumnOrder) &&
                             ListColumns.IsValid<JobListColumn>(VisibleColumns) &&
                             ListColumnWidths.IsValid<JobListColumn>(ColumnWidths) &&
                             SplitView is { } &&
                             SplitView.IsValid() &&
                             (DateColours is null || DateColours.IsValid());
}
