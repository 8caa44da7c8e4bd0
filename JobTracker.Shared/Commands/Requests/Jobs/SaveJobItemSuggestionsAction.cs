/*
 * Saves an organization's job item suggestions as a whole list with an expected revision; Items
 * defaults to an empty list.
 */
using JobTracker.Shared.DTOs.Jobs;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class SaveJobItemSuggestionsAction : IRequestCommand<CommandResponse<JobItemSuggestionsDto>>
{
	public Guid OrganizationId { get; init; }
	public long ExpectedRevision { get; init; }
	public IReadOnlyList<JobItemDto> Items { get; init; } = [];
}
