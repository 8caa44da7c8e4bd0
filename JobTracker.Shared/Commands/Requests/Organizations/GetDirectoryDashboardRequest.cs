/*
 * Request command for one organization's DirectoryDashboardDto; it holds only the organization id
 * and is answered inside a CommandResponse.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class GetDirectoryDashboardRequest : IRequestCommand<CommandResponse<DirectoryDashboardDto>>
{
  public Guid OrganizationId { get; init; }
}
