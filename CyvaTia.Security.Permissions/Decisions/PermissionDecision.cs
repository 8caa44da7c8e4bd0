namespace CyvaTia.Security.Permissions.Decisions;

/// <summary>The result of evaluating one permission.</summary>
/// <remarks>
/// A decision includes the access revision that was evaluated. Grant access only when
/// <see cref="IsAllowed" /> is true.
/// </remarks>
public sealed record PermissionDecision
{
    /// <summary>Gets the permission key that was evaluated.</summary>
    public string Permission { get; }

    /// <summary>Gets whether the permission is currently allowed. Always inspect this before honouring the request.</summary>
    public bool IsAllowed => Reason is PermissionDecisionReason.Unrestricted or PermissionDecisionReason.ExplicitGrant;

    /// <summary>Gets the classified reason that produced <see cref="IsAllowed" />.</summary>
    public PermissionDecisionReason Reason { get; }

    /// <summary>Gets the access revision considered by the evaluator.</summary>
    public long AccessRevision { get; }

    /// <summary>Gets the selectors responsible for any explicit grant or denial.</summary>
    public IReadOnlyList<string> MatchingSelectors { get; }

    /// <summary>Initializes a classified permission result.</summary>
    /// <param name="permission">The permission key evaluated. Every entry of <paramref name="matchingSelectors" /> must match it.</param>
    /// <param name="reason">The classified outcome.</param>
    /// <param name="accessRevision">The access revision considered by the evaluator.</param>
    /// <param name="matchingSelectors">Only grant and denial selectors that matched <paramref name="permission" />.</param>
    /// <exception cref="ArgumentNullException"><paramref name="permission" /> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="reason" /> is undefined or <paramref name="accessRevision" /> is negative.</exception>
    /// <exception cref="ArgumentException">A selector does not match the permission, or the selectors do not fit the declared reason.</exception>
    /// <exception cref="FormatException">The permission or a selector is malformed.</exception>
    public PermissionDecision(
        string permission,
        PermissionDecisionReason reason,
        long accessRevision,
        IReadOnlyList<string>? matchingSelectors = null)
    {
        // Null is checked first because an InvalidPermission decision skips parsing and would
        // otherwise store null.
        ArgumentNullException.ThrowIfNull(permission);

        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        if (accessRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(accessRevision));
        }

        PermissionKey? permissionKey = null;
        // InvalidPermission keeps malformed text as given; every other reason requires a valid
        // key.
        if (reason != PermissionDecisionReason.InvalidPermission)
        {
            permissionKey = PermissionKey.Parse(permission);
        }

        var selectors = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var selectorValue in matchingSelectors ?? [])
        {
            var selector = PermissionSelector.Parse(selectorValue);
            // When the permission could not be parsed, selectors are only syntax-checked, since
            // there is no key to match them against.
            if (permissionKey is not null && !selector.Matches(permissionKey))
            {
                throw new ArgumentException(
                    $"Selector '{selector.Value}' does not match permission '{permissionKey.Value}'.",
                    nameof(matchingSelectors));
            }

            // Stores the canonical selector text in ordinal order with duplicates dropped, so
            // equivalent inputs give the same list.
            selectors.Add(selector.Value);
        }

        // Explicit grant and denial need at least one selector; every other reason must have none.
        var requiresSelectors = reason is PermissionDecisionReason.ExplicitGrant or PermissionDecisionReason.ExplicitDeny;
        if (requiresSelectors != selectors.Count > 0)
        {
            throw new ArgumentException(
                "Matching selectors are required only for explicit grant or denial decisions.",
                nameof(matchingSelectors));
        }

        Permission = permission;
        Reason = reason;
        AccessRevision = accessRevision;
        MatchingSelectors = Array.AsReadOnly(selectors.ToArray());
    }
}
