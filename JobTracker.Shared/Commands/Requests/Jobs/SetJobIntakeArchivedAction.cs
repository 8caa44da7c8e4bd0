/*
 * Sets the archived flag of one job intake and carries its expected revision; the response wraps a
 * JobIntakeDto.
 */
using JobTracker.Shared.DTOs.Jobs;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class SetJobIntakeArchivedAction : IRequestCommand<CommandResponse<JobIntakeDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid IntakeId { get; init; }
	public long ExpectedRevision { get; init; }
	public bool Archived { get; init; }
}
