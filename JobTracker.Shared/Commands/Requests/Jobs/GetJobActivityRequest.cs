/*
 * Request command carrying an organization id, a job id and a page number, answered with a
 * CommandResponse wrapping a JobActivityPageDto.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class GetJobActivityRequest : IRequestCommand<CommandResponse<JobActivityPageDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid JobId { get; init; }
  public int PageNumber { get; init; } = 1;
}
