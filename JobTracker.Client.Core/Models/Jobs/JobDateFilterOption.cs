using JobTracker.Shared.Enums.Jobs;

namespace JobTracker.Client.Core.Models.Jobs;

/// <summary>
///     Represents a user-selectable job date range option.
/// </summary>
public sealed record JobDateFilterOption(JobDateFilter Value, string Label);
