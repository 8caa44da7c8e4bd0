using System.Globalization;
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
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Limits;

namespace JobTracker.Client.Core.ViewModels.Inventory;

/// <summary>
/// Stock-adjustment surface: every permitted correction shows the
/// resulting stock before it is made. The change is one command; the
/// expected revision is sent so a stale page is refused rather than
/// overwriting newer work. Stock levels are confirmation-class data:
/// remote changes never silently replace a form in progress — use
/// latest explicitly restarts the form on the fresh item.
/// </summary>
public sealed partial class StockMovementViewModel : ObservableObject
{
    readonly IInventoryClientService _inventory;
    readonly OrganizationSessionStore _session;
    readonly ConnectionAccessState? _connection;
    readonly StockMovementKind _kind;
    readonly Func<CatalogueItemDto, Task> _onSaved;
    /// <summary>
    /// Snapshot of the item the form works against; its Revision is sent as ExpectedRevision. It is
    /// replaced after a confirmed save, by RefreshCoreAsync when the form is clean, and by
    /// UseLatestAsync.
    /// </summary>
    CatalogueItemDto _item;
    /// <summary>
    /// Movement identity sent with every save attempt and used as ActivityId when checking history.
    /// It stays the same across retries of one movement, and UseLatestAsync creates a new one only
    /// after the outcome is known and the form restarts.
    /// </summary>
    Guid _movementId;
    /// <summary>
    /// True while the outcome of a save is unknown. It blocks CanEdit and CanChooseKind until
    /// RefreshCoreAsync finds the movement in activity history or confirms it is absent.
    /// </summary>
    bool _unconfirmed;
    /// <summary>
    /// Once true, editing and kind choice stay disabled and IsDirty reports false. Nothing in this
    /// class resets it.
    /// </summary>
    bool _saved;
    /// <summary>
    /// Comma-joined list of the kinds last announced through Kinds. Starting empty means an empty
    /// permission set raises no change.
    /// </summary>
    string _permissionChoices;
    [ObservableProperty]
    private InventoryChoice<StockMovementKind>? _selectedKind;

    [ObservableProperty]
    private decimal? _quantity;

    [ObservableProperty]
    private string _reason;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasRemoteChanges;

    public StockMovementViewModel(
        IInventoryClientService inventory,
        OrganizationSessionStore session,
        CatalogueItemDto item,
        StockMovementKind kind,
        Func<CatalogueItemDto, Task> onSaved,
        ConnectionAccessState? connection = null)
    {
        _inventory = inventory;
        _session = session;
        _kind = kind;
        _onSaved = onSaved;
        _connection = connection;
        _item = item;
        _movementId = Guid.CreateVersion7();
        _permissionChoices = string.Empty;
        // Single throws unless exactly one choice matches the kind. The backing field is assigned
        // here, so OnSelectedKindChanged does not run during construction.
        _selectedKind = InventoryChoices.StockMovements
            .Single(choice => choice.Value == _kind);
        _reason = string.Empty;
        _errorMessage = string.Empty;
    }

    /// <summary>
    /// Falls back to the constructor kind when the selection is cleared.
    /// </summary>
    StockMovementKind MovementKind => SelectedKind?.Value ?? _kind;

    /// <summary>
    /// Rebuilt on every read from the current session's permissions, so it changes when
    /// capabilities change.
    /// </summary>
    public IReadOnlyList<InventoryChoice<StockMovementKind>> Kinds =>
        InventoryChoices.StockMovements
        .Where(choice => CanRecord(choice.Value))
        .ToArray();

    public bool CanChooseKind =>
        CanView && !IsBusy && !_unconfirmed && !_saved &&
        _connection?.IsReadOnly != true && Kinds.Count > 0;

    public event Action? Saved;

    /// <summary>
    /// An Adjustment may be negative down to -MaximumAmount; Received and Used start at zero.
    /// </summary>
    public decimal MinimumQuantity =>
        MovementKind == StockMovementKind.Adjustment
            ? -InventoryLimits.MaximumAmount
            : 0;

