using JobTracker.Client.Core.Services.Jobs;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Client.Core.ViewModels.Jobs;

/// <summary>Immediately capturable record shown in the regular job list until
/// someone converts it into a complete job.</summary>
public sealed class JobIntakeListItemViewModel(JobIntakeDto intake)
{
    public JobIntakeDto Intake { get; } = intake;

    /// <summary>
    /// Notes longer than 160 characters are cut to the first 160 plus an ellipsis; e.g. 200
    /// characters give 161 shown.
    /// </summary>
    public string Preview => Intake.Notes.Length <= 160
        ? Intake.Notes
        : Intake.Notes[..160] + "…";

    /// <summary>
    /// The creation time is converted to local time before the creator's name is appended.
    /// </summary>
    public string CapturedDisplay =>
        JobDateTimeText.LocalTimestamp(Intake.CreatedUtc) + " · " + Intake.CreatedByName;
}
