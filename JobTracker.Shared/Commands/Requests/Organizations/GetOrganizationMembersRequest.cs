/*
 * Request command for one organization's OrganizationMembersDto; it holds only the organization
 * id.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class GetOrganizationMembersRequest : IRequestCommand<CommandResponse<OrganizationMembersDto>>
{
  public Guid OrganizationId { get; init; }
}
