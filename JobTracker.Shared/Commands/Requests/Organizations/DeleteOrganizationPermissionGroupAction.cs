/*
 * Request command that deletes one permission group by organization and group id, carrying the
 * caller's expected revision, answered with an OrganizationAccessDto.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class DeleteOrganizationPermissionGroupAction : IRequestCommand<CommandResponse<OrganizationAccessDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid PermissionGroupId { get; init; }
  public long ExpectedRevision { get; init; }
}
