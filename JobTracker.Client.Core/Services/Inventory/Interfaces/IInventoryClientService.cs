using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.Commands.Requests.Inventory;
using JobTracker.Shared.DTOs.Inventory;

namespace JobTracker.Client.Core.Services.Inventory.Interfaces;

/// <summary>
/// Client facade for the catalogue &amp; stock-keeping dashboard
/// (typed gateways over the <c>/catalogue/*</c> fan). One method per route —
/// the page layer only calls these methods; it never speaks to a network
/// client or reads a payload type.
/// </summary>
public interface IInventoryClientService
{
    /// <summary>
    /// Loads the dashboard read model — reorder counters, the low-stock
    /// watch-list, and the set label options.
    /// </summary>
    Task<CommandResponse<InventoryDashboardDto>> GetDashboardAsync(
        GetInventoryDashboardRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// List preferences are kept per list screen, apart from the personal window and grid
    /// preferences.
    /// </summary>
    Task<CommandResponse<InventoryListPreferencesDto>> GetListPreferencesAsync(
        GetInventoryListPreferencesRequest request,
        CancellationToken cancellationToken = default);

    Task<CommandResponse<InventoryListPreferencesDto>> SaveListPreferencesAsync(
        SaveInventoryListPreferencesAction request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns one page; the caller asks again with the next page settings in the request to go
    /// further.
    /// </summary>
    Task<CommandResponse<CataloguePageDto>> GetPageAsync(
        GetCatalogueRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads one item by id, for example after a save or movement when only that item needs
    /// refreshing.
    /// </summary>
    Task<CommandResponse<CatalogueItemDto>> GetAsync(
        GetCatalogueItemRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Activity is paged like the catalogue, so a long history is never loaded all at once.
    /// </summary>
    Task<CommandResponse<InventoryActivityPageDto>> GetActivityAsync(
        GetInventoryActivityRequest request,
        CancellationToken cancellationToken = default);

    Task<CommandResponse<InventorySettingsDto>> GetSettingsAsync(
        GetInventorySettingsRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Settings affect the reorder counters and watch-list, so reload the dashboard after saving.
    /// </summary>
    Task<CommandResponse<InventorySettingsDto>> SaveSettingsAsync(
        SaveInventorySettingsAction request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new catalogue item, or updates an existing one when
    /// <see cref="SaveCatalogueItemAction.CatalogueItemId"/> is set.
    /// </summary>
    Task<CommandResponse<CatalogueItemDto>> SaveAsync(
        SaveCatalogueItemAction request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks the item retired (<see cref="SetCatalogueArchivedAction.Archived"/>
    /// <see langword="true"/>) out of — or back into — the active set.
    /// </summary>
    Task<CommandResponse<CatalogueItemDto>> SetArchivedAsync(
        SetCatalogueArchivedAction request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Records a stock movement and returns the item's refreshed summary.
    /// </summary>
    Task<CommandResponse<CatalogueItemDto>> RecordMovementAsync(
        RecordStockMovementAction request,
        CancellationToken cancellationToken = default);
}
