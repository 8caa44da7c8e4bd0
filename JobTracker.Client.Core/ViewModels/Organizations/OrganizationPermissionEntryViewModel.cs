using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyvaTia.Security.Permissions;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.ViewModels.Organizations;

/// <summary>
/// View model for one permission in a user's rule editor.
/// </summary>
public sealed partial class OrganizationPermissionEntryViewModel : ObservableObject
{
    private readonly OrganizationPermissionDefinitionDto _permission;
    private readonly string _categoryName;
    private readonly Func<PermissionRuleState, Task<bool>> _changeRule;
    private readonly string? _source;
    private readonly string _resetLabel;

    /// <summary>
    /// Drives the busy guard in ChangeAsync, and lets the view disable the buttons while a change
    /// is pending.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Initialises a new instance of the <see cref="OrganizationPermissionEntryViewModel"/> class.
    /// </summary>
    /// <param name="permission">The permission definition.</param>
    /// <param name="categoryName">The permission category name.</param>
    /// <param name="explicitState">The rule state for the selected user.</param>
    /// <param name="effectiveState">The effective editor state for the selected user.</param>
    /// <param name="canEdit">Whether the signed-in user can edit the selected user.</param>
    /// <param name="changeRule">The command run when the allow or deny action is requested.</param>
    /// <param name="source">A display value describing where the effective access comes from.</param>
    /// <param name="resetLabel">A display value describing what clearing this rule does.</param>
    public OrganizationPermissionEntryViewModel(
        OrganizationPermissionDefinitionDto permission,
        string categoryName,
        PermissionRuleState explicitState,
        PermissionRuleState effectiveState,
        bool canEdit,
        Func<PermissionRuleState, Task<bool>> changeRule,
        string? source = null,
        string resetLabel = "Clear rule")
    {
        _permission = permission;
        _categoryName = categoryName;
        _changeRule = changeRule;
        _source = source;
        _resetLabel = resetLabel;
        ExplicitState = explicitState;
        EffectiveState = effectiveState;
        CanEdit = canEdit;
    }

    /// <summary>
    /// Gets the stable permission key.
    /// </summary>
    public string Key => _permission.Key;

    /// <summary>
    /// Gets the display name.
    /// </summary>
    public string Name => _permission.Name;

    /// <summary>
    /// Gets the display description.
    /// </summary>
    public string Description => _permission.Description;

    /// <summary>
    /// Gets the permission category name.
    /// </summary>
    public string CategoryName => _categoryName;

    /// <summary>
    /// Gets a user-facing group name for the permission.
    /// </summary>
    public string AreaName => GetAreaName(Key);

    /// <summary>
    /// Gets the topic name used to group the permission in the editor.
    /// </summary>
    public string Topic => TopicFor(Key, CategoryName);

    /// <summary>
    /// Gets the display value for resetting a rule.
    /// </summary>
    public string ResetLabel => _resetLabel;

    /// <summary>
    /// Gets a value indicating whether this rule can be cleared.
    /// </summary>
    public bool CanReset => CanEdit && !IsUnset;

    /// <summary>
    /// Gets the raw stored rule state for this permission.
    /// </summary>
    public PermissionRuleState ExplicitState { get; }

    /// <summary>
    /// Gets the effective rule state after all permission groups are considered.
    /// </summary>
    public PermissionRuleState EffectiveState { get; }

    /// <summary>
    /// Gets a value indicating whether this user can edit the rule.
    /// </summary>
    public bool CanEdit { get; }

    /// <summary>
    /// Gets a value indicating whether access is directly allowed by the selected user only.
    /// </summary>
    public bool IsExplicitlyGranted => ExplicitState == PermissionRuleState.Granted;

    /// <summary>
    /// Gets a value indicating whether access is directly denied by the selected user only.
    /// </summary>
    public bool IsExplicitlyDenied => ExplicitState == PermissionRuleState.Denied;

    /// <summary>
    /// Gets a value indicating whether the selected user has no rule for this permission.
    /// </summary>
    public bool IsUnset => ExplicitState == PermissionRuleState.Unset;

    /// <summary>
    /// Gets a value indicating whether this permission is effectively allowed.
    /// </summary>
    public bool IsEffectivelyGranted => EffectiveState == PermissionRuleState.Granted;

