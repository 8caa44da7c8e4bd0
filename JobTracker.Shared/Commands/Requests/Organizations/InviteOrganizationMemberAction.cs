/*
 * Request command inviting an email address into an organization, with an optional title and phone
 * and a permission group id list that starts empty, answered with a plain CommandResponse.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class InviteOrganizationMemberAction : IRequestCommand<CommandResponse>
{
  public Guid OrganizationId { get; init; }
  public string Email { get; init; } = string.Empty;
  public string? PositionTitle { get; init; }
  public string? WorkPhone { get; init; }
  public List<Guid> PermissionGroupIds { get; init; } = [];
}
