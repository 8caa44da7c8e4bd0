/*
 * Moves a job to a new status against an expected revision, optionally with a settled invoice id
 * and completion input.
 */
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Enums.Jobs;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class SetJobStatusAction : IRequestCommand<CommandResponse<JobDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid JobId { get; init; }
	public long ExpectedRevision { get; init; }
	public JobStatus Status { get; init; }
	public Guid? SettledInvoiceId { get; init; }
	/// <summary>
	/// Null when no completion input is sent.
	/// </summary>
	public JobCompletionInputDto? Completion { get; init; }
}
