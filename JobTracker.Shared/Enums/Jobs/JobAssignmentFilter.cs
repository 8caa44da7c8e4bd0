namespace JobTracker.Shared.Enums.Jobs;

/// <summary>The Jobs screen's person filter. Appended only; never renumber.</summary>
public enum JobAssignmentFilter
{
    /// <summary>
    /// Member needs a member to be chosen alongside it.
    /// </summary>
    All = 0,
    Mine = 1,
    Unassigned = 2,
    Member = 3
}
