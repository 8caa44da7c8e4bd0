/*
 * Request command naming one job by organization and job id, answered with a CommandResponse
 * wrapping a JobDto.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class GetJobRequest : IRequestCommand<CommandResponse<JobDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid JobId { get; init; }
}
