/*
 * Gathers a permission's category, description and display order before Build creates its
 * definition. The category comes from the constructor or from InCategory, which parses the key at
 * call time so an invalid key fails there. Description starts empty, order starts at zero, and
 * repeated calls keep the last value.
 */
namespace CyvaTia.Security.Permissions.Catalog;

public sealed class PermissionDefinitionBuilder
{
    private PermissionCategoryKey? _categoryKey;
    private int _displayOrder;
    private string _description = string.Empty;

    internal PermissionDefinitionBuilder(
        PermissionKey key,
        string displayName,
        PermissionCategoryKey? categoryKey = null)
    {
        Key = key;
        DisplayName = displayName;
        _categoryKey = categoryKey;
    }

    internal PermissionKey Key { get; }

    internal string DisplayName { get; }

    public PermissionDefinitionBuilder InCategory(string categoryKey)
    {
        _categoryKey = PermissionCategoryKey.Parse(categoryKey);
        return this;
    }

    public PermissionDefinitionBuilder Describe(string description)
    {
        _description = description;
        return this;
    }

    public PermissionDefinitionBuilder Order(int displayOrder)
    {
        _displayOrder = displayOrder;
        return this;
    }

    internal PermissionDefinition Build()
    {
        // Without this check the definition constructor would throw ArgumentNullException; this
        // message points the caller at InCategory.
        if (_categoryKey is null)
        {
            throw new PermissionCatalogException(
                $"Permission '{Key.Value}' must be assigned to a category with InCategory(...).");
        }

        return new PermissionDefinition(
            Key,
            DisplayName,
            _categoryKey,
            _description,
            _displayOrder);
    }
}
