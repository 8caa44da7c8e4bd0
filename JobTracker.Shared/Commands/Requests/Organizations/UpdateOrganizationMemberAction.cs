/*
 * Request command that edits one member's position title and work phone, both nullable, answered
 * with a plain CommandResponse.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class UpdateOrganizationMemberAction : IRequestCommand<CommandResponse>
{
  public Guid OrganizationId { get; init; }
  public Guid AccountId { get; init; }
  public string? PositionTitle { get; init; }
  public string? WorkPhone { get; init; }
}
