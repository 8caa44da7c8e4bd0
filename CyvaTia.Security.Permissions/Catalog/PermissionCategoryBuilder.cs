/*
 * Gathers a category's optional description and display order before creating its definition. The
 * description starts empty, the order starts at zero, and repeated calls keep the last value.
 * Display-name and description checks run only when Build constructs the definition.
 */
namespace CyvaTia.Security.Permissions.Catalog;

public sealed class PermissionCategoryBuilder
{
    private int _displayOrder;
    private string _description = string.Empty;

    internal PermissionCategoryBuilder(
        PermissionCategoryKey key,
        string displayName)
    {
        Key = key;
        DisplayName = displayName;
    }

    internal PermissionCategoryKey Key { get; }

    internal string DisplayName { get; }

    public PermissionCategoryBuilder Describe(string description)
    {
        _description = description;
        return this;
    }

    public PermissionCategoryBuilder Order(int displayOrder)
    {
        _displayOrder = displayOrder;
        return this;
    }

    internal PermissionCategoryDefinition Build()
    {
        return new PermissionCategoryDefinition(
            Key,
            DisplayName,
            _description,
            _displayOrder);
    }
}
