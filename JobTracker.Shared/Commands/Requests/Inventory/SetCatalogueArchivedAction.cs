/*
 * Sets the archived flag of one catalogue item and carries the item revision the caller expects;
 * the response wraps the item.
 */
using JobTracker.Shared.DTOs.Inventory;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Inventory;

public sealed class SetCatalogueArchivedAction : IRequestCommand<CommandResponse<CatalogueItemDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid ItemId { get; init; }
	public long ExpectedRevision { get; init; }
	public bool Archived { get; init; }
}
