/*
 * Formats one catalogue item, with the organization's sales-tax settings, into display strings for
 * a catalogue row. Prices carry the item's currency code. Stock figures show only for stocked
 * products, and anything missing shows as "-".
 */
using JobTracker.Client.Core.Models.Inventory;
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Quotes;

namespace JobTracker.Client.Core.ViewModels.Inventory;

/// <summary>Displays catalogue rows without exposing mutable server cache models to the view.</summary>
public sealed class CatalogueRowViewModel(CatalogueItemDto item, SalesTaxSettingsDto tax)
{
    private readonly CatalogueItemDto _item = item;
    private readonly SalesTaxSettingsDto _tax = tax;

    public CatalogueItemDto Item => _item;

    public string Name => _item.Details.Name;

    public string Code => _item.Details.Code ?? string.Empty;

    /// <summary>
    /// Single requires the item's kind to appear exactly once in InventoryChoices.ItemKinds; a
    /// missing or repeated kind throws InvalidOperationException when this property is read.
    /// </summary>
    public string Kind => InventoryChoices.ItemKinds.Single(choice => choice.Value == _item.Details.Kind).Label;

    public string Quantity => _item.Details.Kind == Shared.Enums.Inventory.CatalogueItemKind.StockedProduct ? $"{_item.QuantityOnHand:0.####} {_item.Details.Unit}" : "-";

    /// <summary>
    /// When tax is not charged and a cost is known, the cost goes through SalesPricing.UnitPrice
    /// with the tax-exclusive and tax-inclusive bases and the rate; when tax is charged, or the
    /// cost is null, the stored cost is shown as is.
    /// </summary>
    public string CostPrice => Price(!_tax.ChargeTax && _item.Details.CostPrice is decimal cost
        ? SalesPricing.UnitPrice(cost, Shared.Enums.Inventory.PriceTaxBasis.TaxExclusive, Shared.Enums.Inventory.PriceTaxBasis.TaxInclusive, _tax.Rate)
        : _item.Details.CostPrice);

    /// <summary>
    /// Without tax charging, the selling price comes from the quote snapshot built with the tax
    /// rate, not from the stored value.
    /// </summary>
    public string SellingPrice => _tax.ChargeTax ? Price(_item.Details.SellingPrice) : InclusiveSellingPrice;

    public string ReorderAt => StockAmount(_item.Details.Restocking?.ReorderAt);

    public string RestockTo => StockAmount(_item.Details.Restocking?.RestockTo);

    public string SuggestedRestock => StockAmount(_item.Details.Restocking?.SuggestedQuantity(_item.QuantityOnHand));

    public string InclusiveSellingPrice => Price(QuoteCatalogueSnapshotDto.FromItem(_item.Details, _tax.Rate, false).UnitPrice);

    public string Status => _item.IsArchived ? "Archived" : "Active";

    /// <summary>
    /// A price of 12.5 renders as the currency code followed by "12.50"; null gives "-".
    /// </summary>
    private string Price(decimal? price) => price is decimal amount ? $"{_item.CurrencyCode} {amount:0.00}" : "-";

    private string StockAmount(decimal? amount) =>
        _item.Details.Kind == Shared.Enums.Inventory.CatalogueItemKind.StockedProduct && amount is decimal quantity
            ? $"{quantity:0.####} {_item.Details.Unit}" : "-";
}
