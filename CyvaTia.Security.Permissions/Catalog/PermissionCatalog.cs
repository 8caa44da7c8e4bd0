/*
 * Holds a fixed, display-sorted set of permission categories and permission definitions, created
 * through PermissionCatalogBuilder by way of Create. The constructor sorts both lists once and
 * indexes them in frozen ordinal dictionaries. It also hashes their contents into Revision.
 * Lookups, selector checks and expansions then read this fixed state without changing it, and any
 * list they return keeps the sorted order.
 */
using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Text;
using CyvaTia.Security.Permissions.Validation;

namespace CyvaTia.Security.Permissions.Catalog;

public sealed class PermissionCatalog
{
    private readonly FrozenDictionary<string, PermissionCategoryDefinition> _categoriesByKey;
    private readonly FrozenDictionary<string, PermissionDefinition> _permissionsByKey;

    internal PermissionCatalog(
        IEnumerable<PermissionCategoryDefinition> categories,
        IEnumerable<PermissionDefinition> permissions)
    {
        // Categories sort by DisplayOrder, then DisplayName, then key, all ordinal, so ties
        // resolve the same way whatever order the categories were registered in.
        var categoryDefinitions = categories
            .OrderBy(static category => category.DisplayOrder)
            .ThenBy(static category => category.DisplayName, StringComparer.Ordinal)
            .ThenBy(static category => category.Key.Value, StringComparer.Ordinal)
            .ToArray();

        // Maps each category key to its sorted position. For example, categories with display
        // orders 5 and 1 get positions 1 and 0, so all permissions of the order-1 category sort
        // first.
        var categoryOrder = categoryDefinitions
            .Select(static (category, index) => (category.Key.Value, index))
            .ToDictionary(
                static value => value.Value,
                static value => value.index,
                StringComparer.Ordinal);

        var permissionDefinitions = permissions
            .OrderBy(permission => categoryOrder[permission.CategoryKey.Value])
            .ThenBy(static permission => permission.DisplayOrder)
            .ThenBy(static permission => permission.DisplayName, StringComparer.Ordinal)
            .ThenBy(static permission => permission.Key.Value, StringComparer.Ordinal)
            .ToArray();

        Categories = Array.AsReadOnly(categoryDefinitions);
        Permissions = Array.AsReadOnly(permissionDefinitions);
        _categoriesByKey = categoryDefinitions.ToFrozenDictionary(
            static category => category.Key.Value,
            StringComparer.Ordinal);
        _permissionsByKey = permissionDefinitions.ToFrozenDictionary(
            static permission => permission.Key.Value,
            StringComparer.Ordinal);
        // The revision reorders the definitions by key, so it changes only when some definition's
        // content changes, not when the registration order does.
        Revision = ComputeRevision(categoryDefinitions, permissionDefinitions);
    }

    public IReadOnlyList<PermissionCategoryDefinition> Categories { get; }

    public IReadOnlyList<PermissionDefinition> Permissions { get; }

    /// <summary>
    /// Lowercase hex of a SHA-256 digest, so always 64 characters; catalogs with the same content
    /// get the same revision.
    /// </summary>
    public string Revision { get; }

    /// <summary>
    /// Duplicate keys or unknown category references surface from the builder as
    /// PermissionCatalogException.
    /// </summary>
    public static PermissionCatalog Create(Action<PermissionCatalogBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);

        var builder = new PermissionCatalogBuilder();
        configure(builder);
        return builder.Build();
    }

    public bool Contains(PermissionKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return _permissionsByKey.ContainsKey(key.Value);
    }

    public bool TryGetPermission(
        string key,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out PermissionDefinition? definition)
    {
        // A null key returns false instead of throwing; other keys must match exactly, by ordinal
        // comparison, with no parsing through PermissionKey.
        if (key is null)
        {
            definition = null;
            return false;
        }

        return _permissionsByKey.TryGetValue(key, out definition);
    }

    public bool IsKnownSelector(PermissionSelector selector)
    {
        ArgumentNullException.ThrowIfNull(selector);

        // All is always known and Exact needs the key registered as a permission. Subtree is known
        // if its key names a category or if at least one permission matches it, the latter found
        // by a linear scan; undefined enum values are unknown.
        return selector.Kind switch
        {
            PermissionSelectorKind.All => true,
            PermissionSelectorKind.Exact => selector.Key is not null && Contains(selector.Key),
            PermissionSelectorKind.Subtree => selector.Key is not null
                && (_categoriesByKey.ContainsKey(selector.Key.Value)
                    || Permissions.Any(permission => selector.Matches(permission.Key))),
            _ => false
        };
    }

    /// <summary>
    /// Returns the matching permissions in catalog order as a new array; a selector that matches
    /// nothing yields an empty list.
    /// </summary>
    public IReadOnlyList<PermissionDefinition> Expand(PermissionSelector selector)
    {
        ArgumentNullException.ThrowIfNull(selector);

        return Permissions
            .Where(permission => selector.Matches(permission.Key))
            .ToArray();
    }

    /// <summary>
    /// Filters by exact ordinal category key; an unregistered category yields an empty list rather
    /// than an error.
    /// </summary>
    public IReadOnlyList<PermissionDefinition> GetPermissions(string categoryKey)
    {
        ArgumentNullException.ThrowIfNull(categoryKey);

        return Permissions
            .Where(permission => string.Equals(
                permission.CategoryKey.Value,
                categoryKey,
                StringComparison.Ordinal))
            .ToArray();
    }

    /// <summary>
    /// Records a type tag plus every field of each definition, so any change to names,
    /// descriptions, category or display order gives a new hash.
    /// </summary>
    private static string ComputeRevision(
        IEnumerable<PermissionCategoryDefinition> categories,
        IEnumerable<PermissionDefinition> permissions)
    {
        var builder = new StringBuilder();

        foreach (var category in categories.OrderBy(
                     static value => value.Key.Value,
                     StringComparer.Ordinal))
        {
            AppendRevisionValue(builder, "category");
            AppendRevisionValue(builder, category.Key.Value);
            AppendRevisionValue(builder, category.DisplayName);
            AppendRevisionValue(builder, category.Description);
            AppendRevisionValue(
                builder,
                category.DisplayOrder.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
        }

        foreach (var permission in permissions.OrderBy(
                     static value => value.Key.Value,
                     StringComparer.Ordinal))
        {
            AppendRevisionValue(builder, "permission");
            AppendRevisionValue(builder, permission.Key.Value);
            AppendRevisionValue(builder, permission.DisplayName);
            AppendRevisionValue(builder, permission.CategoryKey.Value);
            AppendRevisionValue(builder, permission.Description);
            AppendRevisionValue(
                builder,
                permission.DisplayOrder.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
        }

        return Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Length-prefixes each value so field boundaries stay unambiguous: "ab","c" becomes 2:ab;1:c;
    /// while "a","bc" becomes 1:a;2:bc;, so the two inputs differ.
    /// </summary>
    private static void AppendRevisionValue(StringBuilder builder, string value)
    {
        builder.Append(value.Length)
            .Append(':')
            .Append(value)
            .Append(';');
    }
}
