/*
 * Permission keys for recording, changing and returning job items and for managing suggestions,
 * kept as string constants.
 */
namespace JobTracker.Shared.Permissions;

public static class JobItemPermissionKeys
{
    public const string Record = "jobs.items.record";
    public const string Edit = "jobs.items.edit";
    public const string Remove = "jobs.items.remove";
    public const string Return = "jobs.items.return";
    /// <summary>
    /// Suggestion keys sit under "jobs.suggestions.", not under the "jobs.items." prefix used
    /// above.
    /// </summary>
    public const string SuggestionsView = "jobs.suggestions.view";
    public const string SuggestionsCreate = "jobs.suggestions.create";
    public const string SuggestionsEdit = "jobs.suggestions.edit";
    public const string SuggestionsRemove = "jobs.suggestions.remove";
}
