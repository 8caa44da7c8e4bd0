using JobTracker.Shared.Enums;

namespace JobTracker.Shared.Networking;

/// <summary>Case-sensitive tenant topic identities shared by server subscriptions and frontend handlers.</summary>
public static class Topics
{
    #region Directories

    /// <summary>
    /// The "D" format gives hyphenated lowercase digits, so server and client build the same
    /// case-sensitive topic name.
    /// </summary>
    public static class Account { public static string Root(Guid accountId) => $"account.{accountId:D}"; }

    #endregion
}
