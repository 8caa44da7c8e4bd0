/*
 * Fetches one catalogue item of an organization by its id, and the response wraps it as a
 * CatalogueItemDto.
 */
using JobTracker.Shared.DTOs.Inventory;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Inventory;

public sealed class GetCatalogueItemRequest : IRequestCommand<CommandResponse<CatalogueItemDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid ItemId { get; init; }
}
