/*
 * Request command for a page of an organization's activity, filterable by actor account ids,
 * permission keys and search text, and sorted by a DirectoryColumn.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class GetOrganizationActivityRequest : IRequestCommand<CommandResponse<OrganizationActivityPageDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid[]? ActorAccountIds { get; init; }
  public string[]? PermissionKeys { get; init; }
  /// <summary>
  /// Unless set, it asks for page 1 with 50 rows, sorted by Date with Descending true.
  /// </summary>
  public int PageNumber { get; init; } = 1;
  public int PageSize { get; init; } = 50;
  public string Search { get; init; } = string.Empty;
  public DirectoryColumn SortBy { get; init; } = DirectoryColumn.Date;
  public bool Descending { get; init; } = true;
}
