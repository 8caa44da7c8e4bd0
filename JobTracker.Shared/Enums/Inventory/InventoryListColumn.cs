/*
 * Inventory list columns with explicit values 0 to 11; Item, value 0, is the default.
 */
namespace JobTracker.Shared.Enums.Inventory;

public enum InventoryListColumn
{
    Item = 0,
    Type = 1,
    InStock = 2,
    SellingPrice = 3,
    InclusiveSellingPrice = 4,
    Status = 5,
    Code = 6,
    Unit = 7,
    CostPrice = 8,
    ReorderAt = 9,
    RestockTo = 10,
    SuggestedRestock = 11
}
