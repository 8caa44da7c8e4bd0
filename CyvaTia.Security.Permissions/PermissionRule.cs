namespace CyvaTia.Security.Permissions;

/// <summary>A concrete grant or denial selector.</summary>
/// <remarks>
/// Rules can target a single permission key, a permission subtree, or every permission.
/// </remarks>
public sealed record PermissionRule
{
    /// <summary>
    /// Both fields are set once in the constructor, so a rule cannot change after its state has
    /// been checked.
    /// </summary>
    private readonly PermissionSelector _selector;
    private readonly PermissionRuleState _state;

    /// <summary>Initializes a grant or denial rule.</summary>
    /// <param name="selector">The concrete permission, permission subtree, or total authority that this rule targets.</param>
    /// <param name="state">Whether a successful match grants or denies the targeted access.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="state" /> is neither granted nor denied.</exception>
    public PermissionRule(PermissionSelector selector, PermissionRuleState state)
    {
        ArgumentNullException.ThrowIfNull(selector);

        // An explicit check is needed because an enum can hold any cast integer; only the two
        // stored states are accepted.
        if (state != PermissionRuleState.Granted && state != PermissionRuleState.Denied)
        {
            throw new ArgumentOutOfRangeException(
                nameof(state), state, "A stored rule must be granted or denied.");
        }

        _selector = selector;
        _state = state;
    }

    /// <summary>Gets the explicit selector targeted by this rule.</summary>
    public PermissionSelector Selector => _selector;

    /// <summary>Gets the access state contributed when this rule matches a permission.</summary>
    public PermissionRuleState State => _state;

    /// <summary>Parses a selector and creates a grant rule.</summary>
    /// <param name="selector">A concrete permission key, a terminal subtree wildcard, or total authority.</param>
    /// <returns>A grant rule for the selector.</returns>
    public static PermissionRule Grant(string selector)
        => new(PermissionSelector.Parse(selector), PermissionRuleState.Granted);

    /// <summary>Parses a selector and creates a denial rule.</summary>
    /// <param name="selector">A concrete permission key, a terminal subtree wildcard, or total authority.</param>
    /// <returns>A denial rule for the selector.</returns>
    public static PermissionRule Deny(string selector)
        => new(PermissionSelector.Parse(selector), PermissionRuleState.Denied);
}
