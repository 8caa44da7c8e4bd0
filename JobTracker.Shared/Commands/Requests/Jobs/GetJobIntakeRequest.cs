/*
 * Request command naming one intake by organization and intake id, answered with a CommandResponse
 * wrapping a JobIntakeDto.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class GetJobIntakeRequest : IRequestCommand<CommandResponse<JobIntakeDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid IntakeId { get; init; }
}
