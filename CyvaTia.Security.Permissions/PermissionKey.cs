using System.Diagnostics.CodeAnalysis;
using CyvaTia.Security.Permissions.Validation;

namespace CyvaTia.Security.Permissions;

/// <summary>Stable dot-separated identifier for a concrete permission in the shared catalog.</summary>
/// <remarks>
/// Keys deliberately contain no wildcard syntax.
/// Matching behaviour belongs to <see cref="PermissionSelector" />.
/// </remarks>
public sealed record PermissionKey
{
    /// <summary>Gets the validated permission key text.</summary>
    public string Value { get; }

    /// <summary>
    /// Only TryParse can build a key, so any PermissionKey in hand already holds valid lowercase
    /// dotted text such as "jobs.invoices.view".
    /// </summary>
    private PermissionKey(string value)
        => Value = value;

    /// <summary>Parses and validates a permission key.</summary>
    /// <param name="value">The source key.</param>
    /// <returns>The parsed key.</returns>
    /// <exception cref="FormatException"><paramref name="value" /> is syntactically invalid.</exception>
    public static PermissionKey Parse(string value)
        => TryParse(value, out var key)
            ? key
            : throw new FormatException(
                $"'{value}' is not a valid permission key. Use lowercase segments such as 'jobs.invoices.view'.");

    /// <summary>Attempts to parse and validate a permission key without throwing for invalid input.</summary>
    /// <param name="value">The candidate key.</param>
    /// <param name="key">Receives the parsed key when successful.</param>
    /// <returns><see langword="true" /> when parsing succeeds; otherwise <see langword="false" />.</returns>
    public static bool TryParse(string? value, [NotNullWhen(true)] out PermissionKey? key)
    {
        // Shares the category path rules, so "jobs" is valid both as a category key and as a
        // permission key.
        if (value != null && PermissionSyntax.IsValidPath(value))
        {
            key = new PermissionKey(value);
            return true;
        }

        // Failure leaves the out value null, never a partially built key.
        key = null;
        return false;
    }

    /// <inheritdoc />
    public override string ToString()
        => Value;
}
