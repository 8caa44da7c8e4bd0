/*
 * Request command for an organization's permission groups, answered with a list of
 * OrganizationPermissionGroupSummaryDto inside a CommandResponse.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class GetOrganizationPermissionGroupsRequest
  : IRequestCommand<CommandResponse<List<OrganizationPermissionGroupSummaryDto>>>
{
  public Guid OrganizationId { get; init; }
}
