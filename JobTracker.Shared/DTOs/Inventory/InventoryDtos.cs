/*
 * Defines the data shapes exchanged for inventory: settings with sales tax, catalogue items and
 * their pages, inventory list display preferences, a dashboard of stock shortages and an activity
 * log with field-level changes. Most types only carry init-only values. The logic is limited to
 * derived values and checks: the effective tax rate and label, restocking bounds and suggested
 * reorder quantities, list preference validation handed to ListColumns and ListColumnWidths, and
 * per-item shortage amounts. Paged results carry a page number and a HasMore flag rather than a
 * total count.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Preferences;
using JobTracker.Shared.Limits;

namespace JobTracker.Shared.DTOs.Inventory;

public sealed record SalesTaxSettingsDto
{
    public bool ChargeTax { get; init; }

    public string Label { get; init; } = "GST";

    public decimal Rate { get; init; } = 15m;

    public string RegistrationNumber { get; init; } = string.Empty;

    /// <summary>
    /// Computed from ChargeTax and Rate and left out of JSON. When tax is not charged the rate is
    /// zero whatever Rate holds, so a stored Rate of 15 with ChargeTax false yields 0.
    /// </summary>
    [JsonIgnore]
    public decimal SalesRate => ChargeTax ? Rate : decimal.Zero;

    /// <summary>
    /// A null or blank Label falls back to "tax"; any other label is trimmed.
    /// </summary>
    [JsonIgnore]
    public string DisplayLabel => string.IsNullOrWhiteSpace(Label)
        ? "tax"
        : Label.Trim();
}

public sealed class InventorySettingsDto
{
    public const string DefaultCurrency = "NZD";

    public long Revision { get; init; }

    public string CurrencyCode { get; init; } = DefaultCurrency;

    public SalesTaxSettingsDto Tax { get; init; } = new();

    public PriceTaxBasis DefaultTaxBasis { get; init; }
}

public sealed class CatalogueRestockingDto
{
    public decimal? ReorderAt { get; init; }

    public decimal? RestockTo { get; init; }

    /// <summary>
    /// Each bound must pass Valid on its own. The ordering check applies only when both bounds are
    /// present: ReorderAt 10 with RestockTo 5 fails, while either bound alone passes.
    /// </summary>
    public bool IsValid() => Valid(ReorderAt)
        && Valid(RestockTo)
        && (ReorderAt is not { } reorder
            || RestockTo is not { } restock
            || restock >= reorder);

    /// <summary>
    /// Tops stock up to RestockTo, floored at zero. For example, RestockTo 20 with 7 on hand
    /// suggests 13, and 25 on hand suggests 0. Returns null when there is no RestockTo.
    /// </summary>
    public decimal? SuggestedQuantity(decimal onHand) => RestockTo is { } target
        ? Math.Max(decimal.Zero, target - onHand)
        : null;

    /// <summary>
    /// Null counts as valid. Otherwise the value must lie between zero and
    /// InventoryLimits.MaximumAmount, and rounding it to InventoryLimits.DecimalPlaces must leave
    /// it unchanged, which rejects values with extra decimals.
    /// </summary>
    private static bool Valid(decimal? value) => value is not { } quantity
        || quantity is >= decimal.Zero and <= InventoryLimits.MaximumAmount
        && decimal.Round(quantity, InventoryLimits.DecimalPlaces) == quantity;
}

public sealed record InventoryListPreferencesDto
{
    /// <summary>
    /// By default the order is every InventoryListColumn value, in declared order.
    /// </summary>
    public InventoryListColumn[] ColumnOrder { get; init; } =
        Enum.GetValues<InventoryListColumn>();

    public InventoryListColumn[] VisibleColumns { get; init; } =
    [
        InventoryListColumn.Item,
        InventoryListColumn.Type,
        InventoryListColumn.InStock,
        InventoryListColumn.SellingPrice,
        InventoryListColumn.InclusiveSellingPrice,
        InventoryListColumn.Status]; 

    public InventoryListColumn SortBy { get; init; }

    public bool SortDescending { get; init; }

    public Dictionary<InventoryListColumn, double> ColumnWidths { get; init; } = [];

    /// <summary>
    /// Runs the stored ColumnOrder through ListColumns.CompleteOrder to produce the order returned.
    /// </summary>
    public InventoryListColumn[] GetColumnOrder() =>
        ListColumns.CompleteOrder(ColumnOrder);

    /// <summary>
    /// SortBy is checked with Enum.IsDefined because deserialized input can hold integers that
    /// match no named column.
    /// </summary>
    public bool IsValid() => Enum.IsDefined(SortBy)
        && ListColumns.IsValid(ColumnOrder)
        && ListColumns.IsValid(VisibleColumns)
        && ListColumnWidths.IsValid(ColumnWidths);
}

public sealed record CatalogueDetailsDto
{
    public string Name { get; init; } = string.Empty;

    public string Code { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public CatalogueItemKind Kind { get; init; }

    public string Unit { get; init; } = "each";

    public decimal? CostPrice { get; init; }

    public decimal? SellingPrice { get; init; }

    public decimal? InclusiveSellingRate { get; init; }

    /// <summary>
    /// Omitted from JSON when null, so details without restocking bounds serialize without this
    /// property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CatalogueRestockingDto? Restocking { get; init; }
}

public sealed class CataloguePageDto
{
    public int PageNumber { get; init; } = 1;

    public bool HasMore { get; init; }

    public IReadOnlyList<CatalogueItemDto> Items { get; init; } = [];
}

public sealed class CatalogueItemDto
{
    public Guid ItemId { get; init; }

    public Guid OrganizationId { get; init; }

    public long Revision { get; init; }

    public decimal QuantityOnHand { get; init; }

    public bool HasStockHistory { get; init; }

    public bool IsArchived { get; init; }

    public DateTime UpdatedUtc { get; init; }

    public string CurrencyCode { get; init; } = string.Empty;

    public CatalogueDetailsDto Details { get; init; } = new();
}

public sealed class AcceptedStockShortageDto
{
    public Guid ItemId { get; init; }

    public string Name { get; init; } = string.Empty;

    public string Unit { get; init; } = string.Empty;

    public decimal OutstandingQuantity { get; init; }

    public decimal QuantityOnHand { get; init; }

    /// <summary>
    /// Floored at zero, so stock beyond the outstanding quantity does not count. For example, 8
    /// outstanding with 3 on hand gives 5, and 10 on hand gives 0.
    /// </summary>
    public decimal Shortage => Math.Max(decimal.Zero, OutstandingQuantity - QuantityOnHand);
}

public sealed class InventoryDashboardDto
{
    public long LowStock { get; init; }

    public long OutOfStock { get; init; }

    public long AcceptedWorkShortages { get; init; }

    public IReadOnlyList<AcceptedStockShortageDto> Shortages { get; init; } = [];
}

public sealed class InventoryActivityPageDto
{
    public int PageNumber { get; init; } = 1;

    public bool HasMore { get; init; }

    public IReadOnlyList<InventoryActivityDto> Items { get; init; } = [];
}

public sealed class InventoryActivityDto
{
    public Guid ActivityId { get; init; }

    public DateTime CreatedUtc { get; init; }

    public string ActorName { get; init; } = string.Empty;

    public Guid ActorAccountId { get; init; }

    public string Description { get; init; } = string.Empty;

    public StockMovementKind? MovementKind { get; init; }

    public decimal? QuantityBefore { get; init; }

    public decimal? QuantityChange { get; init; }

    public decimal? QuantityAfter { get; init; }

    public string? Reason { get; init; }

    public IReadOnlyList<InventoryChangeDto> Changes { get; init; } = [];
}

public sealed class InventoryChangeDto
{
    public string Field { get; init; } = string.Empty;

    public string? Before { get; init; }

    public string? After { get; init; }
}
