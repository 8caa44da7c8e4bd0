/*
 * Backs a paged, permission-gated list of one organization's invoices, shown as the full list, as
 * the invoices linked to a job or quote (Source), or as a picker of invoices not yet linked.
 * SetContext and RefreshAccess set the mode and re-evaluate the computed Can* flags, which depend
 * on the session's permission snapshot. ReadPageAsync builds the server query from the paging,
 * search, status and sort state and fills Items. The _request counter is shared by every step that
 * changes context, so any older load that finishes late is thrown away.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CyvaTia.Security.Permissions;
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Documents;
using JobTracker.Shared.Commands.Requests.Invoices;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Invoices;
namespace JobTracker.Client.Core.ViewModels.Invoices;

public sealed partial class InvoiceListViewModel : DocumentListViewModel<InvoiceListColumn, InvoiceListPreferencesDto>
{
    private readonly IInvoicesClientService _invoices;
    private readonly OrganizationSessionStore _session;
    private readonly ConnectionAccessState _connection;
    /// <summary>
    /// _request is a generation number: any bump makes an in-flight load's captured value stale.
    /// _page starts at 1, _more mirrors the server's HasMore, and _parentAllowsWrite comes from
    /// SetContext.
    /// </summary>
    private int _request, _page; private bool _more, _parentAllowsWrite;
    [ObservableProperty] private InvoiceSummaryDto? _selected;
    [ObservableProperty] private string _errorMessage;
    [ObservableProperty] private bool _isLoading, _isWorking;
    public InvoiceListViewModel(IInvoicesClientService invoices, OrganizationSessionStore session, ConnectionAccessState connection)
    {
        _invoices = invoices; _session = session; _connection = connection; _page = 1; _parentAllowsWrite = true;
        OrganizationId = _session.Selected?.OrganizationId ?? Guid.Empty;
        StatusOptions = ["All statuses", "Draft", "Unpaid", "Partly paid", "Paid", "Void"];
        Items = new(i => i.InvoiceId);
        _errorMessage = string.Empty;
    }
    public Guid OrganizationId { get; }
    public InvoiceSource? Source { get; private set; }
    public bool IsRelated { get; private set; }
    public bool IsPicker { get; private set; }
    /// <summary>
    /// Every permission is false once the session has switched to another organization, or when
    /// there is no permission snapshot.
    /// </summary>
    private bool Can(string key) => _session.Selected?.OrganizationId == OrganizationId && (_session.Selected.PermissionSnapshot?.Can(key) ?? false);
    /// <summary>
    /// Related lists also need the source record to be in this organization and view rights on its
    /// parent: jobs.view for a job, quotes.view otherwise.
    /// </summary>
    public bool CanView => Can("invoices.view") && (!IsRelated || (Source?.OrganizationId == OrganizationId
        && Can(Source.Kind == InvoiceLinkKind.Job ? "jobs.view" : "quotes.view")));
    public bool HasSelection => CanView && !IsWorking && !IsLoading && Selected is not null;
    public bool CanPreview => HasSelection && Can("invoices.print");
    public bool ShowEmpty => CanView && !IsLoading && Items.Count == 0 && string.IsNullOrEmpty(ErrorMessage);
    public string EmptyMessage => IsPicker ? "No matching invoices available to link." : IsRelated ? "No matching linked invoices." : "No matching invoices.";
    /// <summary>
    /// Creating needs both create and issue rights, plus link rights in related mode. The picker
    /// never creates.
    /// </summary>
    public bool CanCreate => !IsPicker && CanView && _parentAllowsWrite && !_connection.IsReadOnly && !IsWorking && Can("invoices.create") && Can("invoices.issue") && (!IsRelated || Can("invoices.link"));
    public bool CanAttach => !IsPicker && IsRelated && CanView && _parentAllowsWrite && !_connection.IsReadOnly && !IsWorking && Can("invoices.link");
    /// <summary>
    /// Final eligibility is left to InvoiceRules, using the status, whether a quote version is
    /// linked, and payment history.
    /// </summary>
    public bool CanDetach => CanAttach && HasSelection && Selected is { } i && InvoiceRules.CanDetach(i.Status, i.LinkedQuoteVersion is not null, i.HasPaymentHistory);
    public bool CanPrevious => !IsLoading && _page > 1; public bool CanNext => !IsLoading && _more; public string PageDisplay => $"Page {_page}";
    public override IReadOnlyList<string> StatusOptions { get; } public WorkspaceRows<InvoiceSummaryDto, Guid> Items { get; }
    public void SetContext(bool related, InvoiceSource? source, bool allowWrite, bool picker = false)
    {
        // Sources are compared by record id and kind, not by reference. A change to allowWrite
        // alone is not a context change.
        bool changed = IsRelated != related || Source?.RecordId != source?.RecordId || Source?.Kind != source?.Kind || IsPicker != picker;
        // A real change drops any running load and clears the rows, but nothing here starts a new
        // load.
        IsRelated = related; Source = source; IsPicker = picker; _parentAllowsWrite = allowWrite; if (changed) { _request++; IsLoading = false; _page = 1; ClearRows(); }
        RefreshAccess();
    }
    public void RefreshAccess()
    {
        // When view rights are lost, rows are cleared and any pending load is dropped, so data
        // that may no longer be permitted is not kept.
        if (!CanView) { _request++; IsLoading = false; ClearRows(); }
        // These are computed getters, so the bindings only update when notified here.
        foreach (var n in new[] { nameof(CanView), nameof(CanCreate), nameof(CanAttach), nameof(CanDetach), nameof(IsPicker), nameof(HasSelection), nameof(CanPreview), nameof(ShowEmpty), nameof(EmptyMessage), nameof(IsRelated), nameof(CanPrevious), nameof(CanNext), nameof(PageDisplay) }) OnPropertyChanged(n);
    }
    private void ClearRows() { Items.Clear(); Selected = null; _more = false; }
    protected override void ResetFilter() { _request++; _page = 1; Selected = null; }
    private Task ReloadFirstPageAsync() { _page = 1; return RefreshAsync(); }
    /// <summary>
    /// Only the sign of offset counts. For example, -3 on page 4 moves to page 3.
    /// </summary>
    public Task MoveAsync(int offset) { if (offset < 0 ? !CanPrevious : !CanNext) return Task.CompletedTask; _page += Math.Sign(offset); return ReloadAsync(); }
    public Task ReloadAsync() => RefreshAsync();
    protected override async Task ReadPageAsync(CancellationToken ct)
    {
        // The token and session object are captured so that ScopeOk can detect, after each await,
        // a newer load, a different organization or lost access.
        int request = ++_request; var scope = _session.Selected;
        bool ScopeOk() => request == _request && ReferenceEquals(scope, _session.Selected) && CanView;
        if (!CanView) { ClearRows(); IsLoading = false; return; }
        IsLoading = true;
        try { await Preferences.LoadAsync(); if (!ScopeOk()) return;
        // One checked status goes in Status. All checked, or exactly one, leaves Statuses null;
        // for example, Draft and Paid checked sends [Draft, Paid].
        var result = await _invoices.GetPageAsync(new GetInvoicesRequest { OrganizationId = OrganizationId, Page = _page, Search = Search,
            SortBy = Layout.SortBy, SortDescending = Layout.SortDescending, ExcludeLinked = IsPicker,
            Status = Statuses.Count == 1 ? (InvoiceStatus)Statuses.Values[0] : null,
            Statuses = Statuses.AllChecked || Statuses.Count == 1 ? null : Statuses.Values.Select(i => (InvoiceStatus)i).ToArray(),
            JobId = Source is { Kind: InvoiceLinkKind.Job } ? Source.RecordId : null,
            QuoteId = Source is { Kind: InvoiceLinkKind.Quote } ? Source.RecordId : null }, ct);
        if (!ScopeOk()) return;
        // A failure reply shows the server's message or a default, and empties the list.
        if (result is null || !result.Success || result.Data is not { } page) { ErrorMessage = result!.ErrorMessage ?? "Could not load invoices."; ClearRows(); return; }
        var previous = Selected?.InvoiceId;
        // The query's page, search, status key and sort are passed alongside the new rows.
        Items.Refresh(page.Items, (_page, Search, Statuses.Key, Layout.SortBy, Layout.SortDescending));
        // The selection survives only if the same invoice is on the new page; otherwise it becomes
        // null.
        Selected = Items.FirstOrDefault(i => i.InvoiceId == previous);
        // Cancellation is swallowed only when this token asked for it. The finally block clears
        // IsLoading only if no newer load has started, so a newer load's indicator is left on.
        _more = page.HasMore; ErrorMessage = string.Empty; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch { if(ScopeOk()){ClearRows();ErrorMessage="Unable to load billing records. Refresh to try again.";} } finally { if (request == _request) { IsLoading = false; RefreshAccess(); } }
    }
    public async Task SetLinkAsync(InvoiceSummaryDto invoice, bool attach)
    {
        // Detaching also requires the invoice to be the current selection and to pass CanDetach.
        if (!CanAttach || Source is not { } source || invoice.OrganizationId != OrganizationId || invoice.Status == InvoiceStatus.Void || (!attach && (Selected?.InvoiceId != invoice.InvoiceId || !CanDetach))) return;
        // ExpectedRevision lets the server refuse changes based on an outdated copy. A fresh
        // time-ordered OperationId is made for each attempt.
        IsWorking = true; try { var result = await _invoices.SetLinkAsync(new SetInvoiceLinkAction { OrganizationId = OrganizationId, InvoiceId = invoice.InvoiceId, ExpectedRevision = invoice.Revision, OperationId = Guid.CreateVersion7(), RecordId = source.RecordId, Kind = source.Kind, Attach = attach });
        // The list reloads before the result is checked, so it shows the server's state whether or
        // not the change succeeded.
        await ReloadAsync(); if (!result.Success) ErrorMessage = result.ErrorMessage ?? "The invoice link could not be confirmed."; }
        catch { ErrorMessage = "The link could not be confirmed. Refresh to check."; } finally { IsWorking = false; }
    }
    /// <summary>
    /// Layout changes return to page 1.
    /// </summary>
    protected override bool CanCustomize => CanView && _connection?.IsReadOnly != true; protected override Task RefreshLayoutPageAsync() => ReloadFirstPageAsync();
    /// <summary>
    /// Load and save calls are bound to this organization; the save sends the expected prior
    /// preferences, and values must pass IsValid.
    /// </summary>
    protected override SavedListPreferences<InvoiceListPreferencesDto> CreatePreferences() =>
        new(() => _invoices.GetListPreferencesAsync(new GetInvoiceListPreferencesRequest { OrganizationId = OrganizationId }), (value, expected) =>
            _invoices.SaveListPreferencesAsync(new SaveInvoiceListPreferencesAction { OrganizationId = OrganizationId, Preferences = value, ExpectedPreferences = expected }),
            value => value.IsValid(), () => _session.Selected, RefreshLayoutPageAsync);
    /// <summary>
    /// Selection changes affect HasSelection, CanPreview and CanDetach.
    /// </summary>
    partial void OnSelectedChanged(InvoiceSummaryDto? value) { OnPropertyChanged(nameof(HasSelection)); OnPropertyChanged(nameof(CanPreview)); OnPropertyChanged(nameof(CanDetach)); }
    /// <summary>
    /// Loading changes affect HasSelection, CanPreview and CanDetach.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) { OnPropertyChanged(nameof(HasSelection)); OnPropertyChanged(nameof(CanPreview)); OnPropertyChanged(nameof(CanDetach)); }
    /// <summary>
    /// Most Can* flags depend on IsWorking, so all of them are refreshed.
    /// </summary>
    partial void OnIsWorkingChanged(bool value) => RefreshAccess();
}
