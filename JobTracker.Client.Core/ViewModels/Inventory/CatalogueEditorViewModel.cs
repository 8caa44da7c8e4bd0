/*
 * Drives the form for creating or editing one catalogue item, archiving or restoring it, starting
 * stock movements against it, and paging its activity history. Each form field is an observable
 * property whose change handler calls RefreshState, which re-raises every derived flag and label
 * and re-evaluates command availability. Unsaved changes are found by comparing a JSON signature
 * of the form with a baseline captured after each Populate. Every server call captures the
 * selected session and a generation counter before awaiting, and drops its result if either has
 * moved on. Save, archive and reload turn IsBusy on and resume LiveRefresh in their finally
 * blocks.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Models.Inventory;
using JobTracker.Client.Core.Services.Inventory;
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Commands.Requests.Inventory;
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Limits;

namespace JobTracker.Client.Core.ViewModels.Inventory;

public sealed partial class CatalogueEditorViewModel : ObservableObject
{
    private readonly IInventoryClientService _inventory;
    private readonly OrganizationSessionStore _session;
    /// <summary>
    /// When no connection state is given, CanWrite is never blocked by read-only mode.
    /// </summary>
    private readonly ConnectionAccessState? _connection;
    /// <summary>
    /// Awaited by RefreshSavedViewsAsync after a save, archive or stock movement; its exceptions
    /// are caught there and shown as a message.
    /// </summary>
    private readonly Func<Task> _onSaved;
    /// <summary>
    /// Fixed at construction. Can compares the current selection against it, so every permission
    /// check fails once the user switches to another organisation. It is Guid.Empty when nothing is
    /// selected.
    /// </summary>
    private readonly Guid _organizationId;
    /// <summary>
    /// Sent with each save as ExpectedSettingsRevision and replaced whenever LoadPriceSettings
    /// runs.
    /// </summary>
    private long _settingsRevision;
    private readonly LiveRefresh _live;
    /// <summary>
    /// Last server copy of the item; null means the item has not been created yet.
    /// </summary>
    private CatalogueItemDto? _saved;
    /// <summary>
    /// Form signature taken at construction and at the end of every Populate; IsDirty compares
    /// against it.
    /// </summary>
    private string _baseline = string.Empty;
    /// <summary>
    /// True while Populate or the access-loss clearing assigns many fields. It makes RefreshState
    /// return early and makes IsDirty report false until the new baseline is taken.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set when the outcome of a save is unknown. It blocks CanSave, lets ReadLiveAsync poll even
    /// an unsaved item, and is cleared by the first read that settles whether the item exists.
    /// </summary>
    private bool _saveUnconfirmed;
    /// <summary>
    /// Bumped by Populate, save, archive, ReadLiveAsync and UseLatestAsync. The two reads compare
    /// it after awaiting, so a response overtaken by any of these is discarded.
    /// </summary>
    private int _itemReadGeneration;
    /// <summary>
    /// _historyRequest plays the same role for history loads; _historyPage is 1-based.
    /// </summary>
    private int _historyRequest, _historyPage = 1;
    private bool _historyMore;
    private SalesTaxSettingsDto _tax = new();

    public event Action? Saved;
    public event Action<StockMovementViewModel>? MovementRequested;

    /// <summary>
    /// A new item gets a client-generated version 7 id here, so its first save creates the item
    /// under that id.
    /// </summary>
    public CatalogueEditorViewModel(
        IInventoryClientService inventory, OrganizationSessionStore session,
        Func<Task> onSaved, InventorySettingsDto settings, CatalogueItemDto? item = null,
        ConnectionAccessState? connection = null)
    {
        _inventory = inventory;
        _session = session;
        _onSaved = onSaved;
        _connection = connection;
        _organizationId = session.Selected?.OrganizationId ?? Guid.Empty;
        // Must run before Populate, which uses _tax.Rate to derive the selling price and basis.
        LoadPriceSettings(settings);
        ItemId = item?.ItemId ?? Guid.CreateVersion7();
        _currencyCode = settings.CurrencyCode;
        // LiveRefresh is given three things: a gate that is false while this editor or its
        // movement draft is busy, the read to run, and the message to show when that read fails.
        _live = new LiveRefresh(() => !HasPendingOperation, ReadLiveAsync,
            () => ErrorMessage = "The latest inventory details could not be loaded.");
        if (item is not null)
        {
            Populate(item);
        }
        // Taken for new items too, so an untouched create form starts out not dirty.
        _baseline = Signature();
    }

    public Guid ItemId { get; }
    public Guid OrganizationId => _organizationId;
    /// <summary>
    /// Zero for an unsaved item. It is sent as ExpectedRevision, and any remote revision above it
    /// counts as newer in ReadLiveAsync.
    /// </summary>
    public long Revision => _saved?.Revision ?? 0;
    public IReadOnlyList<InventoryChoice<CatalogueItemKind>> Kinds => InventoryChoices.ItemKinds;
    /// <summary>
    /// Offering a choice of price basis only makes sense when a positive tax rate applies.
    /// </summary>
    public bool CanChoosePriceBasis => _tax.Rate > 0;
    public string TaxLabel => _tax.DisplayLabel;
    public WorkspaceRows<InventoryActivityViewModel, Guid> History { get; } =
        WorkspaceRows<InventoryActivityViewModel, Guid>.ForHistory(entry => entry.ActivityId);
    public StockMovementViewModel? MovementDraft { get; private set; }

    /// <summary>
    /// These two include the movement draft, so the editor counts as busy or changed while a
    /// movement is being entered or sent.
    /// </summary>
    public bool HasPendingOperation => IsBusy || (MovementDraft?.IsBusy ?? false);
    public bool HasUnsavedChanges => IsDirty || (MovementDraft?.IsDirty ?? false);

    [ObservableProperty] private PriceTaxBasis _costBasis;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _code = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private string _unit = "EA";
    [ObservableProperty] private decimal? _costPrice;
    [ObservableProperty] private decimal? _sellingPrice;
    [ObservableProperty] private decimal? _openingQuantity = 0;
    [ObservableProperty] private decimal? _reorderAt;
    [ObservableProperty] private decimal? _restockTo;
    [ObservableProperty] private InventoryChoice<CatalogueItemKind>? _kind = InventoryChoices.ItemKinds[0];
    [ObservableProperty] private PriceTaxBasis _sellingBasis;
    [ObservableProperty] private string _currencyCode = string.Empty;
    [ObservableProperty] private bool _isEditing = true;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _hasRemoteChanges;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public bool IsSaved => _saved is not null;
    public bool IsArchived => _saved?.IsArchived == true;
    /// <summary>
    /// False whenever the form is not in edit mode. For example, changing Name from "Bolt" to
    /// "Bolts" changes the serialized details and makes this true until the next Populate.
    /// </summary>
    public bool IsDirty => !_loading && IsEditing && Signature() != _baseline;
    public bool CanView => Can("inventory.view");
    /// <summary>
    /// Unsaved items need create permission, and saved items need edit permission.
    /// </summary>
    public bool CanEdit => IsEditing && !HasPendingOperation && !IsArchived
        && CanWrite(IsSaved ? "inventory.edit" : "inventory.create");

    /// <summary>
    /// The item type is locked once the saved item has stock history.
    /// </summary>
    public bool CanChangeType => CanEdit && _saved?.HasStockHistory != true;
    public bool ShowOpeningQuantity => !IsSaved && Kind?.Value == CatalogueItemKind.StockedProduct;
    public bool IsStocked => Kind?.Value == CatalogueItemKind.StockedProduct;
    /// <summary>
    /// Null for items that are not stocked, so restocking levels are left out of Details and
    /// Signature when another kind is chosen.
    /// </summary>
    private CatalogueRestockingDto? RestockingLevels =>
        !IsStocked ? null : new CatalogueRestockingDto
        {
            ReorderAt = ReorderAt,
            RestockTo = RestockTo
        };
    public string RestockSuggestion
    {
        get
        {
            // The stock figure is the saved quantity on hand when the item is saved, otherwise the
            // opening quantity, otherwise zero. A null suggestion gives an empty string, and
            // quantities show up to four decimals.
            var suggested = RestockingLevels?.SuggestedQuantity(_saved?.QuantityOnHand ?? OpeningQuantity ?? 0);
            return suggested is not { } quantity
                ? string.Empty
                : $"Suggested restock: {quantity:0.####} {Unit}";
        }
    }
    public string KindDescription => Kind?.Value switch
    {
        CatalogueItemKind.StockedProduct => "Tracks quantity on hand, including fractional units.",
        CatalogueItemKind.NonStockProduct => "Sell or order in without tracking a stock balance.",
        CatalogueItemKind.Service => "Labour or other services, priced per unit.",
        _ => string.Empty
    };
    public string SellingPriceLabel => string.IsNullOrWhiteSpace(Unit)
        ? "Selling price"
        : $"Selling price / {Unit.Trim()}";

    /// <summary>
    /// A new item can be created even when the form is unchanged, because of the !IsSaved term.
    /// Remote changes or an unconfirmed save block saving until the item is reloaded.
    /// </summary>
    public bool CanSave => CanEdit && !HasRemoteChanges && !_saveUnconfirmed && (IsDirty || !IsSaved);
    public bool CanCancelEdits => IsSaved && IsEditing;
    public bool CanBeginEdit => IsSaved && !IsEditing && !HasPendingOperation && !IsArchived
        && CanWrite("inventory.edit");
    public bool CanArchive => IsSaved && !IsEditing && !HasPendingOperation && CanWrite(IsArchived ? "inventory.restore" : "inventory.archive");
    public bool CanReceive => CanMove("inventory.receive");
    public bool CanUse => CanMove("inventory.use");
    public bool CanAdjust => CanMove("inventory.adjust");
    public bool CanAdjustStock => CanAdjust || CanReceive || CanUse;
    public string Heading => !IsSaved ? "Create catalogue item" : IsEditing ? "Edit catalogue item" : Name;
    public string SaveLabel => IsSaved ? "Save changes" : "Create item";
    public string ArchiveLabel => IsArchived ? "Restore" : "Archive";
    /// <summary>
    /// Built from the saved item, not the draft, so editing the kind or unit does not change the
    /// shown stock until a save.
    /// </summary>
    public string QuantityDisplay => _saved is { Details.Kind: CatalogueItemKind.StockedProduct } item
        ? $"{item.QuantityOnHand:0.####} {item.Details.Unit} in stock" : Kind?.Label ?? string.Empty;
    public string PriceCaption => "All amounts in " + CurrencyCode;
    public bool CanPreviousHistory => _historyPage > 1 && !IsBusy;
    public bool CanNextHistory => _historyMore && !IsBusy;
    public string HistoryPage => $"Page {_historyPage}";

    /// <summary>
    /// Permission holds only while the same organisation is selected and its snapshot grants both
    /// inventory.view and the requested permission. A null snapshot denies everything.
    /// </summary>
    private bool Can(string permission)
        => _session.Selected?.OrganizationId == _organizationId
            && _session.Selected.PermissionSnapshot?.Can("inventory.view") == true
            && _session.Selected.PermissionSnapshot.Can(permission);

    private bool CanWrite(string permission) => _connection?.IsReadOnly != true && Can(permission);

    /// <summary>
    /// Checks the saved kind rather than the draft kind. IsSaved is tested first, so _saved is
    /// non-null when it is dereferenced.
    /// </summary>
    private bool CanMove(string permission) => IsSaved && !IsEditing && !HasPendingOperation && !IsArchived
        && _saved!.Details.Kind == CatalogueItemKind.StockedProduct && CanWrite(permission);

    /// <summary>
    /// A null Kind is sent as StockedProduct.
    /// </summary>
    private CatalogueDetailsDto Details()
    {
        return new CatalogueDetailsDto
        {
            Name = Name,
            Code = Code,
            Description = Description,
            Unit = Unit,
            Kind = Kind?.Value ?? CatalogueItemKind.StockedProduct,
            CostPrice = CostPrice,
            SellingPrice = SellingPrice,
            Restocking = RestockingLevels
        };
    }

    /// <summary>
    /// Opening quantity counts only while it is shown, so a hidden value never makes the form
    /// dirty.
    /// </summary>
    private string Signature() => JsonSerializer.Serialize(new
    {
        Details = Details(),
        CostBasis,
        SellingBasis,
        OpeningQuantity = ShowOpeningQuantity ? OpeningQuantity ?? 0 : 0
    });

    private void Populate(CatalogueItemDto item)
    {
        // Bumping both counters makes item and history reads already in flight discard their
        // results, so they cannot overwrite the state loaded here.
        _itemReadGeneration++; _historyRequest++; _loading = true;
        _saved = item; Name = item.Details.Name; Code = item.Details.Code ?? string.Empty;
        Description = item.Details.Description ?? string.Empty; Unit = item.Details.Unit;
        CostPrice = item.Details.CostPrice; SellingPrice = item.Details.SellingPrice;
        // Single throws if the stored kind is not one of the offered choices.
        Kind = Kinds.Single(choice => choice.Value == item.Details.Kind);
        ReorderAt = item.Details.Restocking?.ReorderAt;
        RestockTo = item.Details.Restocking?.RestockTo;
        // The stored prices are GST-exclusive.
        CostBasis = PriceTaxBasis.TaxExclusive;
        // SellingPrice was just set from the stored value and is replaced here by the quote
        // snapshot's unit price and basis, computed with the current tax rate.
        var quotePrice = QuoteCatalogueSnapshotDto.FromItem(item.Details, _tax.Rate, true);
        SellingPrice = quotePrice.UnitPrice;
        SellingBasis = quotePrice.TaxBasis;
        CurrencyCode = item.CurrencyCode; OpeningQuantity = 0;
        // HasRemoteChanges keeps any unconfirmed-save block in place. The baseline is taken before
        // _loading is cleared, so the single RefreshState that follows sees a clean form.
        IsEditing = false; HasRemoteChanges = _saveUnconfirmed; _baseline = Signature(); _loading = false;
        RefreshState();
    }

    [RelayCommand(CanExecute = nameof(CanBeginEdit))]
    private void BeginEdit()
    {
        // Checked again because the command can be run without going through CanExecute.
        if (CanBeginEdit)
        {
            IsEditing = true;
            RefreshState();
        }
    }

    /// <summary>
    /// Discards the draft by reloading every field from the last saved copy; ignored while an
    /// operation is pending.
    /// </summary>
    public void CancelEditing()
    {
        if (_saved is not null && !HasPendingOperation)
        {
            Populate(_saved);
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        if (!CanSave) { return; }
        // Validation happens before IsBusy is set, so a rejected form makes no server call.
        if (Details().Restocking is { } restocking && !restocking.IsValid())
        {
            ErrorMessage = "Use nonnegative restocking quantities with up to four decimal places. Restock to must be at least Reorder at.";
            return;
        }
        var opening = ShowOpeningQuantity ? OpeningQuantity ?? 0 : 0;
        // The value must be rounded to InventoryLimits.DecimalPlaces without change. With four
        // places, as the message says, 1.23456 rounds to 1.2346 and is rejected.
        if (opening is > InventoryLimits.MaximumAmount or < 0 || decimal.Round(opening, InventoryLimits.DecimalPlaces) != opening)
        {
            ErrorMessage = "Current quantity must be zero or positive, with up to four decimal places.";
            return;
        }
        // A positive opening quantity acts as a stock receipt, so it also needs receive
        // permission.
        if (opening > 0 && !CanWrite("inventory.receive"))
        { ErrorMessage = "Receive stock permission is required to enter the current quantity. Set it to zero to create an empty stock item."; return; }

        var scope = _session.Selected;
        // Makes any live read already in flight discard its response, so it cannot repopulate the
        // form while the save is outstanding.
        _itemReadGeneration++;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // A fresh OperationId is generated for each attempt.
            var response = await _inventory.SaveAsync(new SaveCatalogueItemAction
            {
                OrganizationId = _organizationId,
                ItemId = ItemId,
                OperationId = Guid.CreateVersion7(),
                ExpectedRevision = Revision,
                ExpectedSettingsRevision = _settingsRevision,
                OpeningQuantity = opening,
                SellingPriceBasis = SellingBasis,
                CostPriceBasis = CostBasis,
                Details = Details()
            });
            // If the selected organisation changed or view access was lost during the await, the
            // response is ignored.
            if (!ReferenceEquals(scope, _session.Selected) || !CanView) { return; }
            // Conflicts are recoverable; show them beside the retained draft.
            if (response is null || !response.Success || response.Data is not { } saved)
            {
                // Error types that leave the outcome unknown mark the save as unconfirmed.
                // Together with conflicts they set HasRemoteChanges, which disables saving until
                // the latest item is loaded.
                _saveUnconfirmed = InventorySaveOutcome.IsUnconfirmed(response?.Error?.Type);
                ErrorMessage = response?.ErrorMessage ?? "This item was not saved.";
                HasRemoteChanges = _saveUnconfirmed || response?.Error?.Type == ErrorType.Conflict;
            }
            else
            {
                // Populate runs first so the new baseline matches the saved item; then the list
                // and history refresh, and Saved fires last.
                Populate(saved);
                await RefreshSavedViewsAsync();
                Saved?.Invoke();
            }
        }
        catch
        {
            // A transport error is not proof that the server lost an already-committed save.
            _saveUnconfirmed = true;
            HasRemoteChanges = true;
            ErrorMessage = "The save could not be confirmed. Reconnect and review the saved item before saving again.";
        }
        finally
        {
            // IsBusy is cleared before resuming, so the live-refresh gate is open when it resumes.
            IsBusy = false; await _live.ResumeAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanArchive))]
    private async Task ArchiveOrRestoreAsync()
    {
        // Flips the archived state, guarded by the current revision. Unlike save, a failure here
        // does not mark anything unconfirmed.
        if (!CanArchive) { return; }
        var scope = _session.Selected;
        _itemReadGeneration++;
        IsBusy = true; ErrorMessage = string.Empty;
        try
        {
            var response = await _inventory.SetArchivedAsync(new SetCatalogueArchivedAction
            {
                OrganizationId = _organizationId,
                ItemId = ItemId,
                ExpectedRevision = Revision,
                Archived = !IsArchived
            });
            // Results for another organisation, or after view access is lost, are ignored.
            if (ReferenceEquals(scope, _session.Selected) && CanView)
            {
                if (response is { Success: true, Data: { } changed })
                {
                    Populate(changed);
                    await RefreshSavedViewsAsync();
                }
                else
                {
                    ErrorMessage = response?.ErrorMessage ?? "The item could not be archived or restored.";
                }
            }
        }
        catch
        {
            // Reports a transport failure only; the form and saved copy are left unchanged.
            ErrorMessage = "The status change could not be confirmed. Reconnect to check the saved item.";
        }
        finally { IsBusy = false; await _live.ResumeAsync(); }
    }

    /// <summary>
    /// Uses the most general movement the user may make: an adjustment, otherwise a receipt,
    /// otherwise usage.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAdjustStock))]
    private void Adjust() => StartMovement(CanAdjust
        ? StockMovementKind.Adjustment
        : CanReceive ? StockMovementKind.Received : StockMovementKind.Used);

    private void StartMovement(StockMovementKind kind)
    {
        // Only one movement draft may be open, and the requested kind must still be permitted.
        if (_saved is null || MovementDraft is not null || kind switch
        {
            StockMovementKind.Received => !CanReceive,
            StockMovementKind.Used => !CanUse,
            _ => !CanAdjust
        })
        {
            return;
        }
        // When the movement completes, the returned item is loaded and the list and history are
        // refreshed, as after a save.
        MovementDraft = new StockMovementViewModel(_inventory, _session, _saved, kind,
            async item =>
            {
                Populate(item);
                await RefreshSavedViewsAsync();
            }, _connection);
        RefreshState();
        // Raised so the host can present the draft.
        MovementRequested?.Invoke(MovementDraft);
    }

    private async Task RefreshSavedViewsAsync()
    {
        // A failing list refresh is reported but does not stop the history reload.
        try { await _onSaved(); }
        catch { ErrorMessage = "The item was saved, but the inventory list could not be refreshed. Reopen Inventory to check it."; }
        await LoadHistoryAsync(_historyPage);
    }

    /// <summary>
    /// Clearing the draft ends its pending state, so the live refresh requested next can proceed.
    /// </summary>
    public async Task CloseMovementAsync() { MovementDraft = null; RefreshState(); await RefreshLiveAsync(); }

    public Task RefreshLiveAsync() => _live.RequestAsync();

    private async Task ReadLiveAsync()
    {
        // An unsaved item is polled only while its creation is unconfirmed, to find out whether
        // the server has it.
        if (CanView && (IsSaved || _saveUnconfirmed))
        {
            var requestGeneration = ++_itemReadGeneration;
            var scope = _session.Selected;
            var response = await _inventory.GetAsync(new GetCatalogueItemRequest { OrganizationId = _organizationId, ItemId = ItemId });
            if (requestGeneration != _itemReadGeneration || !ReferenceEquals(scope, _session.Selected) || !CanView) { return; }
            // NotFound for an unconfirmed creation shows the item was never created, so saving is
            // unlocked again.
            if (_saveUnconfirmed && !IsSaved && response?.Error?.Type == ErrorType.NotFound)
            {
                _saveUnconfirmed = false;
                HasRemoteChanges = false;
                ErrorMessage = "This item was not created. Review it and save when ready.";
                RefreshState();
                return;
            }
            if (response is not { Success: true, Data: { } remote })
            {
                ErrorMessage = response?.ErrorMessage ?? "The latest item could not be loaded.";
                return;
            }
            // Any successful read settles an unconfirmed save, because the server's copy is now
            // known.
            if (_saveUnconfirmed) { _saveUnconfirmed = false; HasRemoteChanges = false; }

            // Only a newer revision replaces the form. With unsaved edits the draft is kept and
            // flagged instead, which blocks saving until the user loads the latest item.
            if (remote.Revision > Revision)
            {
                if (IsDirty) { HasRemoteChanges = true; }
                else
                {
                    // Automatic synchronization must not exit editing unless the item is now archived.
                    var wasEditing = IsEditing;
                    Populate(remote);
                    IsEditing = wasEditing && !IsArchived;
                }
            }
            // The movement draft receives every successful read, newer or not.
            if (MovementDraft is not null) { await MovementDraft.RefreshAsync(remote); }
            await LoadHistoryAsync(_historyPage);
            RefreshState();
        }
    }

    [RelayCommand]
    public async Task UseLatestAsync()
    {
        if (HasPendingOperation || !CanView) { return; }
        var requestGeneration = ++_itemReadGeneration;
        var scope = _session.Selected;
        IsBusy = true;
        try
        {
            if (!IsSaved && !_saveUnconfirmed)
            {
                await ReviewCreateSettingsAsync();
                return;
            }
            // Settings are reloaded only for saved items. An unconfirmed creation goes straight to
            // the item read.
            if (IsSaved)
            {
                var settingsResponse = await _inventory.GetSettingsAsync(new GetInventorySettingsRequest { OrganizationId = _organizationId });
                if (requestGeneration != _itemReadGeneration || !ReferenceEquals(scope, _session.Selected) || !CanView) { return; }
                if (settingsResponse?.Data is not { } settings)
                {
                    ErrorMessage = "Pricing settings could not be reloaded.";
                    return;
                }
                LoadPriceSettings(settings);
            }
            var response = await _inventory.GetAsync(new GetCatalogueItemRequest { OrganizationId = _organizationId, ItemId = ItemId });
            if (requestGeneration != _itemReadGeneration || !ReferenceEquals(scope, _session.Selected) || !CanView) { return; }
            if (response is { Success: true, Data: { } item })
            {
                _saveUnconfirmed = false;
                // Populate sets HasRemoteChanges from _saveUnconfirmed, which is now false, so
                // saving is enabled again.
                Populate(item);
                ErrorMessage = string.Empty;
                await LoadHistoryAsync(_historyPage);
            }
            else if (!IsSaved && response?.Error?.Type == ErrorType.NotFound)
            {
                _saveUnconfirmed = false;
                await ReviewCreateSettingsAsync();
            }
            else
            {
                ErrorMessage = response?.ErrorMessage ?? "The saved item could not be loaded.";
            }
        }
        catch
        {
            ErrorMessage = "The saved item could not be loaded. Your draft is retained.";
        }
        finally
        {
            IsBusy = false;
            await _live.ResumeAsync();
        }
    }

    private async Task ReviewCreateSettingsAsync()
    {
        var scope = _session.Selected;
        var response = await _inventory.GetSettingsAsync(new GetInventorySettingsRequest { OrganizationId = _organizationId });
        if (!ReferenceEquals(scope, _session.Selected) || !CanView) { return; }
        // Settings with revision zero are treated as not configured.
        if (response is not { Success: true, Data: { Revision: > 0 } settings })
        {
            ErrorMessage = response?.ErrorMessage ?? "Configure inventory under Organisation settings first.";
            return;
        }
        LoadPriceSettings(settings); HasRemoteChanges = false;
        ErrorMessage = "Defaults reloaded. Review the currency and price tax basis, then save when ready.";
        RefreshState();
    }

    /// <summary>
    /// TaxLabel and CanChoosePriceBasis read the plain _tax field, so their changes are raised by
    /// hand.
    /// </summary>
    private void LoadPriceSettings(InventorySettingsDto settings)
    {
        _settingsRevision = settings.Revision;
        _tax = settings.Tax;
        CurrencyCode = settings.CurrencyCode;
        OnPropertyChanged(nameof(TaxLabel));
        OnPropertyChanged(nameof(CanChoosePriceBasis));
        // When tax is not charged, unsaved drafts are forced to tax-exclusive prices. Saved items
        // keep the bases set by Populate.
        if (!_tax.ChargeTax && !IsSaved) { CostBasis = SellingBasis = PriceTaxBasis.TaxExclusive; }
    }

    /// <summary>
    /// Unsaved items have no history to load.
    /// </summary>
    public Task InitializeAsync() => IsSaved ? LoadHistoryAsync(_historyPage) : Task.CompletedTask;
    [RelayCommand(CanExecute = nameof(CanPreviousHistory))]
    private Task PreviousHistoryAsync() => LoadHistoryAsync(_historyPage - 1);
    [RelayCommand(CanExecute = nameof(CanNextHistory))]
    private Task NextHistoryAsync() => LoadHistoryAsync(_historyPage + 1);
    /// <summary>
    /// Loading is skipped for unsaved items or without view access. The page number the server
    /// returns is stored, not the one requested.
    /// </summary>
    private async Task LoadHistoryAsync(int page)
    {
        if (!IsSaved || !CanView) { return; }
        // Only the newest history request may apply its result or report its error.
        var request = ++_historyRequest;
        var scope = _session.Selected;
        try
        {
            var response = await _inventory.GetActivityAsync(new GetInventoryActivityRequest { OrganizationId = _organizationId, ItemId = ItemId, PageNumber = page });
            if (request != _historyRequest || !ReferenceEquals(scope, _session.Selected) || !CanView) { return; }
            if (response is not { Success: true, Data: { } result })
            { ErrorMessage = response?.ErrorMessage ?? "History could not be loaded."; return; }
            History.Refresh(result.Items.Select(entry => new InventoryActivityViewModel(entry)), page);
            _historyPage = result.PageNumber; _historyMore = result.HasMore; RefreshState();
        }
        catch
        {
            if (request == _historyRequest && ReferenceEquals(scope, _session.Selected) && CanView)
            { ErrorMessage = "Inventory history could not be loaded."; }
        }
    }

    /// <summary>
    /// Returns early while _loading is set, so each field assigned inside Populate does not trigger
    /// a full refresh.
    /// </summary>
    public void RefreshState()
    {
        if (_loading) { return; }
        // Losing view access wipes the visible form and history; _loading stops the assignments
        // from re-entering this method.
        if (!CanView)
        {
            // Clear a preserved catalogue form after the selected scope loses access.
            _loading = true; Name = Code = Description = Unit = string.Empty;
            CostPrice = SellingPrice = null;
            OpeningQuantity = 0; ReorderAt = RestockTo = null; History.Clear();
            _loading = false;
        }
        MovementDraft?.RefreshAccess();
        // Every computed property is raised on each refresh, so a new computed property only
        // reaches the view if it is added to this list.
        foreach (var name in new[] { nameof(IsDirty), nameof(IsSaved), nameof(IsArchived),
            nameof(CanView), nameof(CanEdit), nameof(CanSave), nameof(CanChangeType), nameof(ShowOpeningQuantity), nameof(IsStocked),
            nameof(RestockSuggestion), nameof(KindDescription), nameof(SellingPriceLabel),
            nameof(CanCancelEdits), nameof(CanBeginEdit), nameof(CanArchive), nameof(CanReceive), nameof(CanUse), nameof(CanAdjust),
            nameof(CanAdjustStock), nameof(Heading), nameof(SaveLabel), nameof(ArchiveLabel),
            nameof(QuantityDisplay), nameof(PriceCaption), nameof(CanPreviousHistory),
            nameof(CanNextHistory), nameof(HistoryPage) })
        {
            OnPropertyChanged(name);
        }
        // Commands whose CanExecute depends on the recomputed flags are re-queried as well.
        SaveCommand.NotifyCanExecuteChanged(); BeginEditCommand.NotifyCanExecuteChanged(); ArchiveOrRestoreCommand.NotifyCanExecuteChanged();
        AdjustCommand.NotifyCanExecuteChanged(); PreviousHistoryCommand.NotifyCanExecuteChanged(); NextHistoryCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Each form field change recomputes dirty state, labels and command availability.
    /// </summary>
    partial void OnCostBasisChanged(PriceTaxBasis value) => RefreshState();
    partial void OnNameChanged(string value) => RefreshState();
    partial void OnCodeChanged(string value) => RefreshState();
    partial void OnDescriptionChanged(string value) => RefreshState();
    partial void OnUnitChanged(string value) => RefreshState();
    partial void OnCostPriceChanged(decimal? value) => RefreshState();
    partial void OnSellingPriceChanged(decimal? value) => RefreshState();
    partial void OnOpeningQuantityChanged(decimal? value) => RefreshState();
    partial void OnReorderAtChanged(decimal? value) => RefreshState();
    partial void OnRestockToChanged(decimal? value) => RefreshState();

    /// <summary>
    /// Choosing a kind that is not stocked clears the opening quantity and restocking levels, so
    /// stale stock values are not sent if the user switches back.
    /// </summary>
    partial void OnKindChanged(InventoryChoice<CatalogueItemKind>? value)
    {
        if (value?.Value != CatalogueItemKind.StockedProduct)
        {
            OpeningQuantity = 0;
            ReorderAt = RestockTo = null;
        }
        RefreshState();
    }

    partial void OnSellingBasisChanged(PriceTaxBasis value) => RefreshState();
    /// <summary>
    /// Leaving or entering edit mode changes IsDirty and most command flags.
    /// </summary>
    partial void OnIsEditingChanged(bool value) => RefreshState();
    partial void OnIsBusyChanged(bool value) => RefreshState();
    /// <summary>
    /// Busy and remote-change flags feed CanSave and the live-refresh gate, so both changes trigger
    /// a refresh.
    /// </summary>
    partial void OnHasRemoteChangesChanged(bool value) => RefreshState();
}
