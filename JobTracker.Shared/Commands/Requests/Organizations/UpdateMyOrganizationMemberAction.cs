/*
 * Request command carrying an organization id and an optional work phone, answered with a plain
 * CommandResponse.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class UpdateMyOrganizationMemberAction : IRequestCommand<CommandResponse>
{
  public Guid OrganizationId { get; init; }
  public string? WorkPhone { get; init; }
}
