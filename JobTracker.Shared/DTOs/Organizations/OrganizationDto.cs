/*
 * Summarises an organization: its name, logo version, owner flag and creation time, plus an
 * optional permission snapshot and subscription.
 */
using CyvaTia.Security.Permissions.Snapshots;
using JobTracker.Shared.DTOs.Billing;

namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationDto
{
    public Guid OrganizationId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? LogoImageVersion { get; init; }
    public bool IsOwner { get; init; }
    public DateTime CreatedUtc { get; init; }
    public EffectivePermissionSnapshot? PermissionSnapshot { get; init; }
    public WorkspaceSubscriptionDto? Subscription { get; init; }
}
