/*
 * Catalogue item kinds; StockedProduct, value 0, is the default.
 */
namespace JobTracker.Shared.Enums.Inventory;

public enum CatalogueItemKind { StockedProduct, NonStockProduct, Service }
