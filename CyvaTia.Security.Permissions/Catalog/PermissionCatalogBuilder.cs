/*
 * Collects category and permission definitions in ordinal-keyed maps and rejects a duplicate key
 * as soon as it is added. The check that each permission's category exists waits until Build, so
 * categories and permissions may be registered in any order. The convenience overloads parse
 * string keys, run an optional callback on a per-item builder, and pass the result to AddCategory
 * or AddPermission. The catalog copies what Build hands it, so later registrations do not alter a
 * catalog already built.
 */
namespace CyvaTia.Security.Permissions.Catalog;

public sealed class PermissionCatalogBuilder
{
    private readonly Dictionary<string, PermissionCategoryDefinition> _categories =
        new(StringComparer.Ordinal);

    private readonly Dictionary<string, PermissionDefinition> _permissions =
        new(StringComparer.Ordinal);

    public PermissionCatalogBuilder Category(
        string key,
        string displayName,
        Action<PermissionCategoryBuilder>? configure = null)
    {
        var builder = new PermissionCategoryBuilder(
            PermissionCategoryKey.Parse(key),
            displayName);

        configure?.Invoke(builder);
        return AddCategory(builder.Build());
    }

    public PermissionCatalogBuilder AddCategory(
        PermissionCategoryDefinition category)
    {
        ArgumentNullException.ThrowIfNull(category);

        // The first registration for a key wins; a second one throws instead of overwriting.
        if (!_categories.TryAdd(category.Key.Value, category))
        {
            throw new PermissionCatalogException(
                $"Category '{category.Key.Value}' is already registered.");
        }

        return this;
    }

    public PermissionCatalogBuilder Permission(
        string key,
        string displayName,
        Action<PermissionDefinitionBuilder> configure)
    {
        // This overload supplies no category, so the callback is required and must call
        // InCategory; otherwise building the definition throws.
        ArgumentNullException.ThrowIfNull(configure);

        var builder = new PermissionDefinitionBuilder(
            PermissionKey.Parse(key),
            displayName);

        configure(builder);
        return AddPermission(builder.Build());
    }

    public PermissionCatalogBuilder Permission(
        string key,
        string displayName,
        string categoryKey,
        Action<PermissionDefinitionBuilder>? configure = null)
    {
        var builder = new PermissionDefinitionBuilder(
            PermissionKey.Parse(key),
            displayName,
            PermissionCategoryKey.Parse(categoryKey));

        // A category is already set here; calling InCategory in the callback replaces it.
        configure?.Invoke(builder);
        return AddPermission(builder.Build());
    }

    public PermissionCatalogBuilder AddPermission(
        PermissionDefinition permission)
    {
        ArgumentNullException.ThrowIfNull(permission);

        if (!_permissions.TryAdd(permission.Key.Value, permission))
        {
            throw new PermissionCatalogException(
                $"Permission '{permission.Key.Value}' is already registered.");
        }

        return this;
    }

    public PermissionCatalog Build()
    {
        // Throws on the first permission whose category is unregistered.
        foreach (var permission in _permissions.Values)
        {
            if (!_categories.ContainsKey(permission.CategoryKey.Value))
            {
                throw new PermissionCatalogException(
                    $"Permission '{permission.Key.Value}' references unregistered category '{permission.CategoryKey.Value}'.");
            }
        }

        return new PermissionCatalog(
            _categories.Values,
            _permissions.Values);
    }
}

/// <summary>
/// Callers that catch InvalidOperationException also catch this type.
/// </summary>
public sealed class PermissionCatalogException : InvalidOperationException
{
    public PermissionCatalogException(string message)
        : base(message)
    {
    }
}
