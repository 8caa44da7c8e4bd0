/*
 * Request command that removes one account from an organization, answered with a plain
 * CommandResponse.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class RemoveOrganizationMemberAction : IRequestCommand<CommandResponse>
{
  public Guid OrganizationId { get; init; }
  public Guid AccountId { get; init; }
}
