using System.Diagnostics.CodeAnalysis;
using CyvaTia.Security.Permissions.Validation;

namespace CyvaTia.Security.Permissions;

/// <summary>Describes exact, subtree, or universal permission matching.</summary>
/// <remarks>
/// A subtree selector such as <c>jobs.*</c> matches descendant permissions but never the parent
/// <c>jobs</c>. Wildcards are isolated here and are not valid permission or category keys.
/// </remarks>
public sealed record PermissionSelector
{
    /// <summary>Gets the universal selector that matches every permission.</summary>
    public static PermissionSelector All { get; }
        = new("*", PermissionSelectorKind.All, null);

    /// <summary>Gets the canonical selector text.</summary>
    public string Value { get; }

    /// <summary>Gets whether this selector is exact, subtree-based, or universal.</summary>
    public PermissionSelectorKind Kind { get; }

    /// <summary>Gets the exact key or subtree parent represented by this selector.</summary>
    public PermissionKey? Key { get; }

    /// <summary>
    /// Private so only TryParse and All can build selectors, keeping Value, Kind and Key consistent
    /// with one another.
    /// </summary>
    private PermissionSelector(
        string value,
        PermissionSelectorKind kind,
        PermissionKey? key)
    {
        Value = value;
        Kind = kind;
        Key = key;
    }

    /// <summary>Parses exact, subtree, or universal selector syntax.</summary>
    /// <param name="value">The candidate selector.</param>
    /// <returns>The parsed selector.</returns>
    /// <exception cref="FormatException"><paramref name="value" /> is unsupported or malformed.</exception>
    public static PermissionSelector Parse(string value)
        => TryParse(value, out var selector)
            ? selector
            : throw new FormatException(
                $"'{value}' is not a valid permission selector. Use an exact key, a terminal wildcard such as 'jobs.*', or '*'.");

    /// <summary>Attempts to parse exact, subtree, or universal selector syntax.</summary>
    /// <param name="value">The candidate selector.</param>
    /// <param name="selector">Receives the parsed selector when successful.</param>
    /// <returns><see langword="true" /> when parsing succeeds; otherwise <see langword="false" />.</returns>
    public static bool TryParse(string? value, [NotNullWhen(true)] out PermissionSelector? selector)
    {
        // "*" maps to the shared All instance, so universal selectors carry no key.
        if (string.Equals(value, "*", StringComparison.Ordinal))
        {
            selector = All;
            return true;
        }

        // A trailing ".*" marks a subtree; the null-conditional makes a null input fall through to
        // the exact-key parse, which rejects it.
        if (value?.EndsWith(".*", StringComparison.Ordinal) == true)
        {
            // Strips the two-character ".*" suffix, so "jobs.invoices.*" yields the parent
            // "jobs.invoices".
            var parentText = value[..^2];
            if (PermissionKey.TryParse(parentText, out var parent))
            {
                selector = new PermissionSelector(value, PermissionSelectorKind.Subtree, parent);
                return true;
            }

            // A subtree form whose parent is invalid, such as ".*" or "jobs.*.*", fails here
            // rather than being tried again as an exact key.
            selector = null;
            return false;
        }

        if (PermissionKey.TryParse(value, out var exact))
        {
            selector = new PermissionSelector(exact.Value, PermissionSelectorKind.Exact, exact);
            return true;
        }

        selector = null;
        return false;
    }

    /// <summary>Determines whether this selector applies to a concrete permission key.</summary>
    /// <param name="permission">The permission tested by the selector.</param>
    /// <returns><see langword="true" /> for an exact, enclosing-subtree, or universal match; otherwise <see langword="false" />.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="permission" /> is <see langword="null" />.</exception>
    public bool Matches(PermissionKey permission)
    {
        ArgumentNullException.ThrowIfNull(permission);

        // Unknown kinds fall to false, so an unexpected value never matches anything.
        return Kind switch
        {
            PermissionSelectorKind.All => true,
            PermissionSelectorKind.Exact => Key == permission,
            PermissionSelectorKind.Subtree => Key is not null
                && permission.Value.StartsWith(Key.Value + ".", StringComparison.Ordinal),
            _ => false
        };
    }

    /// <inheritdoc />
    public override string ToString()
        => Value;
}
