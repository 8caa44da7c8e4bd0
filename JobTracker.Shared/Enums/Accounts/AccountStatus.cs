namespace JobTracker.Shared.Enums.Accounts;

/// <summary>The sole caller-visible account lifecycle. Unknown imported states are never exposed.</summary>
public enum AccountStatus
{
    /// <summary>
    /// Starts at 1, so a default of 0 is not a valid status.
    /// </summary>
    PendingVerification = 1,
    Active = 2,
    Disabled = 3
}
