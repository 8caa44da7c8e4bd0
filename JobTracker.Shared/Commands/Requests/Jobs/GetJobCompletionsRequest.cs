/*
 * Request command for a page of a job's completions, keyed by organization and job id; PageNumber
 * is 1 unless the caller sets it.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class GetJobCompletionsRequest : IRequestCommand<CommandResponse<JobCompletionPageDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid JobId { get; init; }
  public int PageNumber { get; init; } = 1;
}
