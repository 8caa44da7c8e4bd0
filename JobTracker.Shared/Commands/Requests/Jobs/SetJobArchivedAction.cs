/*
 * Sets the archived flag of one job and carries the revision the caller expects; the response
 * wraps a JobDto.
 */
using JobTracker.Shared.DTOs.Jobs;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class SetJobArchivedAction : IRequestCommand<CommandResponse<JobDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid JobId { get; init; }
	public long ExpectedRevision { get; init; }
	public bool Archived { get; init; }
}
