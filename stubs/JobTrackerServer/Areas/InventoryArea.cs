using JobTracker.Shared.Commands.Requests.Inventory;
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Limits;
using JobTracker.Shared.Quotes;

namespace JobTracker.Server;

/// <summary>Catalogue items, stock movements (idempotent by MovementId), levels, pricing and tax settings, and item activity.</summary>
public static class InventoryArea
{
    private const string Feature = "inventory", View = "inventory.view";

    public static void Map(RequestRouter router)
    {
        router.On((GetCatalogueRequest r, RequestContext c) => GetCatalogue(r, c));
        router.On((GetCatalogueItemRequest r, RequestContext c) => c.Deny<CatalogueItemDto>(r.OrganizationId, View, false)
            ?? (c.Store.Workspace(r.OrganizationId).Items.TryGetValue(r.ItemId, out var item)
                ? c.Ok(Dto(c, r.OrganizationId, item)) : NotFound(c)));
        router.On((SaveCatalogueItemAction r, RequestContext c) => Save(r, c));
        router.On((SetCatalogueArchivedAction r, RequestContext c) => SetArchived(r, c));
        router.On((RecordStockMovementAction r, RequestContext c) => Record(r, c));
        router.On((GetInventoryActivityRequest r, RequestContext c) => c.Deny<InventoryActivityPageDto>(r.OrganizationId, View, false)
            ?? (c.Store.Workspace(r.OrganizationId).Items.TryGetValue(r.ItemId, out var item)
                ? Activity(c, item, r) : c.Fail<InventoryActivityPageDto>(ErrorType.NotFound, "This item no longer exists.")));
        router.On((GetInventoryDashboardRequest r, RequestContext c) => Dashboard(r, c));
        router.On((GetInventorySettingsRequest r, RequestContext c) => c.IsMember(r.OrganizationId)
            ? c.Ok(c.Store.Workspace(r.OrganizationId).Settings)
            : c.Fail<InventorySettingsDto>(ErrorType.AccessDenied, "You are not a member of this organization."));
        router.On((SaveInventorySettingsAction r, RequestContext c) => SaveSettings(r, c));
        router.On((GetInventoryListPreferencesRequest r, RequestContext c) => Area.GetLayout<InventoryListPreferencesDto>(c, r.OrganizationId, View));
        router.On((SaveInventoryListPreferencesAction r, RequestContext c) => Area.SaveLayout(c, r.OrganizationId, View,
            r.ExpectedPreferences, r.Preferences, p => p.IsValid(), WorkspaceChangeKind.PersonalPreferences));
    }

    public static CatalogueItemDto Dto(RequestContext c, Guid organizationId, ItemRecord i) => new()
    {
        ItemId = i.Id, OrganizationId = organizationId, Revision = i.Revision, QuantityOnHand = i.Quantity, HasStockHistory = i.HasHistory,
        IsArchived = i.Archived, UpdatedUtc = i.UpdatedUtc, CurrencyCode = c.Store.Workspace(organizationId).Settings.CurrencyCode, Details = i.Details
    };

    private static CommandResponse<CatalogueItemDto> NotFound(RequestContext c) => c.Fail<CatalogueItemDto>(ErrorType.NotFound, "This item no longer exists.");

    private static CommandResponse<CatalogueItemDto> Stale(RequestContext c) =>
        c.Fail<CatalogueItemDto>(ErrorType.Conflict, "This item changed elsewhere. Review the saved item before trying again.");

    private static CommandResponse<CatalogueItemDto> Invalid(RequestContext c, string message) => c.Fail<CatalogueItemDto>(ErrorType.Validation, message);

    private static bool ValidQuantity(decimal? value) => value is not { } v || v is >= 0 and <= InventoryLimits.MaximumAmount && decimal.Round(v, InventoryLimits.DecimalPlaces) == v;

    private static bool Stocked(ItemRecord i) => i.Details.Kind == CatalogueItemKind.StockedProduct;

    private static bool Low(ItemRecord i) => Stocked(i) && i.Quantity > 0 && i.Details.Restocking?.ReorderAt is { } at && i.Quantity <= at;

