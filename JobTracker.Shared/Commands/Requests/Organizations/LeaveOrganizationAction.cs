/*
 * Request command to leave an organization by id, answered with a plain CommandResponse.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class LeaveOrganizationAction : IRequestCommand<CommandResponse>
{
  public Guid OrganizationId { get; init; }
}
