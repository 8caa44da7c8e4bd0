/*
 * Saves a job's details and assignment against an expected revision, and can link the job to a
 * source intake or quote, each with its own expected revision.
 */
using JobTracker.Shared.DTOs.Jobs;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class SaveJobAction : IRequestCommand<CommandResponse<JobDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid JobId { get; init; }
	public long ExpectedRevision { get; init; }
	public JobDetailsDto Details { get; init; } = new();
	/// <summary>
	/// The null! default means this stays null unless the caller supplies it.
	/// </summary>
	public JobAssignmentInputDto Assignment { get; init; } = null!;
	public Guid? SourceIntakeId { get; init; }
	public long? ExpectedIntakeRevision { get; init; }
	public Guid? SourceQuoteId { get; init; }
	public long? ExpectedQuoteRevision { get; init; }
}
