/*
 * Holds one permission's key, display name, category key, description and display order as a
 * record, with both keys required to be non-null. PermissionText checks a required display name
 * with a limit of 120 and an optional description with a limit of 500. The category key is not
 * checked against the registered categories here; PermissionCatalogBuilder.Build does that.
 */
using CyvaTia.Security.Permissions.Validation;

namespace CyvaTia.Security.Permissions.Catalog;

public sealed record PermissionDefinition
{
    public PermissionDefinition(
        PermissionKey key,
        string displayName,
        PermissionCategoryKey categoryKey,
        string? description = null,
        int displayOrder = 0)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(categoryKey);

        Key = key;
        DisplayName = PermissionText.Required(displayName, 120, nameof(displayName));
        CategoryKey = categoryKey;
        Description = PermissionText.Optional(description, 500, nameof(description));
        DisplayOrder = displayOrder;
    }

    public PermissionKey Key { get; }

    public string DisplayName { get; }

    public PermissionCategoryKey CategoryKey { get; }

    public string Description { get; }

    public int DisplayOrder { get; }
}