    /// <summary>
    /// Gets a value indicating whether this permission is effectively denied.
    /// </summary>
    public bool IsEffectivelyDenied => EffectiveState == PermissionRuleState.Denied;

    /// <summary>
    /// Gets a value indicating whether there is no effective allow or deny rule.
    /// </summary>
    public bool IsEffectivelyUnset => EffectiveState == PermissionRuleState.Unset;

    /// <summary>
    /// Gets the display value describing the effective access.
    /// </summary>
    public string StateDisplay => _source ?? ExplicitState switch
    {
        PermissionRuleState.Granted when EffectiveState == PermissionRuleState.Denied => "Denied by another rule",
        PermissionRuleState.Granted => "Allowed",
        PermissionRuleState.Denied => "Denied",
        _ when EffectiveState == PermissionRuleState.Granted => "Allowed by another rule",
        _ when EffectiveState == PermissionRuleState.Denied => "Denied by another rule",
        _ => "Not allowed"
    };

    /// <summary>
    /// Compares everything shown to the user, but not Key or the callback. Two entries for
    /// different keys with identical display text count as equal. StateDisplay is included because
    /// a supplied source overrides the computed text.
    /// </summary>
    internal bool HasSameContents(OrganizationPermissionEntryViewModel other)
        => Name == other.Name
            && Description == other.Description
            && CategoryName == other.CategoryName
            && ExplicitState == other.ExplicitState
            && EffectiveState == other.EffectiveState
            && CanEdit == other.CanEdit
            && StateDisplay == other.StateDisplay
            && ResetLabel == other.ResetLabel;

    /// <summary>
    /// Groups by the first dot-separated segment of the key, so "jobs.create" goes under "Jobs".
    /// Keys under "organisation.members." get their own "Members" topic, and other "organisation"
    /// keys fall into "General". An unknown prefix, or a key with no dot, falls back to the
    /// category name.
    /// </summary>
    internal static string TopicFor(string key, string category) => key.Split('.')[0] switch
    {
        "organisation" when key.StartsWith("organisation.members.", StringComparison.Ordinal) => "Members",
        "organisation" => "General",
        "jobs" => "Jobs",
        "invoices" => "Invoices",
        "quotes" => "Quotes",
        "inventory" => "Inventory",
        "customers" => "Customers",
        _ => category
    };

    [RelayCommand]
    private Task ResetAsync() => ChangeAsync(PermissionRuleState.Unset);

    /// <summary>
    /// Grant acts as a toggle: clicking it on an already-granted rule clears the rule instead of
    /// re-sending Granted.
    /// </summary>
    [RelayCommand]
    private Task GrantAsync() => ChangeAsync(IsExplicitlyGranted ? PermissionRuleState.Unset : PermissionRuleState.Granted);

    /// <summary>
    /// Deny acts as a toggle in the same way: clicking it on an existing deny clears the rule.
    /// </summary>
    [RelayCommand]
    private Task DenyAsync() => ChangeAsync(IsExplicitlyDenied ? PermissionRuleState.Unset : PermissionRuleState.Denied);

    /// <summary>
    /// Clicks are ignored while a change is in flight, when the user cannot edit, or when the
    /// requested state is already stored. This keeps a double click from sending two updates. The
    /// returned bool from the callback is discarded, and the entry never changes its own state
    /// here. The caller is expected to rebuild entries with the new state.
    /// </summary>
    private async Task ChangeAsync(PermissionRuleState state)
    {
        if (IsBusy || !CanEdit || state == ExplicitState) return;

        IsBusy = true;
        // The finally clears the busy flag even if the callback throws, so the buttons never stay
        // locked.
        try { await _changeRule(state); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Drops the first key segment and capitalises the next one: "jobs.create.draft" gives "Create
    /// draft". Empty segments are removed first, so "jobs..create" gives "Create". A key with one
    /// segment or none is returned unchanged.
    /// </summary>
    private static string GetAreaName(string permissionKey)
    {
        string[] parts = permissionKey.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 1) return permissionKey;

        string[] actionParts = parts[1..];
        actionParts[0] = char.ToUpperInvariant(actionParts[0][0]) + actionParts[0][1..];
        return string.Join(' ', actionParts);
    }
}
