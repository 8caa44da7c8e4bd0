using JobTracker.Shared.Enums.Inventory;
using System;
using System.Collections.Generic;

namespace JobTracker.Client.Core.Models.Inventory;

/// <summary>Readable value/label pair used by inventory pickers.</summary>
/// <param name="Value">Enum value behind the choice.</param>
/// <param name="Label">Display label shown to users.</param>
public sealed record InventoryChoice<T>(T Value, string Label);

/// <summary>Reusable select options for inventory enum fields.</summary>
public static class InventoryChoices
{
    /// <summary>Ordered stock movement choices.</summary>
    public static IReadOnlyList<InventoryChoice<StockMovementKind>> StockMovements { get; } =
    [
        new(StockMovementKind.Adjustment, "Correction"),
        new(StockMovementKind.Received, "Stock received"),
        new(StockMovementKind.Used, "Stock used")
    ];

    /// <summary>Ordered catalogue item type choices.</summary>
    public static IReadOnlyList<InventoryChoice<CatalogueItemKind>> ItemKinds { get; } =
    [
        new(CatalogueItemKind.StockedProduct, "Stocked product"),
        new(CatalogueItemKind.NonStockProduct, "Non-stock product"),
        new(CatalogueItemKind.Service, "Service")
    ];
}
