/*
 * Request command that hands an organization to another account. It carries the current password,
 * a typed name confirmation, whether the outgoing owner leaves, and the permission group ids for
 * the outgoing owner, and gets a plain response.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class TransferOrganizationOwnershipAction : IRequestCommand<CommandResponse>
{
  public Guid OrganizationId { get; init; }
  public Guid NewOwnerAccountId { get; init; }
  public string CurrentPassword { get; init; } = string.Empty;
  public string OrganizationNameConfirmation { get; init; } = string.Empty;
  public bool LeaveOrganization { get; init; }
  public List<Guid> OutgoingOwnerPermissionGroupIds { get; init; } = [];
}
