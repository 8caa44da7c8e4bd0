/*
 * Models an organization's activity log. Each entry records an event and optional permission key,
 * the actor and an optional subject account, a description and a timestamp. A page type carries
 * one slice of entries with paging totals, plus the actor list and the permission keys.
 */
namespace JobTracker.Shared.DTOs.Organizations;

public sealed class OrganizationActivityDto
{
    public Guid OrganizationActivityId { get; init; }
    public string EventKey { get; init; } = string.Empty;
    public string? PermissionKey { get; init; }
    public Guid ActorAccountId { get; init; }
    public string ActorDisplayName { get; init; } = string.Empty;
    /// <summary>
    /// Null when the event has no subject account, and SubjectDisplayName is nullable alongside it.
    /// </summary>
    public Guid? SubjectAccountId { get; init; }
    public string? SubjectDisplayName { get; init; }
    public string Description { get; init; } = string.Empty;
    public DateTime CreatedUtc { get; init; }
}

public sealed record OrganizationActivityActorDto(Guid AccountId, string DisplayName);

public sealed class OrganizationActivityPageDto
{
    public int PageNumber { get; init; }
    public int PageSize { get; init; }
    public long TotalCount { get; init; }
    /// <summary>
    /// Supplied by whoever builds the page, not computed from TotalCount and PageSize here.
    /// </summary>
    public int PageCount { get; init; }
    public OrganizationActivityActorDto[] People { get; init; } = [];
    public string[] Permissions { get; init; } = [];
    public List<OrganizationActivityDto> Items { get; init; } = [];
}
