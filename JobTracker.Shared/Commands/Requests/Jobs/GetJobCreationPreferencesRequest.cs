/*
 * Request command asking one organization for its JobCreationPreferencesDto, which comes back
 * inside a CommandResponse.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class GetJobCreationPreferencesRequest : IRequestCommand<CommandResponse<JobCreationPreferencesDto>>
{
  public Guid OrganizationId { get; init; }
}
