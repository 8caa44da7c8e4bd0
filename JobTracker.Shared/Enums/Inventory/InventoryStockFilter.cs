/*
 * Stock filter choices; All is 0 and therefore the default value.
 */
namespace JobTracker.Shared.Enums.Inventory;

public enum InventoryStockFilter { All, LowStock, OutOfStock, Available, Untracked }
