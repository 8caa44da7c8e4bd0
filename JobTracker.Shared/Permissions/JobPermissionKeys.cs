/*
 * Declares job and organisation permission keys as string constants, in two static classes split
 * by the prefix of their values; being const, the strings are compiled into any code that uses
 * them.
 */
namespace JobTracker.Shared.Permissions;

public static class JobPermissionKeys
{
    public const string View = "jobs.view";
    public const string Create = "jobs.create";
    public const string Edit = "jobs.edit";
    public const string Assign = "jobs.assign";
    /// <summary>
    /// The key text is "jobs.complete.others", unlike the member name.
    /// </summary>
    public const string CompleteOnBehalf = "jobs.complete.others";
    public const string Complete = "jobs.complete";
    public const string Close = "jobs.close";
    public const string Reopen = "jobs.reopen";
    public const string Print = "jobs.print";
    public const string Archive = "jobs.archive";
    public const string Restore = "jobs.restore";
}

/// <summary>
/// Values spell "organisation", unlike the class name, so match on the strings as written.
/// </summary>
public static class OrganizationPermissionKeys
{
    public const string DetailsView =
        "organisation.details.view";
    public const string DetailsEdit =
        "organisation.details.edit";
    public const string MembersView =
        "organisation.members.view";
    public const string MembersInvite =
        "organisation.members.invite";
    public const string MembersManage =
        "organisation.members.manage";
    public const string ActivityView =
        "organisation.activity.view";
    public const string AccessManage =
        "organisation.access.manage";
}
