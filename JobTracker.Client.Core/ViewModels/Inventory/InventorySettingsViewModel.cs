/*
 * Edits one organization's inventory settings: currency code, default price tax basis and sales
 * tax. RefreshAsync loads the settings from the inventory service. A JSON signature of the form,
 * compared with a baseline taken after each load or save, marks the form dirty. SaveAsync sends
 * the last loaded revision so the server can reject stale writes. Reads carry a generation number
 * and the session selection captured at start, so late results are dropped. A refresh asked for
 * while busy is queued and run once the busy operation ends.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Client.Core.Services.Inventory;
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Commands.Requests.Inventory;
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Quotes;
using TELRATRONet.Base.Shared.Commands.Responses;
using System.Text.Json;
using JobTracker.Client.Core.Services.Networking;

namespace JobTracker.Client.Core.ViewModels.Inventory;

public sealed partial class InventorySettingsViewModel(IInventoryClientService inventory,
    OrganizationSessionStore session,
    ConnectionAccessState? connection = null) : ObservableObject
{
    readonly IInventoryClientService _inventory = inventory;
    readonly OrganizationSessionStore _session = session;
    readonly ConnectionAccessState? _connection = connection;
    /// <summary>
    /// Captured once; with no selection it is Guid.Empty. CanView then needs the current selection
    /// to match, so switching organization turns viewing off.
    /// </summary>
    readonly Guid _organizationId = session.Selected?.OrganizationId ?? Guid.Empty;
    InventorySettingsDto? _saved;
    /// <summary>
    /// _loading hides dirtiness while LoadSettings sets fields one at a time, _saveUnconfirmed
    /// blocks saving until a refresh after a save with unknown outcome, and _refreshPending queues
    /// a refresh.
    /// </summary>
    bool _loading, _saveUnconfirmed, _refreshPending;
    /// <summary>
    /// Bumped by every read and every save, so results of any earlier read still in flight are
    /// ignored.
    /// </summary>
    int _readGeneration;
    string? _baseline;

    [ObservableProperty] bool _chargeTax;
    [ObservableProperty] decimal? _taxRate = 15;
    [ObservableProperty] string _taxLabel = "GST", _taxNumber = "", _currencyCode = "NZD";
    [ObservableProperty] PriceTaxBasis _displayTaxBasis = PriceTaxBasis.TaxExclusive;
    [ObservableProperty] bool _isBusy, _needsReview;
    [ObservableProperty] string _errorMessage = "", _statusMessage = "";

    /// <summary>
    /// A null rate is sent as 0, and label and number are trimmed.
    /// </summary>
    SalesTaxSettingsDto TaxSettings => new()
    {
        ChargeTax = ChargeTax,
        Rate = TaxRate ?? 0,
        Label = TaxLabel?.Trim() ?? "",
        RegistrationNumber = TaxNumber?.Trim() ?? ""
    };

    public bool CanView => _session.Selected?.OrganizationId == _organizationId &&
        _session.Selected.PermissionSnapshot?.Can("inventory.view") == true;
    /// <summary>
    /// Selected is non-null here because CanView only passes when its organization id matches.
    /// </summary>
    public bool CanEdit => CanView && !IsBusy && _connection?.IsReadOnly != true &&
        _session.Selected.PermissionSnapshot?.Can("inventory.settings") == true;
    /// <summary>
    /// Because TaxSettings trims, editing "GST" to "GST " gives the same signature and does not
    /// make the form dirty.
    /// </summary>
    string Signature() => JsonSerializer.Serialize(new { CurrencyCode, DisplayTaxBasis, TaxSettings });
    public bool IsDirty => !_loading && _baseline is not null && Signature() != _baseline;
    /// <summary>
    /// An unconfigured organization may save unchanged defaults. A null or out-of-range rate fails
    /// the pattern, and charging tax needs a registration number.
    /// </summary>
    public bool CanSave => CanEdit && (IsDirty || !IsConfigured) && !NeedsReview && !_saveUnconfirmed &&
        TaxRate is >= 0 and <= 100 && (!ChargeTax || !string.IsNullOrWhiteSpace(TaxNumber)) &&
        SalesPricing.ValidCurrencyLabel(CurrencyCode?.Trim());
    /// <summary>
    /// False when nothing is loaded or the revision is zero.
    /// </summary>
    public bool IsConfigured => _saved?.Revision > 0;
    public event Action? Changed;

    public async Task RefreshAsync(bool discard = false)
    {
        if (!CanView) { RefreshAccess(); return; }
        // The busy operation's finally block runs the queued refresh.
        if (IsBusy) { _refreshPending = true; return; }
        // Only a first load or a discard blocks editing; background refreshes leave the form
        // usable.
        var blockEditing = discard || _saved is null;
        var generation = ++_readGeneration;
        var scope = _session.Selected;
        if (blockEditing) IsBusy = true;
        try
        {
            var response = await _inventory.GetSettingsAsync(new() { OrganizationId = _organizationId });
            // Drops the result if a newer read or a save started, the selection changed or view
            // access was lost.
            if (generation != _readGeneration || scope != _session.Selected || !CanView) return;
            var data = response is { Success: true, Data: not null } ? response.Data : null;
            if (data is null) { ErrorMessage = response.ErrorMessage ?? "Inventory settings could not be loaded."; return; }
            var changedRemotely = _saved is not null && IsDirty;
            // Local edits over a newer server revision are kept and flagged for review, which
            // blocks saving until Use latest reloads.
            if (!discard && changedRemotely && data.Revision != _saved.Revision)
            {
                NeedsReview = true;
                _saveUnconfirmed = false;
                RefreshState();
                return;
            }
            // A successful read settles an unconfirmed save, so its review flag is cleared.
            if (_saveUnconfirmed) NeedsReview = false;
            _saveUnconfirmed = false;
            _saved = data;
            // With local edits on the same revision, only _saved is updated and the edits stay.
            if (discard || !changedRemotely)
            {
                _loading = true;
                LoadSettings(data);
                _loading = false;
                _baseline = Signature();
                NeedsReview = false;
            }
            RefreshState();
        }
        catch { if (generation == _readGeneration && scope == _session.Selected && CanView) ErrorMessage = "Inventory settings could not be loaded. Check the connection."; }
        finally
        {
            if (blockEditing)
            {
                IsBusy = false;
                // Only the call that set IsBusy runs the queued refresh.
                if (_refreshPending) { _refreshPending = false; await RefreshAsync(); }
            }
        }
    }

    [RelayCommand] Task UseLatestAsync() => RefreshAsync(true);

    [RelayCommand(CanExecute = nameof(CanSave))]
    async Task SaveAsync()
    {
        if (!CanSave) return;
        var scope = _session.Selected;
        // Invalidates background reads so they cannot overwrite the form during or after the save.
        _readGeneration++;
        IsBusy = true; ErrorMessage = StatusMessage = "";
        try
        {
            var request = new SaveInventorySettingsAction
            {
                OrganizationId = _organizationId, ExpectedRevision = _saved?.Revision ?? 0, CurrencyCode = CurrencyCode,
                DefaultTaxBasis = DisplayTaxBasis, Tax = TaxSettings
            };
            var response = await _inventory.SaveSettingsAsync(request);
            if (scope != _session.Selected || !CanView) return;
            var data = response is { Success: true, Data: not null } ? response.Data : null;
            if (data is null)
            {
                // Only error types reported as unconfirmed block later saves; review is required
                // either way.
                _saveUnconfirmed = InventorySaveOutcome.IsUnconfirmed(response.Error?.Type);
                ErrorMessage = response.ErrorMessage ?? "Settings were not saved.";
                NeedsReview = true;
                return;
            }
            _saved = data; CurrencyCode = data.CurrencyCode; NeedsReview = false; _baseline = Signature();
            StatusMessage = "Saved"; Changed?.Invoke();
        }
        catch
        {
            // An exception leaves the outcome unknown, so it is treated as unconfirmed.
            _saveUnconfirmed = true;
            NeedsReview = true;
            ErrorMessage = "The save could not be confirmed. Reconnect and review the saved settings.";
        }
        finally { IsBusy = false; RefreshState(); if (_refreshPending) { _refreshPending = false; await RefreshAsync(); } }
    }

    public void Discard()
    {
        if (IsBusy) return;
        if (_saved is not null) LoadSettings(_saved);
        _baseline = Signature();
        // Review stays required only while a save is unconfirmed.
        NeedsReview = _saveUnconfirmed;
        RefreshState();
    }
    void LoadSettings(InventorySettingsDto data)
    {
        CurrencyCode = data.CurrencyCode; ChargeTax = data.Tax.ChargeTax; TaxRate = data.Tax.Rate;
        TaxLabel = data.Tax.Label; TaxNumber = data.Tax.RegistrationNumber; DisplayTaxBasis = data.DefaultTaxBasis;
    }
    public void RefreshAccess()
    {
        // Losing access clears cached settings, so IsConfigured becomes false.
        if (!CanView) { _saved = null; CurrencyCode = ""; }
        RefreshState();
    }
    /// <summary>
    /// The derived flags are computed, so bindings and the save command are told to re-read them.
    /// </summary>
    void RefreshState() { foreach (var property in new[] { nameof(CanView), nameof(CanEdit), nameof(IsDirty), nameof(CanSave), nameof(IsConfigured) }) OnPropertyChanged(property); SaveCommand.NotifyCanExecuteChanged(); }
    /// <summary>
    /// Any edit clears the "Saved" status.
    /// </summary>
    partial void OnChargeTaxChanged(bool value) { StatusMessage = ""; RefreshState(); }
    partial void OnTaxRateChanged(decimal? value) { StatusMessage = ""; RefreshState(); }
    partial void OnTaxLabelChanged(string value) { StatusMessage = ""; RefreshState(); }
    partial void OnTaxNumberChanged(string value) { StatusMessage = ""; RefreshState(); }
    partial void OnCurrencyCodeChanged(string value) { StatusMessage = ""; RefreshState(); }
    partial void OnDisplayTaxBasisChanged(PriceTaxBasis value) { StatusMessage = ""; RefreshState(); }
    /// <summary>
    /// IsBusy feeds CanEdit and CanSave.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => RefreshState();
}