    /// <summary>
    /// Received maps to receive and Used to use; any other kind, including Adjustment, needs
    /// adjust. The result is false when no session or snapshot is selected.
    /// </summary>
    private bool CanRecord(StockMovementKind value) =>
        _session.Selected?.PermissionSnapshot?.Can(value switch
        {
            StockMovementKind.Received => "inventory.receive",
            StockMovementKind.Used => "inventory.use",
            _ => "inventory.adjust",
        }) == true;

    public string Title => "Adjust stock";

    public string ItemName => _item.Details.Name;

    /// <summary>
    /// The format shows up to four decimals and drops trailing zeros, so 12.5000 becomes "12.5".
    /// </summary>
    public string CurrentStock =>
        $"{_item.QuantityOnHand.ToString("0.####", CultureInfo.CurrentCulture)} {_item.Details.Unit}";

    public string QuantityLabel =>
        MovementKind == StockMovementKind.Adjustment
            ? "Quantity change (+ / −) *" : "Quantity *";

    public decimal? ResultingQuantity
    {
        get
        {
            // Returns null for an empty or out-of-range quantity, which leaves ResultDisplay
            // blank. The result itself is range-checked only in SaveAsync.
            if (Quantity is not { } quantity ||
                quantity < -InventoryLimits.MaximumAmount ||
                quantity > InventoryLimits.MaximumAmount) return null;
            var current = _item.QuantityOnHand;
            // Used subtracts and the other kinds add the signed value. With 10 on hand: Used 3
            // gives 7, Adjustment -3 gives 7, Received 3 gives 13.
            return current + (MovementKind == StockMovementKind.Used ? -quantity : quantity);
        }
    }

    public string ResultDisplay =>
        ResultingQuantity is { } result
            ? $"After this change: {result.ToString("0.####", CultureInfo.CurrentCulture)} {_item.Details.Unit}"
            : string.Empty;

    /// <summary>True once a movement has been started.</summary>
    public bool IsDirty =>
        !_saved && (Quantity is not null || !string.IsNullOrEmpty(Reason) || _unconfirmed);

    /// <summary>
    /// With no selected session the comparison is null versus a Guid, which is false, so Selected
    /// is not dereferenced afterwards.
    /// </summary>
    public bool CanView =>
        _session.Selected?.OrganizationId == _item.OrganizationId &&
        _session.Selected.PermissionSnapshot?.Can("inventory.view") == true;

    /// <summary>
    /// Only non-archived stocked products can be changed, only over a writable connection, and only
    /// with permission for the chosen kind.
    /// </summary>
    public bool CanEdit =>
        CanView && !IsBusy && !_item.IsArchived && _item.Details.Kind == CatalogueItemKind.StockedProduct &&
        _connection?.IsReadOnly != true &&
        SelectedKind is not null && CanRecord(MovementKind) && !_unconfirmed && !_saved;

    /// <summary>
    /// Remote changes keep saving disabled until UseLatestAsync or a refresh clears them.
    /// </summary>
    public bool CanSave => CanEdit && !HasRemoteChanges;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Guards direct calls that bypass the command's CanExecute.
        if (!CanSave) return;
        // A quantity with more decimals than DecimalPlaces fails because rounding alters it. Used
        // 5 with 3 on hand gives -2 and is refused.
        if (Quantity is not { } quantity ||
            quantity == 0 ||
            quantity < -InventoryLimits.MaximumAmount ||
            quantity > InventoryLimits.MaximumAmount ||
            decimal.Round(quantity, InventoryLimits.DecimalPlaces) != quantity ||
            (MovementKind != StockMovementKind.Adjustment && quantity < 0) ||
            string.IsNullOrWhiteSpace(Reason) ||
            Reason.Length > InventoryLimits.Reason ||
            ResultingQuantity is not { } result ||
            result < 0 ||
            result > InventoryLimits.MaximumAmount)
        {
            ErrorMessage = "Enter a valid quantity and reason. Stock cannot go below zero.";
            return;
        }

