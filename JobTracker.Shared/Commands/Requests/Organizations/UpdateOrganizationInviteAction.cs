/*
 * Request command that edits an organization invite's position title, work phone and permission
 * group ids; all three are nullable, the group list included.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class UpdateOrganizationInviteAction : IRequestCommand<CommandResponse>
{
  public Guid OrganizationId { get; init; }
  public Guid OrganizationInviteId { get; init; }
  public string? PositionTitle { get; init; }
  public string? WorkPhone { get; init; }
  public List<Guid>? PermissionGroupIds { get; init; }
}
