using System.Diagnostics.CodeAnalysis;
using CyvaTia.Security.Permissions.Validation;

namespace CyvaTia.Security.Permissions;

/// <summary>Stable dot-separated identifier for a category in the shared catalog.</summary>
/// <remarks>
/// A category key cannot contain wildcards.
/// </remarks>
public sealed record PermissionCategoryKey
{
    /// <summary>Gets the validated category key text.</summary>
    public string Value { get; }

    /// <summary>
    /// The constructor is private so every instance has passed PermissionSyntax.IsValidPath; record
    /// equality on Value can then compare keys directly.
    /// </summary>
    private PermissionCategoryKey(string value)
        => Value = value;

    /// <summary>Parses and validates a category key.</summary>
    /// <param name="value">The source key.</param>
    /// <returns>The parsed key.</returns>
    /// <exception cref="FormatException"><paramref name="value" /> is syntactically invalid.</exception>
    public static PermissionCategoryKey Parse(string value)
        => TryParse(value, out var key)
            ? key
            : throw new FormatException(
                $"'{value}' is not a valid permission category key. Use lowercase segments such as 'jobs.invoices'.");

    /// <summary>Attempts to parse and validate a category key without throwing for invalid input.</summary>
    /// <param name="value">The candidate key.</param>
    /// <param name="key">Receives the parsed key when successful.</param>
    /// <returns><see langword="true" /> when parsing succeeds; otherwise <see langword="false" />.</returns>
    public static bool TryParse(string? value, [NotNullWhen(true)] out PermissionCategoryKey? key)
    {
        // Null is rejected here so TryParse never throws; an empty, overlong or wildcard-bearing
        // string fails the syntax check instead.
        if (value != null && PermissionSyntax.IsValidPath(value))
        {
            key = new PermissionCategoryKey(value);
            return true;
        }

        // The out value is cleared on failure to honour the NotNullWhen(true) contract.
        key = null;
        return false;
    }

    /// <inheritdoc />
    public override string ToString()
        => Value;
}
