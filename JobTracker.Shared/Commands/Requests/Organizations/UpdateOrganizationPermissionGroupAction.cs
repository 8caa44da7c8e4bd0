/*
 * Request command that updates a permission group's name and description, carrying both ids and
 * the expected revision, answered with an OrganizationAccessDto.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class UpdateOrganizationPermissionGroupAction : IRequestCommand<CommandResponse<OrganizationAccessDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid PermissionGroupId { get; init; }
  public string Name { get; init; } = string.Empty;
  public string Description { get; init; } = string.Empty;
  public long ExpectedRevision { get; init; }
}
