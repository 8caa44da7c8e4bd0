/*
 * Holds one category's key, display name, description and display order as a record, with the key
 * required to be non-null. On construction, PermissionText checks a required display name with a
 * limit of 100 and an optional description with a limit of 500.
 */
using CyvaTia.Security.Permissions.Validation;

namespace CyvaTia.Security.Permissions.Catalog;

public sealed record PermissionCategoryDefinition
{
    public PermissionCategoryDefinition(
        PermissionCategoryKey key,
        string displayName,
        string? description = null,
        int displayOrder = 0)
    {
        ArgumentNullException.ThrowIfNull(key);

        Key = key;
        DisplayName = PermissionText.Required(displayName, 100, nameof(displayName));
        Description = PermissionText.Optional(description, 500, nameof(description));
        DisplayOrder = displayOrder;
    }

    public PermissionCategoryKey Key { get; }

    public string DisplayName { get; }

    public string Description { get; }

    public int DisplayOrder { get; }
}
