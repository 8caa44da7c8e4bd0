/*
 * Records a stock movement of a given kind and quantity against one item, with its own movement id
 * and the item revision the caller expects.
 */
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.Enums.Inventory;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Inventory;

public sealed class RecordStockMovementAction : IRequestCommand<CommandResponse<CatalogueItemDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid ItemId { get; init; }
	public Guid MovementId { get; init; }
	public long ExpectedRevision { get; init; }
	public StockMovementKind Kind { get; init; }
	/// <summary>
	/// Decimal, so fractional quantities can be expressed.
	/// </summary>
	public decimal Quantity { get; init; }
	/// <summary>
	/// Defaults to empty, not null.
	/// </summary>
	public string Reason { get; init; } = string.Empty;
}
