/*
 * Holds search, kind, stock-level, archive, sort and paging options for fetching one page of an
 * organization's catalogue.
 */
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.Enums.Inventory;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Inventory;

public sealed class GetCatalogueRequest : IRequestCommand<CommandResponse<CataloguePageDto>>
{
	public Guid OrganizationId { get; init; }
	public string Search { get; init; } = string.Empty;
	public CatalogueItemKind? Kind { get; init; }
	/// <summary>
	/// This property, StockFilter, StockLevels and Archived use set rather than init, so they can
	/// still be changed after the object is built.
	/// </summary>
	public IReadOnlyList<CatalogueItemKind>? Kinds { get; set; }
	public InventoryStockFilter StockFilter { get; set; }
	public IReadOnlyList<InventoryStockFilter>? StockLevels { get; set; }
	public InventoryListColumn SortBy { get; init; }
	public bool SortDescending { get; init; }
	/// <summary>
	/// Nullable, with false as the default.
	/// </summary>
	public bool? Archived { get; set; } = false;
	public int PageNumber { get; init; } = 1;
}
