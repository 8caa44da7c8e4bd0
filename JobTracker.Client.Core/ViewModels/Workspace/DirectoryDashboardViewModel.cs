/*
 * Builds the directory dashboard from sections of count tiles for customers, quotes and invoices.
 * Each section is shown only when the selected organisation grants the matching view permission.
 * RefreshAccess rebuilds the visible list and, when it changes, blanks the counts and asks
 * LiveRefresh for a reload. LoadAsync fetches the counts and Apply writes them into the tile
 * objects, which are shared across rebuilds. Opening a tile raises DirectoryRequested with the
 * directory and a filter number.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TELRATRONet.Base.Client.Interfaces;
using System.Linq;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Commands.Requests.Organizations;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Enums.Quotes;

namespace JobTracker.Client.Core.ViewModels.Workspace;

public sealed partial class DirectoryDashboardViewModel : ObservableObject
{
    private readonly IConnectionService _connection;
    private readonly OrganizationSessionStore _session;
    private readonly Guid _org;
    private readonly LiveRefresh _refresh;
    private readonly DirectoryCountsSection _customers;
    private readonly DirectoryCountsSection _quotes;
    private readonly DirectoryCountsSection _invoices;
    private int _version;

    public event Action<DashboardDirectory, int>? DirectoryRequested;

    [ObservableProperty] private IReadOnlyList<DirectoryCountsSection> _sections = [];
    [ObservableProperty] private string _errorMessage = string.Empty;

    public DirectoryDashboardViewModel(OrganizationSessionStore session, IConnectionService connection)
    {
        _session = session;
        // The organisation is fixed at construction, or Guid.Empty if none is selected. If the
        // selection later moves elsewhere, every Visible check fails.
        _org = session.Selected?.OrganizationId ?? Guid.Empty;
        _connection = connection;
        // LiveRefresh receives a check that some section is visible, the loader, and a failure
        // callback that blanks every count and shows a retry message.
        _refresh = new(() => Sections.Count > 0, LoadAsync, () => Apply(null, "Could not load directory counts. Try again."));
        _customers = new DirectoryCountsSection("Customers",
        [
            Tile(DashboardDirectory.Customers, 0, "Active"),
            Tile(DashboardDirectory.Customers, 1, "Archived")
        ]);
        // Each quote tile's filter is its status value plus one, so a status with value 2 opens
        // with filter 3. Only Issued is relabelled and highlighted.
        _quotes = new DirectoryCountsSection("Quotes", [.. Enum.GetValues<QuoteStatus>()
            .Select(status => Tile(DashboardDirectory.Quotes,
                (int)status + 1,
                status == QuoteStatus.Issued ? "Awaiting acceptance" : status.ToString(),
                status == QuoteStatus.Issued))]);
        _invoices = new DirectoryCountsSection("Invoices", [.. Enum.GetValues<InvoiceStatus>()
            .Select(status => Tile(DashboardDirectory.Invoices,
                (int)status + 1,
                status switch
                {
                    InvoiceStatus.PartlyPaid => "Partly paid",
                    InvoiceStatus.Paid => "Fully paid",
                    _ => status.ToString()
                },
                status is InvoiceStatus.Unpaid or InvoiceStatus.PartlyPaid))]);
        RefreshAccess();
    }

    /// <summary>
    /// Needs the current selection to still be this dashboard's organisation and its snapshot to
    /// grant the permission. A null snapshot counts as no access.
    /// </summary>
    private bool Visible(DashboardDirectory section) =>
        _session.Selected is { } scope
        && scope.OrganizationId == _org
        && scope.PermissionSnapshot?.Can(section switch
        {
            DashboardDirectory.Quotes => "quotes.view",
            DashboardDirectory.Invoices => "invoices.view",
            _ => "customers.view"
        }) == true;

    public void RefreshAccess()
    {
        var list = new List<DirectoryCountsSection>();
        if (Visible(DashboardDirectory.Customers)) list.Add(_customers);
        if (Visible(DashboardDirectory.Quotes)) list.Add(_quotes);
        if (Visible(DashboardDirectory.Invoices)) list.Add(_invoices);
        // The same three section instances are reused, so an unchanged permission set compares
        // equal and returns early without a reload.
        if (Sections.SequenceEqual(list)) return;
        // Bumping the version makes any in-flight load discard its result. Apply(null, ...) then
        // clears old numbers while the new load runs.
        _version++;
        Sections = list;
        Apply(null, string.Empty);
        _ = RefreshLiveAsync();
    }

    [RelayCommand]
    public Task RefreshLiveAsync() => _refresh.RequestAsync();

    private async Task LoadAsync()
    {
        var scope = _session.Selected;
        var version = _version;
        var response = await _connection.SendRequestAsync(new GetDirectoryDashboardRequest { OrganizationId = _org });
        // Drops the response if the selected scope object was replaced or the sections changed
        // during the await. A response for another organisation falls to the error branch.
        if (!ReferenceEquals(scope, _session.Selected) || version != _version) return;
        if (response is { Success: true, Data: { } data } && data.OrganizationId == _org)
            Apply(data, string.Empty);
        else
            Apply(null, response?.ErrorMessage ?? "Directory counts are unavailable.");
    }

    private void Apply(DirectoryDashboardDto? data, string error)
    {
        ErrorMessage = error;
        _customers.Tiles[0].Count = data?.ActiveCustomers;
        _customers.Tiles[1].Count = data?.ArchivedCustomers;
        // Tiles are indexed by each status's numeric value, so each value must equal its position
        // in Enum.GetValues order. A null Quotes map leaves every quote count null.
        foreach (var status in Enum.GetValues<QuoteStatus>())
            _quotes.Tiles[(int)status].Count = data?.Quotes?.GetValueOrDefault(status);
        foreach (var status in Enum.GetValues<InvoiceStatus>())
            _invoices.Tiles[(int)status].Count = data?.Invoices?.GetValueOrDefault(status);
    }

    private DashboardCountViewModel Tile(
        DashboardDirectory directory,
        int filter,
        string label,
        bool highlight = false) => new(
        label,
        () =>
        {
            // Visibility is rechecked on click, so a tile does nothing once its permission or
            // organisation no longer applies.
            if (Visible(directory))
                DirectoryRequested?.Invoke(directory, filter);
        },
        highlight);
}
