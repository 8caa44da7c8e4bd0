/*
 * Describes one stocked item's requirement against stock for display, deriving its shortage,
 * status and summary text from the quantities. Rows are built either from a dashboard shortage
 * record or by merging quote stock requirement rows per catalogue item.
 */
using JobTracker.Shared.DTOs.Quotes;

namespace JobTracker.Client.Core.ViewModels.Quotes;

/// <summary>Plain render model for one requested/stocked item.</summary>
public sealed record QuoteStockSummaryViewModel(
    string Description, string Unit, decimal Outstanding, decimal OnHand, decimal Supplied = 0m, bool IsActive = true)
{
    /// <summary>
    /// Inactive items never report a shortage; for example, 5 outstanding with 3 on hand gives 2,
    /// and 3 outstanding with 5 on hand gives 0.
    /// </summary>
    public decimal Shortage => !IsActive ? 0 : Math.Max(0, Outstanding - OnHand);
    public bool HasShortage => Shortage > 0;
    /// <summary>
    /// A shortage wins first; otherwise zero outstanding reads Supplied, and only after that does
    /// the active flag decide.
    /// </summary>
    public string Status => HasShortage ? $"{Shortage:0.####} short" : Outstanding is 0 ? "Supplied" : IsActive ? "In stock" : "Inactive";
    /// <summary>
    /// The unit is omitted when blank or "each"; for example, 2 outstanding, 1.5 on hand, 0
    /// supplied and unit "m" gives "2 m needed · 1.5 m in stock".
    /// </summary>
    public string Summary => $"{Outstanding:0.####}{(string.IsNullOrWhiteSpace(Unit) || Unit.Equals("each", StringComparison.OrdinalIgnoreCase) ? "" : " " + Unit)} needed · {OnHand:0.####}{(string.IsNullOrWhiteSpace(Unit) || Unit.Equals("each", StringComparison.OrdinalIgnoreCase) ? "" : " " + Unit)} in stock{(Supplied > 0 ? $" · {Supplied:0.####}{(string.IsNullOrWhiteSpace(Unit) || Unit.Equals("each", StringComparison.OrdinalIgnoreCase) ? "" : " " + Unit)} supplied" : "")}";
    public static QuoteStockSummaryViewModel FromDashboard(Shared.DTOs.Inventory.AcceptedStockShortageDto row) =>
        new(row.Name, row.Unit, row.OutstandingQuantity, row.QuantityOnHand);

    /// <summary>
    /// Rows without an item id are dropped. Outstanding quantities are summed over active rows if
    /// any exist, else over all rows. On-hand comes from the first row, and the item counts as
    /// active if any row is. Shortages sort first, then rows sort by description.
    /// </summary>
    public static IReadOnlyList<QuoteStockSummaryViewModel> ForStockedItems(IEnumerable<QuoteStockRequirementDto> rows) =>
        // A catalogue item stays one actionable row even when it appears on several unstocked lines.
        [.. rows.Where(row => row.ItemId.HasValue).GroupBy(row => row.ItemId).Select(group =>
        {
            var first = group.First();
            var active = group.Where(row => row.IsActive).ToArray();
            return new QuoteStockSummaryViewModel(first.Description, first.Unit,
                active.Length is 0 ? group.Sum(row => row.OutstandingQuantity) : active.Sum(row => row.OutstandingQuantity), first.QuantityOnHand,
                group.Sum(row => row.SuppliedQuantity), active.Length != 0);
        }).OrderByDescending(row => row.HasShortage).ThenBy(row => row.Description, StringComparer.CurrentCultureIgnoreCase)];
}
