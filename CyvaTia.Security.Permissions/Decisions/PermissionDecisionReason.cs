/*
 * Reasons a permission decision can carry, with fixed numeric values; the zero default is
 * UnknownPermission.
 */
namespace CyvaTia.Security.Permissions.Decisions;

public enum PermissionDecisionReason
{
    UnknownPermission = 0,
    SubjectNotInScope = 1,
    Unrestricted = 2,
    ExplicitDeny = 3,
    ExplicitGrant = 4,
    DeniedByDefault = 5,
    InvalidPermission = 6
}
