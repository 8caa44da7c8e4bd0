/*
 * Holds the job pane's search, filters, sort and page, and checks them against JobLimits and the
 * enum definitions. IsValid accepts null for each nullable filter array.
 */
using System.Linq;
using JobTracker.Shared.Enums.Jobs;
using JobTracker.Shared.Limits;

namespace JobTracker.Shared.DTOs.Jobs;

/// <summary>
///     The current pane filters' fields.
/// </summary>
public sealed record JobPanePreferencesDto
{
    public string Search { get; init; } = string.Empty;
    public JobStatusChoice[] Statuses { get; init; } = [JobStatusChoice.Open, JobStatusChoice.Completed, JobStatusChoice.NeedsDetails];
    public JobWorkSetting[]? Settings { get; init; }
    public JobDateFilter[]? Dates { get; init; }
    /// <summary>
    /// The default holds only false, and IsValid allows at most two distinct entries, so false and
    /// true each appear at most once.
    /// </summary>
    public bool[] Archived { get; init; } = [false];
    public Guid[]? Members { get; init; }
    public bool Mine { get; init; }
    public bool Unassigned { get; init; }
    public JobListColumn SortBy { get; init; } = JobListColumn.Date;
    public bool SortDescending { get; init; }
    public int Page { get; init; } = 1;

    /// <summary>
    /// A null Search fails because the lifted comparison with null yields false, while a null Dates
    /// passes the All check because null != true.
    /// </summary>
    public bool IsValid() =>
        Search?.Length <= JobLimits.Search &&
        Page is >= 1 and <= JobLimits.MaxPage &&
        Enum.IsDefined(SortBy) &&
        Valid(Statuses) &&
        Valid(Settings) &&
        Valid(Dates) &&
        Dates?.Contains(JobDateFilter.All) != true &&
        (Archived is null || (Archived.Length <= 2 && Archived.Distinct().Count() == Archived.Length)) &&
        (Members is null || (Members.Length <= JobLimits.MaxFilteredStaff &&
                             !Members.Contains(Guid.Empty) &&
                             Members.Distinct().Count() == Members.Length));

    /// <summary>
    /// Rejects undefined values and duplicates, so Statuses [Open, Open] fails with a distinct
    /// count of 1 against a length of 2. With no duplicates allowed, the length cap can never be
    /// exceeded.
    /// </summary>
    private static bool Valid<T>(T[]? values) where T : struct, Enum => values is null ||
                                                                        (values.Length <= Enum.GetValues<T>().Length &&
                                                                         values.All(Enum.IsDefined) &&
                                                                         values.Distinct().Count() == values.Length);
}