    private static bool Level(ItemRecord i, InventoryStockFilter filter) => filter switch
    {
        InventoryStockFilter.LowStock => Low(i),
        InventoryStockFilter.OutOfStock => Stocked(i) && i.Quantity <= 0,
        InventoryStockFilter.Available => Stocked(i) && i.Quantity > 0 && !Low(i),
        InventoryStockFilter.Untracked => !Stocked(i),
        _ => true
    };

    /// <summary>Applies a stock movement: received and used take a positive quantity, an adjustment a signed change.</summary>
    public static void Move(RequestContext c, Guid organizationId, ItemRecord item, StockMovementKind kind, decimal quantity, string reason, Guid activityId)
    {
        var change = kind == StockMovementKind.Used ? -quantity : quantity;
        item.Activity.Add(new InventoryActivityDto
        {
            ActivityId = activityId, CreatedUtc = DateTime.UtcNow, ActorName = c.AccountName, ActorAccountId = c.AccountId,
            Description = kind switch { StockMovementKind.Received => "Stock received", StockMovementKind.Used => "Stock used", _ => "Stock adjusted" },
            MovementKind = kind, QuantityBefore = item.Quantity, QuantityChange = change, QuantityAfter = item.Quantity + change, Reason = reason
        });
        item.Quantity += change;
        item.HasHistory = true;
        item.Movements.Add(activityId);
        item.Touch();
        c.WorkspaceChanged(organizationId, WorkspaceChangeKind.Inventory, item.Id);
    }

    private static CommandResponse<CataloguePageDto> GetCatalogue(GetCatalogueRequest r, RequestContext c)
    {
        if (c.Deny<CataloguePageDto>(r.OrganizationId, View, false) is { } denied) return denied;
        if (Area.Long(r.Search, InventoryLimits.Search) || r.PageNumber < 1) return c.Fail<CataloguePageDto>(ErrorType.Validation, "Check the search text.");
        var search = r.Search?.Trim() ?? string.Empty;
        var kinds = r.Kinds ?? (r.Kind is { } kind ? [kind] : null);
        var levels = r.StockLevels ?? [r.StockFilter];
        var rows = c.Store.Workspace(r.OrganizationId).Items.Values.Where(i =>
            (r.Archived is null || i.Archived == r.Archived) && (kinds is null || kinds.Contains(i.Details.Kind)) && levels.Any(l => Level(i, l))
            && (search.Length == 0 || Area.Has(i.Details.Name, search) || Area.Has(i.Details.Code, search) || Area.Has(i.Details.Description, search)));
        Func<ItemRecord, object?> key = r.SortBy switch
        {
            InventoryListColumn.Type => i => i.Details.Kind,
            InventoryListColumn.InStock => i => Stocked(i) ? i.Quantity : null,
            InventoryListColumn.SellingPrice or InventoryListColumn.InclusiveSellingPrice => i => i.Details.SellingPrice,
            InventoryListColumn.Status => i => i.Archived,
            InventoryListColumn.Code => i => i.Details.Code,
            InventoryListColumn.Unit => i => i.Details.Unit,
            InventoryListColumn.CostPrice => i => i.Details.CostPrice,
            InventoryListColumn.ReorderAt => i => i.Details.Restocking?.ReorderAt,
            InventoryListColumn.RestockTo => i => i.Details.Restocking?.RestockTo,
            InventoryListColumn.SuggestedRestock => i => i.Details.Restocking?.SuggestedQuantity(i.Quantity),
            _ => i => i.Details.Name
        };
        var (items, more) = Area.Page(Area.Sort(rows, key, r.SortDescending).ThenBy(i => i.Details.Name, StringComparer.OrdinalIgnoreCase), r.PageNumber);
        return c.Ok(new CataloguePageDto { PageNumber = r.PageNumber, HasMore = more, Items = items.Select(i => Dto(c, r.OrganizationId, i)).ToList() });
    }

    private static CommandResponse<InventoryActivityPageDto> Activity(RequestContext c, ItemRecord item, GetInventoryActivityRequest r)
    {
        var rows = Enumerable.Reverse(item.Activity).Where(a => r.ActivityId is null || a.ActivityId == r.ActivityId);
        var (items, more) = Area.Page(rows, r.PageNumber);
        return c.Ok(new InventoryActivityPageDto { PageNumber = Math.Max(r.PageNumber, 1), HasMore = more, Items = items });
    }

