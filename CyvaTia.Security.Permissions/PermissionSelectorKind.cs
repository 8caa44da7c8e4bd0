/*
 * Kinds of permission selector; Exact has value zero and so is the default.
 */
using CyvaTia.Security.Permissions.Validation;

namespace CyvaTia.Security.Permissions;

public enum PermissionSelectorKind
{
    Exact,
    Subtree,
    All
}
