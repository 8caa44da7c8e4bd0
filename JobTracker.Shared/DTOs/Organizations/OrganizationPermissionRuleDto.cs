/*
 * One permission rule, pairing a Selector string with a PermissionRuleState.
 */
using CyvaTia.Security.Permissions;

namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationPermissionRuleDto
{
    public PermissionRuleState State { get; init; }
    public string Selector { get; init; } = string.Empty;
}
