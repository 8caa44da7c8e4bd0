/*
 * Sets which items of a job are accounted for, given as a list of item ids with an expected
 * revision.
 */
using JobTracker.Shared.DTOs.Jobs;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class SetJobItemReturnsAction : IRequestCommand<CommandResponse<JobDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid JobId { get; init; }
	public long ExpectedRevision { get; init; }
	/// <summary>
	/// Defaults to an empty list rather than null.
	/// </summary>
	public IReadOnlyList<Guid> AccountedItemIds { get; init; } = [];
}
