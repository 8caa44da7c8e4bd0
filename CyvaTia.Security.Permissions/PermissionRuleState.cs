/*
 * Three states of a permission rule, with Unset as the zero default.
 */
namespace CyvaTia.Security.Permissions;

public enum PermissionRuleState
{
    Unset = 0,
    Granted = 1,
    Denied = 2
}
