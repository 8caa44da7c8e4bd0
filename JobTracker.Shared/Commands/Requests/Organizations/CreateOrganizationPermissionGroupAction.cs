/*
 * Request command that creates a permission group in an organization, with the group id, name and
 * description supplied by the caller, answered with an OrganizationAccessDto.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class CreateOrganizationPermissionGroupAction : IRequestCommand<CommandResponse<OrganizationAccessDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid PermissionGroupId { get; init; }
  public string Name { get; init; } = string.Empty;
  public string Description { get; init; } = string.Empty;
  /// <summary>
  /// Revision number the caller expects, sent along with the change.
  /// </summary>
  public long ExpectedRevision { get; init; }
}