    private static CommandResponse<CatalogueItemDto> Save(SaveCatalogueItemAction r, RequestContext c)
    {
        var w = c.Store.Workspace(r.OrganizationId);
        if (Area.Repeat<CatalogueItemDto>(w, r.OperationId) is { } repeat) return repeat;
        var exists = w.Items.TryGetValue(r.ItemId, out var item);
        if (c.Deny<CatalogueItemDto>(r.OrganizationId, exists ? "inventory.edit" : "inventory.create", true, Feature) is { } denied) return denied;
        if (!exists && r.ExpectedRevision != 0) return NotFound(c);
        if (exists && item!.Revision != r.ExpectedRevision) return Stale(c);
        if (exists && item!.Archived) return Invalid(c, "Restore this item before editing it.");
        if (r.ExpectedSettingsRevision != w.Settings.Revision)
            return c.Fail<CatalogueItemDto>(ErrorType.Conflict, "Pricing and tax settings changed. Review the prices and save again.");
        if (w.Settings.Revision == 0 || !SalesPricing.ValidCurrencyLabel(w.Settings.CurrencyCode))
            return Invalid(c, "Choose a currency in Organisation settings → Pricing and inventory first.");
        var d = r.Details;
        if (r.ItemId == Guid.Empty || d is null || string.IsNullOrWhiteSpace(d.Name) || d.Name.Length > InventoryLimits.Name || Area.Long(d.Code, InventoryLimits.Code)
            || string.IsNullOrWhiteSpace(d.Unit) || d.Unit.Length > InventoryLimits.Unit || Area.Long(d.Description, InventoryLimits.Description)
            || !Enum.IsDefined(d.Kind) || !Enum.IsDefined(r.SellingPriceBasis) || !Enum.IsDefined(r.CostPriceBasis))
            return Invalid(c, "Enter a name and unit, and keep the code and description within their limits.");
        if (d.SellingPrice is { } sp && !SalesPricing.ValidUnitPrice(sp) || d.CostPrice is { } cp && !SalesPricing.ValidUnitPrice(cp))
            return Invalid(c, "Prices must be zero or positive and at most 999,999,999.");
        if (d.Restocking is { } restocking && (d.Kind != CatalogueItemKind.StockedProduct || !restocking.IsValid()))
            return Invalid(c, "Use nonnegative restocking quantities with up to four decimal places. Restock to must be at least Reorder at.");
        if (exists && item!.HasHistory && d.Kind != CatalogueItemKind.StockedProduct)
            return Invalid(c, "An item with stock history stays a stocked product.");
        if (!string.IsNullOrWhiteSpace(d.Code) && w.Items.Values.Any(i => i.Id != r.ItemId && !i.Archived && string.Equals(i.Details.Code.Trim(), d.Code.Trim(), StringComparison.OrdinalIgnoreCase)))
            return Invalid(c, "Another item already uses this code.");
        var opening = exists || d.Kind != CatalogueItemKind.StockedProduct ? 0 : r.OpeningQuantity ?? 0;
        if (!ValidQuantity(opening)) return Invalid(c, "Current quantity must be zero or positive, with up to four decimal places.");
        if (opening > 0 && c.Deny<CatalogueItemDto>(r.OrganizationId, "inventory.receive", true, Feature) is { } noReceive) return noReceive;
        // Prices are stored tax-exclusive; an inclusive selling price remembers the rate it was entered at.
        var rate = w.Settings.Tax.Rate;
        d = d with
        {
            Name = d.Name.Trim(), Code = d.Code?.Trim() ?? string.Empty, Unit = d.Unit.Trim(), Description = d.Description ?? string.Empty,
            CostPrice = d.CostPrice is { } cost && r.CostPriceBasis == PriceTaxBasis.TaxInclusive
                ? SalesPricing.UnitPrice(cost, PriceTaxBasis.TaxInclusive, PriceTaxBasis.TaxExclusive, rate) : d.CostPrice,
            SellingPrice = d.SellingPrice is { } price && r.SellingPriceBasis == PriceTaxBasis.TaxInclusive
                ? SalesPricing.UnitPrice(price, PriceTaxBasis.TaxInclusive, PriceTaxBasis.TaxExclusive, rate) : d.SellingPrice,
            InclusiveSellingRate = d.SellingPrice is not null && r.SellingPriceBasis == PriceTaxBasis.TaxInclusive && rate > 0 ? rate : null
        };
        var changes = new List<InventoryChangeDto>();
        void Diff(string field, object? before, object? after)
        {
            if (!exists) before = null;
            if (!Equals(before?.ToString() ?? string.Empty, after?.ToString() ?? string.Empty))
                changes.Add(new InventoryChangeDto { Field = field, Before = before?.ToString(), After = after?.ToString() });
        }
        var o = item?.Details ?? new CatalogueDetailsDto();
        Diff("Name", o.Name, d.Name);
        Diff("Code", o.Code, d.Code);
        Diff("Description", o.Description, d.Description);
        Diff("Type", o.Kind, d.Kind);
        Diff("Unit", o.Unit, d.Unit);
        Diff("Cost price", o.CostPrice, d.CostPrice);
        Diff("Selling price", o.SellingPrice, d.SellingPrice);
        Diff("Reorder at", o.Restocking?.ReorderAt, d.Restocking?.ReorderAt);
        Diff("Restock to", o.Restocking?.RestockTo, d.Restocking?.RestockTo);
        if (!exists) w.Items.Add(r.ItemId, item = new ItemRecord { Id = r.ItemId, Revision = 0 });
        item!.Details = d;
        item.Activity.Add(new InventoryActivityDto
        {
            ActivityId = Guid.CreateVersion7(), CreatedUtc = DateTime.UtcNow, ActorName = c.AccountName, ActorAccountId = c.AccountId,
            Description = exists ? "Item updated" : "Item created", Changes = changes
        });
        item.Touch();
        if (opening > 0) Move(c, r.OrganizationId, item, StockMovementKind.Received, opening, "Opening stock", Guid.CreateVersion7());
        if (!exists) c.Activity(r.OrganizationId, $"Created catalogue item {d.Name}.", "inventory.create", d.Name);
        c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Inventory, item.Id);
        return Area.Remember(w, r.OperationId, c.Ok(Dto(c, r.OrganizationId, item)));
    }

    private static CommandResponse<CatalogueItemDto> SetArchived(SetCatalogueArchivedAction r, RequestContext c)
    {
        if (c.Deny<CatalogueItemDto>(r.OrganizationId, r.Archived ? "inventory.archive" : "inventory.restore", true, Feature) is { } denied) return denied;
        if (!c.Store.Workspace(r.OrganizationId).Items.TryGetValue(r.ItemId, out var item)) return NotFound(c);
        if (item.Revision != r.ExpectedRevision) return Stale(c);
        if (item.Archived == r.Archived) return Invalid(c, r.Archived ? "This item is already archived." : "This item is not archived.");
        item.Archived = r.Archived;
        item.Activity.Add(new InventoryActivityDto
        {
            ActivityId = Guid.CreateVersion7(), CreatedUtc = DateTime.UtcNow, ActorName = c.AccountName, ActorAccountId = c.AccountId,
            Description = r.Archived ? "Item archived" : "Item restored"
        });
        item.Touch();
        c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Inventory, item.Id);
        return c.Ok(Dto(c, r.OrganizationId, item));
    }

    private static CommandResponse<CatalogueItemDto> Record(RecordStockMovementAction r, RequestContext c)
    {
        if (!Enum.IsDefined(r.Kind)) return Invalid(c, "Choose the kind of stock change.");
        var key = r.Kind switch { StockMovementKind.Received => "inventory.receive", StockMovementKind.Used => "inventory.use", _ => "inventory.adjust" };
        if (c.Deny<CatalogueItemDto>(r.OrganizationId, key, true, Feature) is { } denied) return denied;
        if (!c.Store.Workspace(r.OrganizationId).Items.TryGetValue(r.ItemId, out var item)) return NotFound(c);
        if (item.Movements.Contains(r.MovementId)) return c.Ok(Dto(c, r.OrganizationId, item));
        if (item.Revision != r.ExpectedRevision) return Stale(c);
        if (item.Archived || !Stocked(item)) return Invalid(c, "Stock is recorded only for active stocked products.");
        var change = r.Kind == StockMovementKind.Used ? -r.Quantity : r.Quantity;
        if (r.MovementId == Guid.Empty || (r.Kind == StockMovementKind.Adjustment ? r.Quantity == 0 : r.Quantity <= 0)
            || !ValidQuantity(Math.Abs(r.Quantity)) || item.Quantity + change is < 0 or > InventoryLimits.MaximumAmount
            || string.IsNullOrWhiteSpace(r.Reason) || r.Reason.Length > InventoryLimits.Reason)
            return Invalid(c, "Enter a valid quantity and reason. Stock cannot go below zero.");
        Move(c, r.OrganizationId, item, r.Kind, r.Quantity, r.Reason.Trim(), r.MovementId);
        return c.Ok(Dto(c, r.OrganizationId, item));
    }

    private static CommandResponse<InventoryDashboardDto> Dashboard(GetInventoryDashboardRequest r, RequestContext c)
    {
        if (c.Deny<InventoryDashboardDto>(r.OrganizationId, View, false) is { } denied) return denied;
        var w = c.Store.Workspace(r.OrganizationId);
        var active = w.Items.Values.Where(i => !i.Archived && Stocked(i)).ToList();
        // Outstanding quantities of accepted quote versions, per stocked item.
        var shortages = w.Quotes.Values.Where(q => q.Accepted is not null)
            .SelectMany(q => w.Requirements(q, q.Accepted!.Version, q.Accepted.Details))
            .Where(x => x.IsActive).GroupBy(x => x.ItemId!.Value)
            .Select(g => new AcceptedStockShortageDto
            {
                ItemId = g.Key, Name = w.Items[g.Key].Details.Name, Unit = w.Items[g.Key].Details.Unit,
                OutstandingQuantity = g.Sum(x => x.OutstandingQuantity), QuantityOnHand = w.Items[g.Key].Quantity
            })
            .Where(x => x.Shortage > 0).OrderByDescending(x => x.Shortage).ToList();
        return c.Ok(new InventoryDashboardDto
        {
            LowStock = active.Count(Low), OutOfStock = active.Count(i => i.Quantity <= 0), AcceptedWorkShortages = shortages.Count, Shortages = shortages
        });
    }

    private static CommandResponse<InventorySettingsDto> SaveSettings(SaveInventorySettingsAction r, RequestContext c)
    {
        if (c.Deny<InventorySettingsDto>(r.OrganizationId, "inventory.settings", true, Feature) is { } denied) return denied;
        var w = c.Store.Workspace(r.OrganizationId);
        if (w.Settings.Revision != r.ExpectedRevision)
            return c.Fail<InventorySettingsDto>(ErrorType.Conflict, "Pricing and tax settings changed elsewhere. Use the saved settings.");
        var currency = r.CurrencyCode?.Trim();
        var tax = r.Tax;
        if (!SalesPricing.ValidCurrencyLabel(currency) || tax is null || tax.Rate is < 0 or > 100 || decimal.Round(tax.Rate, 4) != tax.Rate
            || string.IsNullOrWhiteSpace(tax.Label) || tax.Label.Trim().Length > 40 || Area.Long(tax.RegistrationNumber, 50)
            || tax.ChargeTax && string.IsNullOrWhiteSpace(tax.RegistrationNumber) || !Enum.IsDefined(r.DefaultTaxBasis))
            return c.Fail<InventorySettingsDto>(ErrorType.Validation, "Check the currency, tax label, rate (0–100) and registration number.");
        w.Settings = new InventorySettingsDto
        {
            Revision = w.Settings.Revision + 1, CurrencyCode = currency!,
            Tax = tax with { Label = tax.Label.Trim(), RegistrationNumber = tax.RegistrationNumber?.Trim() ?? string.Empty },
            DefaultTaxBasis = r.DefaultTaxBasis
        };
        c.Activity(r.OrganizationId, "Changed pricing and tax settings.", "inventory.settings");
        c.WorkspaceChanged(r.OrganizationId, WorkspaceChangeKind.Inventory);
        return c.Ok(w.Settings);
    }
}