        // Captured before awaiting so a scope switch during the request can be detected
        // afterwards.
        var scope = _session.Selected;
        IsBusy = true; ErrorMessage = string.Empty;
        try
        {
            // The server compares ExpectedRevision to refuse a stale page, and MovementId to
            // recognise a repeated attempt.
            var response = await _inventory.RecordMovementAsync(new RecordStockMovementAction
            {
                OrganizationId = _item.OrganizationId,
                ItemId = _item.ItemId,
                MovementId = _movementId,
                ExpectedRevision = _item.Revision,
                Kind = MovementKind,
                Quantity = quantity,
                Reason = Reason,
            }, default);
            // Superseded if the selected scope changed during the
            // request; the user re-enters against the new scope.
            if (scope != _session.Selected || !CanView) return;
            // Failure path. An unconfirmed error keeps the movement identity and locks editing. A
            // conflict only flags remote changes, so the entries stay editable but saving waits
            // for UseLatest.
            if (response is not { Success: true, Data: { } recorded })
            {
                _unconfirmed = InventorySaveOutcome.IsUnconfirmed(response.Error?.Type);
                ErrorMessage = response.ErrorMessage ?? "The stock movement was not saved.";
                HasRemoteChanges = _unconfirmed || response.Error?.Type == ErrorType.Conflict;
                return;
            }
            await CompleteSaveAsync(recorded);
        }
        catch
        {
            // The movement may still complete on the server. Reusing the
            // same movement identity avoids a duplicate count after a
            // timed-out response, but only after the activity has been
            // checked below rather than by assuming either way.
            _unconfirmed = true;
            // Disables CanSave. Recovery goes through RefreshAsync or UseLatestAsync, which look
            // the movement up in activity history.
            HasRemoteChanges = true;
            ErrorMessage = "This movement could not be confirmed. Reconnect to check stock history before recording another change.";
        }
        finally { IsBusy = false; RefreshAccess(); }
    }

    /// <summary>Stock levels aggregate across people, so a change by
    /// someone else cannot be merged - the form restarts on the latest
    /// item. An unconfirmed movement checks activity before restarting.</summary>
    public async Task RefreshAsync(CatalogueItemDto latest)
    {
        // Ignored while busy, so a refresh never overlaps a save or another refresh.
        if (!CanView || IsBusy) return;
        IsBusy = true;
        try { await RefreshCoreAsync(latest); }
        finally { IsBusy = false; }
    }

    private async Task RefreshCoreAsync(CatalogueItemDto latest)
    {
        if (_unconfirmed)
        {
            var scope = _session.Selected;
            var activity = await _inventory.GetActivityAsync(new GetInventoryActivityRequest
            {
                OrganizationId = _item.OrganizationId,
                ItemId = _item.ItemId,
                ActivityId = _movementId,
            }, default);
            // The history lookup is discarded if the scope changed while it ran.
            if (scope != _session.Selected || !CanView) return;
            // If history cannot be read, the movement stays unconfirmed and the revision check
            // below is skipped as well.
            if (activity is not { Success: true, Data: { } page }) return;
            if (page.Items.Any(entry => entry.ActivityId == _movementId))
            {
                // The original attempt did record successfully. Load
                // only that item, then finish the normal post-save path.
                var current = await _inventory.GetAsync(new GetCatalogueItemRequest
                {
                    OrganizationId = _item.OrganizationId,
                    ItemId = _item.ItemId,
                }, default);
                if (scope != _session.Selected || !CanView) return;
                if (current is not { Success: true, Data: { } recorded }) return;
                await CompleteSaveAsync(recorded);
                return;
            }

            // The movement is known to be absent, so editing reopens, but saving stays blocked
            // until the latest stock is taken.
            _unconfirmed = false;
            ErrorMessage = "This movement was not recorded. Review the latest stock before saving.";
            HasRemoteChanges = true;
        }

        // A changed revision only flags a form with entries; a clean form adopts the latest item
        // silently.
        if (latest.Revision != _item.Revision)
        {
            if (IsDirty) HasRemoteChanges = true;
            else _item = latest;
        }
        RefreshAccess();
    }

    /// <summary>
    /// State is advanced before the callback runs, so a failing callback cannot leave the form able
    /// to resubmit the same movement.
    /// </summary>
    private async Task CompleteSaveAsync(CatalogueItemDto recorded)
    {
        _item = recorded;
        _unconfirmed = false;
        _saved = true;
        HasRemoteChanges = false;
        try
        {
            await _onSaved(recorded);
        }
        catch
        {
            // The save must not be replayed under the same identity
            // once state has advanced. Keep the prepared screen open
            // for an explicit close or reload.
            ErrorMessage = "The stock change was saved, but the inventory view could not be refreshed. Reopen the item to check it.";
        }
        // Raised even when the callback failed, since the movement itself is recorded.
        Saved?.Invoke();
    }

    [RelayCommand]
    private async Task UseLatestAsync()
    {
        // Same guards as RefreshAsync: no overlap with other work, and only for a viewable item.
        if (IsBusy || !CanView) return;
        var scope = _session.Selected;
        IsBusy = true;
        try
        {
            var latest = await _inventory.GetAsync(new GetCatalogueItemRequest
            {
                OrganizationId = _item.OrganizationId,
                ItemId = _item.ItemId,
            }, default);
            // The fetched item is discarded if the scope changed while loading.
            if (scope != _session.Selected || !CanView) return;
            if (latest is not { Success: true, Data: { } current })
            {
                ErrorMessage = latest.ErrorMessage ?? "Current stock could not be loaded.";
                return;
            }
            // Resolves any unconfirmed movement first. If it was recorded, _saved is now true; if
            // history was unreadable, it stays unconfirmed. Either way the form is not restarted.
            await RefreshCoreAsync(current);
            if (_unconfirmed || _saved) return;
            // Restart on the fresh item with a new identity, since this is a new attempt against a
            // new revision. Quantity and Reason are kept.
            _item = current;
            _movementId = Guid.CreateVersion7();
            HasRemoteChanges = false;
            ErrorMessage = string.Empty;
            RefreshAccess();
        }
        catch
        {
            // Also catches exceptions from RefreshCoreAsync. The item and movement identity are
            // left unchanged.
            ErrorMessage = "Current stock could not be loaded. Your entries are retained.";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The computed properties raise no notifications of their own, so every input change routes
    /// here to announce them and re-query SaveCommand.
    /// </summary>
    public void RefreshAccess()
    {
        // Capability changes can alter the available movement kinds.
        var latestChoices = string.Join(",", Kinds.Select(choice => choice.Value));
        // Kinds is announced only when the permitted set actually changes, not on every keystroke.
        if (_permissionChoices != latestChoices)
        {
            _permissionChoices = latestChoices;
            OnPropertyChanged(nameof(Kinds));
        }
        foreach (var property in new[]
        {
            nameof(CanView), nameof(CanEdit), nameof(CanSave),
            nameof(CurrentStock), nameof(IsDirty),
            nameof(ResultingQuantity), nameof(ResultDisplay),
            nameof(CanChooseKind), nameof(MinimumQuantity),
            nameof(QuantityLabel),
        })
            OnPropertyChanged(property);
        // SaveCommand is generated from SaveAsync, and this makes it re-evaluate CanSave.
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Quantity feeds ResultingQuantity, IsDirty and CanSave, so each edit re-announces them.
    /// </summary>
    partial void OnQuantityChanged(decimal? value) => RefreshAccess();

    /// <summary>
    /// Switching kind changes the sign rules and the label, so an error about the previous entry no
    /// longer applies.
    /// </summary>
    partial void OnSelectedKindChanged(InventoryChoice<StockMovementKind>? value)
    {
        ErrorMessage = string.Empty;
        RefreshAccess();
    }

    partial void OnReasonChanged(string value) => RefreshAccess();

    /// <summary>
    /// Busy state gates CanEdit and CanChooseKind, so toggling it re-evaluates the command.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => RefreshAccess();

    /// <summary>
    /// Setting or clearing remote changes toggles CanSave.
    /// </summary>
    partial void OnHasRemoteChangesChanged(bool value) => RefreshAccess();
}
