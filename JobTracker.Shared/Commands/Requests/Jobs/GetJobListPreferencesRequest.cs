/*
 * Request command for one organization's JobListPreferencesDto; it holds only the organization id.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class GetJobListPreferencesRequest : IRequestCommand<CommandResponse<JobListPreferencesDto>>
{
  public Guid OrganizationId { get; init; }
}
