/*
 * Requests a page of activity for one catalogue item, optionally narrowed to a single activity id.
 */
using JobTracker.Shared.DTOs.Inventory;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Inventory;

public sealed class GetInventoryActivityRequest : IRequestCommand<CommandResponse<InventoryActivityPageDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid ItemId { get; init; }
	public Guid? ActivityId { get; init; }
	/// <summary>
	/// Defaults to 1, so an unset value requests the first page.
	/// </summary>
	public int PageNumber { get; init; } = 1;
}
