/*
 * Request command for one organization's JobPerformerNamesDto; it holds only the organization id.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class GetJobPerformerNamesRequest : IRequestCommand<CommandResponse<JobPerformerNamesDto>>
{
  public Guid OrganizationId { get; init; }
}
