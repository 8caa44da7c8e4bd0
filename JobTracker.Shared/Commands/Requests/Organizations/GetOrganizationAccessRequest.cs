/*
 * Request command for one organization's OrganizationAccessDto; it holds only the organization id.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class GetOrganizationAccessRequest : IRequestCommand<CommandResponse<OrganizationAccessDto>>
{
  public Guid OrganizationId { get; init; }
}
