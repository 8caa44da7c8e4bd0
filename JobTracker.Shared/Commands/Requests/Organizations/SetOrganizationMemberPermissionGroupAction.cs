/*
 * Request command that sets, through IsAssigned, whether one account is in a permission group,
 * carrying the expected revision, answered with an OrganizationAccessDto.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class SetOrganizationMemberPermissionGroupAction : IRequestCommand<CommandResponse<OrganizationAccessDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid AccountId { get; init; }
  public Guid PermissionGroupId { get; init; }
  public bool IsAssigned { get; init; }
  public long ExpectedRevision { get; init; }
}
