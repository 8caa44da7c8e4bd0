using JobTracker.Shared.Enums.Jobs;
using System;

namespace JobTracker.Client.Core.Models.Jobs;

/// <summary>
///     Represents a user-selectable job assignment filter.
/// </summary>
public sealed record JobAssignmentFilterOption(
    JobAssignmentFilter Filter,
    string Label,
    Guid? AccountId = null);
