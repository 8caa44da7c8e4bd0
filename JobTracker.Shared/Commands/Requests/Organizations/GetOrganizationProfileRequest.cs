/*
 * Request command for one organization's OrganizationProfileDto; it holds only the organization
 * id.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class GetOrganizationProfileRequest : IRequestCommand<CommandResponse<OrganizationProfileDto>>
{
  public Guid OrganizationId { get; init; }
}
