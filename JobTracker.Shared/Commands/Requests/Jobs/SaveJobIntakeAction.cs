/*
 * Saves notes on one job intake against the revision the caller expects; Notes defaults to an
 * empty string.
 */
using JobTracker.Shared.DTOs.Jobs;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class SaveJobIntakeAction : IRequestCommand<CommandResponse<JobIntakeDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid IntakeId { get; init; }
	public long ExpectedRevision { get; init; }
	public string Notes { get; init; } = string.Empty;
}
