/*
 * Saves a catalogue item's details with an operation id, the expected item and settings revisions,
 * and the tax basis of its selling and cost prices.
 */
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.Enums.Inventory;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Inventory;

public sealed class SaveCatalogueItemAction : IRequestCommand<CommandResponse<CatalogueItemDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid ItemId { get; init; }
	public Guid OperationId { get; init; }
	public long ExpectedRevision { get; init; }
	public long ExpectedSettingsRevision { get; init; }
	public CatalogueDetailsDto Details { get; init; } = new();
	/// <summary>
	/// Null means no opening quantity was given, and any value, zero included, is distinct from
	/// that.
	/// </summary>
	public decimal? OpeningQuantity { get; init; }
	public PriceTaxBasis SellingPriceBasis { get; init; }
	public PriceTaxBasis CostPriceBasis { get; init; }
}
