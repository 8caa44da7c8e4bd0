/*
 * Request command that resends one organization invite, named by organization and invite id; its
 * response carries no data.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class ResendOrganizationInviteAction : IRequestCommand<CommandResponse>
{
  public Guid OrganizationId { get; init; }
  public Guid OrganizationInviteId { get; init; }
}
