/*
 * Client-side gateway for inventory and catalogue operations. Each method passes its typed request
 * object unchanged to the shared connection service and returns that call's task, so nothing is
 * validated, cached or retried here. The request type determines the response type, which arrives
 * wrapped in a CommandResponse.
 */
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Shared.Commands.Requests.Inventory;
using JobTracker.Shared.DTOs.Inventory;

namespace JobTracker.Client.Core.Services.Inventory;

public sealed class InventoryClientService : IInventoryClientService {
	/// <summary>
	/// This is the only dependency, and every method goes through it, so the service keeps no state
	/// of its own.
	/// </summary>
	private readonly IConnectionService connection;

	public InventoryClientService(IConnectionService connection) {
		this.connection = connection;
	}

	/// <summary>
	/// The generic response type is inferred from the request type, and the token is forwarded so
	/// that callers can cancel the round trip.
	/// </summary>
	public Task<CommandResponse<InventoryDashboardDto>> GetDashboardAsync(GetInventoryDashboardRequest request, CancellationToken cancellationToken = default) =>
		connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	public Task<CommandResponse<InventoryListPreferencesDto>> GetListPreferencesAsync(GetInventoryListPreferencesRequest request, CancellationToken cancellationToken = default) =>
		connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	/// <summary>
	/// Saving preferences answers with a preferences DTO, the same shape that
	/// GetListPreferencesAsync returns.
	/// </summary>
	public Task<CommandResponse<InventoryListPreferencesDto>> SaveListPreferencesAsync(SaveInventoryListPreferencesAction request, CancellationToken cancellationToken = default) =>
		connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	public Task<CommandResponse<CataloguePageDto>> GetPageAsync(GetCatalogueRequest request, CancellationToken cancellationToken = default) =>
		connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	public Task<CommandResponse<CatalogueItemDto>> GetAsync(GetCatalogueItemRequest request, CancellationToken cancellationToken = default) =>
		connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	public Task<CommandResponse<InventoryActivityPageDto>> GetActivityAsync(GetInventoryActivityRequest request, CancellationToken cancellationToken = default) =>
		connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	public Task<CommandResponse<InventorySettingsDto>> GetSettingsAsync(GetInventorySettingsRequest request, CancellationToken cancellationToken = default) =>
		connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	/// <summary>
	/// Settings also come back in the same shape for both load and save.
	/// </summary>
	public Task<CommandResponse<InventorySettingsDto>> SaveSettingsAsync(SaveInventorySettingsAction request, CancellationToken cancellationToken = default) =>
		connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	/// <summary>
	/// Save, archive toggle and stock movement all answer with a CatalogueItemDto, so callers get
	/// the item back instead of a bare status.
	/// </summary>
	public Task<CommandResponse<CatalogueItemDto>> SaveAsync(SaveCatalogueItemAction request, CancellationToken cancellationToken = default) =>
		connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	public Task<CommandResponse<CatalogueItemDto>> SetArchivedAsync(SetCatalogueArchivedAction request, CancellationToken cancellationToken = default) =>
		connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	public Task<CommandResponse<CatalogueItemDto>> RecordMovementAsync(RecordStockMovementAction request, CancellationToken cancellationToken = default) =>
		connection.SendRequestAsync(request, cancellationToken: cancellationToken);
}
