/*
 * Drives the inventory dashboard for the organization selected at construction. A LiveRefresh is
 * given CanView as its guard, LoadAsync as its loader and a clear-with-error callback. Loaded
 * counts fill the low-stock and out-of-stock tiles and the accepted-work shortage list. The tiles
 * and ViewAll raise InventoryRequested with a stock filter, but only while CanView holds.
 * RefreshAccess bumps an access version when called, so a load still in flight drops its result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Workspace;
using JobTracker.Shared.Commands.Requests.Inventory;
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.Enums.Inventory;

namespace JobTracker.Client.Core.ViewModels.Inventory;

/// <summary>Loads inventory KPIs and opens the matching filtered inventory view.</summary>
public sealed partial class InventoryDashboardViewModel : ObservableObject
{
    private const string LoadError = "Stock counts could not be loaded. Check the connection and try again.";
    private readonly OrganizationSessionStore _session;
    private readonly IInventoryClientService _inventory;
    private readonly Guid _organizationId;
    private readonly LiveRefresh _refresh;
    /// <summary>
    /// Incremented by RefreshAccess; LoadAsync compares it before and after its await to discard
    /// responses that arrive after an access change.
    /// </summary>
    private int _accessVersion;

    public InventoryDashboardViewModel(OrganizationSessionStore session, IInventoryClientService inventory)
    {
        _session = session;
        _inventory = inventory;
        // Pins this instance to the organization selected now; CanView turns false if the session
        // later selects a different one.
        _organizationId = session.Selected?.OrganizationId ?? Guid.Empty;
        _refresh = new LiveRefresh(() => CanView, LoadAsync, () => Clear(LoadError));
        LowStock = new("Low stock", () => Open(InventoryStockFilter.LowStock), highlight: true);
        OutOfStock = new("Out of stock", () => Open(InventoryStockFilter.OutOfStock), highlight: true);
        Tiles = [LowStock, OutOfStock];
    }

    public bool CanView => _session.Selected is { } organization && organization.OrganizationId == _organizationId
        && organization.PermissionSnapshot?.Can("inventory.view") == true;

    public event Action<InventoryStockFilter>? InventoryRequested;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAcceptedShortages))]
    [NotifyPropertyChangedFor(nameof(ShortagesLimit))]
    private long _acceptedWorkShortages;

    public bool HasAcceptedShortages => AcceptedWorkShortages > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShortagesLimit))]
    private IReadOnlyList<Quotes.QuoteStockSummaryViewModel> _shortages = [];

    /// <summary>
    /// Empty when every accepted shortage is listed; with 12 accepted and 5 loaded it reads
    /// "Showing 5 of 12 items".
    /// </summary>
    public string ShortagesLimit => AcceptedWorkShortages <= Shortages.Count ? string.Empty
        : $"Showing {Shortages.Count} of {AcceptedWorkShortages} items";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public DashboardCountViewModel LowStock { get; }

    public DashboardCountViewModel OutOfStock { get; }

    public IReadOnlyList<DashboardCountViewModel> Tiles { get; }

    [RelayCommand]
    private Task RetryAsync() => RefreshLiveAsync();

    [RelayCommand(CanExecute = nameof(CanView))]
    private void ViewAll() => Open(InventoryStockFilter.All);

    public Task RefreshLiveAsync() => _refresh.RequestAsync();

    public void RefreshAccess()
    {
        _accessVersion++;
        OnPropertyChanged(nameof(CanView));
        ViewAllCommand.NotifyCanExecuteChanged();
        // Losing inventory.view clears the tiles and shortages with no error message; losing
        // quotes.view clears only the shortage data.
        if (!CanView) Clear(string.Empty);
        if (_session.Selected?.PermissionSnapshot?.Can("quotes.view") != true)
        {
            AcceptedWorkShortages = 0;
            Shortages = [];
        }
    }

    private void Open(InventoryStockFilter filter)
    {
        if (CanView) InventoryRequested?.Invoke(filter);
    }

    private async Task LoadAsync()
    {
        var scope = _session.Selected;
        var version = _accessVersion;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var response = await _inventory.GetDashboardAsync(new GetInventoryDashboardRequest
            {
                OrganizationId = _organizationId,
            });
            // The result is dropped if, while the request was pending, the selected organization
            // object was replaced, RefreshAccess ran, or viewing stopped being allowed.
            if (!ReferenceEquals(scope, _session.Selected) || version != _accessVersion || !CanView) return;
            if (response?.Success != true || response.Data is null)
            {
                Clear(response?.ErrorMessage ?? LoadError);
                return;
            }
            LowStock.Count = response.Data.LowStock;
            OutOfStock.Count = response.Data.OutOfStock;
            AcceptedWorkShortages = response.Data.AcceptedWorkShortages;
            Shortages = response.Data.Shortages.Select(Quotes.QuoteStockSummaryViewModel.FromDashboard).ToArray();
        }
        catch
        {
            // Any exception is swallowed; the generic error is shown only if the same scope and
            // access version are still current.
            if (ReferenceEquals(scope, _session.Selected) && version == _accessVersion && CanView) Clear(LoadError);
        }
        finally { IsBusy = false; }
    }

    private void Clear(string error)
    {
        // Counts are set to null rather than zero after a failure or a loss of access.
        LowStock.Count = OutOfStock.Count = null;
        AcceptedWorkShortages = 0;
        Shortages = [];
        ErrorMessage = error;
    }
}
