/*
 * Requests the stock requirements of one job, identified by organization and job id.
 */
using JobTracker.Shared.DTOs.Jobs;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class GetJobStockRequirementsRequest : IRequestCommand<CommandResponse<JobStockRequirementsDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid JobId { get; init; }
}
