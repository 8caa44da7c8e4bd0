using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Quotes.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Documents;
using JobTracker.Shared.Commands.Requests.Quotes;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Quotes;

namespace JobTracker.Client.Core.ViewModels.Quotes;

public sealed partial class QuoteEditorViewModel : SalesDocumentEditorViewModel
{
    private readonly IQuotesClientService _quotes;
    private readonly Func<Task> _onSaved;
    private readonly JobDto? _sourceJob;
    /// <summary>
    /// Idempotency key for writes. It stays the same until a write succeeds or the quote is
    /// reloaded, so a retry after an unconfirmed result is sent with the same id.
    /// </summary>
    private Guid _operationId = Guid.CreateVersion7();
    /// <summary>
    /// True while the outcome of the last write is unknown. It blocks editing, cancelling and every
    /// action until a reload shows the stored state.
    /// </summary>
    private bool _unconfirmed;
    
    private LiveRefresh? _liveRefresh;

    /// <summary>
    /// Created on first use. Live reloads run only while not busy and use preserveDraft, so unsaved
    /// edits are not overwritten.
    /// </summary>
    public Task RefreshLiveAsync() => (_liveRefresh ??= new LiveRefresh(() => !IsBusy, () => ReloadAsync(true), () =>
    {
        ErrorMessage = "Live quote updates could not be loaded.";
    })).RequestAsync();

    protected override void BusyChanged(bool value)
    {
        // A paused live refresh resumes once the editor is idle, except while customer creation is
        // still completing.
        if (!value && !CompletingCustomerCreation)
            _liveRefresh?.ResumeAsync();
    }
    /// <summary>
    /// Read generation. Each reload and each write increments it, so a reload that finishes after a
    /// newer reload or write discards its response.
    /// </summary>
    private int _read;

    public Guid QuoteId { get; }
    public QuoteDto? SavedQuote { get; private set; }
    
    /// <summary>
    /// An unsaved quote sends revision 0 as its expected revision.
    /// </summary>
    public long Revision => SavedQuote?.Revision ?? 0;

    public IReadOnlyList<QuoteStockSummaryViewModel> StockRequirements =>
        QuoteStockSummaryViewModel.ForStockedItems(SavedQuote?.StockRequirements ?? []);
    public bool HasStockRequirements => StockRequirements.Count > 0;
    public bool HasStockShortages => StockRequirements.Any(row => row.HasShortage);
    public string StockWarning => "Stock is short for this quote. See Stock requirements below.";

    public IReadOnlyList<QuoteJobDto> Jobs => SavedQuote?.Jobs ?? [];
    public IReadOnlyList<QuoteVersionDto> Versions => SavedQuote?.Versions ?? [];
    public bool HasIssuedVersions => Versions.Count > 0;
    public override bool IsSaved => SavedQuote is not null;
    protected override string DocumentName => "quote";
    public override DateTime? DocumentDate
    {
        // The typed date wins. Without one, view mode shows the stored UTC expiry as a local date,
        // and editing shows no date instead of the old expiry.
        get => ValidUntil
               ?? (IsEditing
                   ? null
                   : SavedQuote?.ExpiresUtc is { } expiry ? DateTime.SpecifyKind(expiry, DateTimeKind.Utc).ToLocalTime().Date : null);
        // Writes are ignored unless the editor is editable.
        set { if (CanEdit) ValidUntil = value; }
    }
    public override string DateLabel => "Valid until";
    public override string DateHint => "30 days after issue";
    protected override string ViewPermission => "quotes.view";

    [ObservableProperty]
    private QuoteVersionDto? _selectedVersion;

    [ObservableProperty] private DateTime? _validUntil;

    partial void OnValidUntilChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(DocumentDate));
        RefreshState();
    }

    protected override Guid? SavedCustomerId => SavedQuote?.CustomerId;
    protected override QuoteTotalsDto? StoredTotals => SavedQuote?.Totals;

    protected override Task ResumeRefreshAsync() =>
        _liveRefresh?.ResumeAsync() ?? Task.CompletedTask;

    public override QuoteDetailsDto BuildDetails()
    {
        return BuildDetails(new QuoteDetailsDto
        {
            ValidUntil = ValidUntil is { } validUntil
                ? DateOnly.FromDateTime(validUntil)
                : null
        });
    }
    
    public QuoteEditorViewModel(
        IQuotesClientService quotes,
        IInventoryClientService inventory,
        ICustomersClientService customers,
        OrganizationSessionStore session,
        Func<Task> onSaved,
        QuoteDto? quote = null,
        JobDto? sourceJob = null,
        CustomerDto? sourceCustomer = null,
        ConnectionAccessState? connection = null)
        : base(inventory, customers, session, connection)
    {
        _quotes = quotes;
        _onSaved = onSaved;
        _sourceJob = sourceJob;
        // A new quote gets its id on the client, so the first save and any retry target the same
        // quote.
        QuoteId = quote?.QuoteId ?? Guid.CreateVersion7();
        // Suppresses RefreshState while fields are filled. The baseline is taken afterwards, so
        // prefilled values do not count as unsaved changes.
        _loading = true;

        if (quote is not null)
        {
            Populate(quote);
        }
        else if (sourceJob is not null)
        {
            var contact = sourceJob.Details.Contact;
            Title = sourceJob.Details.Title;
            Description = sourceJob.Details.Description;
            RecipientName = contact.Name;
            Phone = contact.Phone ?? string.Empty;
            Email = contact.Email ?? string.Empty;
            PostalAddress.Load(contact.Address, contact.PostalAddressDetails);
            CustomerId = contact.CustomerId;
            ContactCustomerId = contact.ContactCustomerId;
        }
        else if (sourceCustomer is not null)
        {
            UseCustomer(sourceCustomer);
        }

        _loading = false;
        _baseline = Signature();
        RefreshState();
    }

    private void Populate(QuoteDto quote)
    {
        // Fields are loaded with notifications muted, and the baseline is re-taken before
        // unmuting, so IsDirty is false right after a load.
        _loading = true;
        SavedQuote = quote;
        var details = quote.Details;
        LoadFields(details, quote.CustomerId, quote.ContactCustomerId);
        ValidUntil = details.ValidUntil?.ToDateTime(TimeOnly.MinValue);
        // A loaded copy is the confirmed server state, so pending doubt and remote-change flags
        // are cleared and the editor returns to view mode.
        _unconfirmed = false;
        HasRemoteChanges = false;
        IsEditing = false;
        SelectedVersion = null;
        _baseline = Signature();
        _loading = false;
        RefreshState();
    }

    [RelayCommand(CanExecute = nameof(CanBeginEdit))]
    private void BeginEdit()
    {
        SuccessMessage = string.Empty;
        IsEditing = true;
        RefreshState();
    }

    public void CancelEditing()
    {
        // A cancel while a write is unconfirmed could show a state the server may already have
        // replaced, so it is ignored until a reload.
        if (IsBusy || _unconfirmed || SavedQuote is null) return;
        Populate(SavedQuote);
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task SaveAsync() => SaveQuoteAsync(false);

    public async Task<QuoteDto?> SaveQuoteAsync(bool issue)
    {
        // A clean saved draft that can be issued is issued directly, without re-sending its
        // unchanged details.
        if (issue && CanIssue) return await ChangeAsync(QuoteAction.Issue);
        if (issue ? !CanSaveIssued : !CanSave) return null;

        var details = BuildDetails();
        // Totals are validated locally first, so an invalid quote never reaches the server.
        if (!TryCalculate(details, out _, out var totalError, false))
        {
            ErrorMessage = totalError;
            return null;
        }

        // The source job is sent only on the first save, which links the new quote to it. The
        // local Windows time zone id is converted to IANA when possible.
        return await MutateAsync(() => _quotes.SaveAsync(new(){OrganizationId = OrganizationId, QuoteId = QuoteId, OperationId = _operationId, ExpectedRevision = Revision, Details = details, IssueOnSave = issue, CustomerId = CustomerId, ContactCustomerId = ContactCustomerId, SourceJobId = IsSaved ? null : _sourceJob?.JobId, ExpectedJobRevision = IsSaved ? null : _sourceJob?.Revision, TimeZoneId = TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out var ianaZoneId) ? ianaZoneId : TimeZoneInfo.Local.Id }));
    }

    [RelayCommand(CanExecute = nameof(CanIssue))]
    private Task IssueAsync() => ChangeAsync(QuoteAction.Issue);
    [RelayCommand(CanExecute = nameof(CanAccept))]
    private Task AcceptAsync() => ChangeAsync(QuoteAction.Accept);
    [RelayCommand(CanExecute = nameof(CanDecline))]
    private Task DeclineAsync() => ChangeAsync(QuoteAction.Decline);

    [RelayCommand(CanExecute = nameof(CanRevise))]
    private Task ReviseAsync() => ChangeAsync(QuoteAction.Revise);

        private async Task<QuoteDto?> ChangeAsync(QuoteAction action)
    {
        if (!CanAct)
            return null;

        var saved = await MutateAsync(() => _quotes.ChangeAsync(new()
        {
            OrganizationId = OrganizationId,
            QuoteId = QuoteId,
            ExpectedRevision = Revision,
            OperationId = _operationId,
            Action = action
        }), action switch
        {
            QuoteAction.Accept => "Customer acceptance recorded.",
            QuoteAction.Decline => "Quote marked declined.",
            QuoteAction.Issue => "Quote issued.",
            _ => "New revision ready to edit."
        });
        // Revise produces a new draft revision, which opens straight into editing unless the
        // result is unconfirmed.
        if (action == QuoteAction.Revise)
        {
            if (SavedQuote?.Status == QuoteStatus.Draft && !_unconfirmed) IsEditing = true;
        }

        RefreshState();
        return saved;
    }

    private async Task<QuoteDto?> MutateAsync(Func<Task<CommandResponse<QuoteDto>>> write, string successMessage = "Quote saved.")
    {
        // The selected organization session is captured, so a response that arrives after a switch
        // is dropped.
        var scope = _session.Selected;
        // Bumping the generation makes any reload still in flight discard its result.
        _read++;
        IsBusy = true;
        SuccessMessage = ErrorMessage = string.Empty;
        QuoteDto? updated = null;

        try
        {
            // Set before the call, so an exception or early return leaves the write treated as
            // unconfirmed.
            _unconfirmed = true;
            var response = await write();
            // Returning here keeps _unconfirmed true. That is intended, because the result is not
            // applied to this session.
            if (!ReferenceEquals(scope, _session.Selected) || !CanView) return null;

            var type = response.Error?.Type;
            // These error types mean the server may have applied the write. The editor stays
            // locked until a reload shows the result.
            _unconfirmed = type is ErrorType.ResponseUncertain or ErrorType.OperationPending or ErrorType.RequestTimeout;
            if (response is not { Success: true, Data: { } saved })
            {
                // A concurrency conflict also means the server copy differs, so the editor
                // requires a reload.
                HasRemoteChanges = _unconfirmed
                                   || response.Error?.Type == ErrorType.ConcurrencyConflict;
                ErrorMessage = response.ErrorMessage ?? "The quote was not saved.";
                return null;
            }

            Populate(saved);
            await LoadCustomerLabelsAsync();
            // A new key is taken only after a confirmed success, so the next write is not treated
            // as a repeat.
            _operationId = Guid.CreateVersion7();
            SuccessMessage = successMessage;
            updated = saved;
        }
        catch
        {
            if (CanView)
            {
                _unconfirmed = true;
                HasRemoteChanges = true;
                ErrorMessage = "This action could not be confirmed. Reload to check the saved quote before trying again.";
            }
        }
        finally
        {
            IsBusy = false;
            RefreshState();
        }

        // Notifications run after IsBusy is cleared. If the list refresh fails, the saved quote is
        // still reported as saved.
        if (updated is null) return null;
        Saved?.Invoke();
        try
        {
            await _onSaved();
        }
        catch
        {
            ErrorMessage = "The quote was saved, but the list could not refresh. Refresh the list to see it.";
        }

        return updated;
    }

    public async Task ReloadAsync(bool preserveDraft = false)
    {
        // A live refresh of a never-saved, confirmed draft has nothing to fetch.
        if (!CanView || IsBusy || preserveDraft && !IsSaved && !_unconfirmed) return;

        var read = ++_read;
        var scope = _session.Selected;
        IsBusy = true;

        try
        {
            var response = await _quotes.GetAsync(new(){OrganizationId = OrganizationId, QuoteId = QuoteId});
            // Stale if a newer reload or write started, or if the session changed meanwhile.
            if (read != _read || !ReferenceEquals(scope, _session.Selected) || !CanView) return;
            if (response is { Success: true, Data: { } quote })
            {
                // Same revision: only server-side extras such as versions, jobs and stock are
                // swapped in. Form fields and the selected version stay as they are.
                if (preserveDraft && quote.Revision == Revision && !_unconfirmed)
                {
                    var selected = SelectedVersion?.Version;
                    SavedQuote = quote;
                    OnPropertyChanged(nameof(Versions));
                    if (selected is not null)
                        SelectedVersion = quote.Versions.FirstOrDefault(version => version.Version == selected);
                }
                else if (preserveDraft && IsDirty)
                {
                    HasRemoteChanges = quote.Revision != Revision || _unconfirmed;
                }
                else
                {
                    // Otherwise the server copy replaces the form, and a fresh operation id
                    // starts.
                    Populate(quote);
                    await LoadCustomerLabelsAsync();
                    _operationId = Guid.CreateVersion7();
                    ErrorMessage = string.Empty;
                }
            }
            else if (IsSaved || response.Error?.Type != ErrorType.DocumentNotFound)
            {
                ErrorMessage = response.ErrorMessage ?? "The quote could not be loaded.";
            }
            else
            {
                _unconfirmed = false;
                HasRemoteChanges = false;
                ErrorMessage = "No saved quote was found. Your draft is ready to save.";
            }
        }
        catch
        {
            if (read == _read && CanView)
                ErrorMessage = "The quote could not be loaded. Your entries are retained.";
        }
        finally
        {
            // If a newer read has started, that read owns IsBusy and RefreshState, so this one
            // leaves both alone.
            if (read == _read)
            {
                IsBusy = false;
                RefreshState();
            }
        }
    }

    public Task SetJobLinkAsync(JobDto job, bool attach)
    {
        // Jobs from another organization or archived jobs are ignored without a call.
        if (!CanLinkJobs || job.OrganizationId != OrganizationId || job.IsArchived)
            return Task.CompletedTask;
        return MutateAsync(() => _quotes.SetJobAsync(new()
        {
            OrganizationId = OrganizationId, QuoteId = QuoteId, JobId = job.JobId,
            ExpectedQuoteRevision = Revision, ExpectedJobRevision = job.Revision, Attach = attach
        }), attach ? "Job linked." : "Job link removed.");
    }

    public event Action? Saved;
    public event Action? JobCreationRequested;
    public event Action? PrintRequested;

    [RelayCommand(CanExecute = nameof(CanCreateJob))]
    private void CreateJob() => JobCreationRequested?.Invoke();
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private void Print() => PrintRequested?.Invoke();

    /// <summary>
    /// Editing needs a confirmed, current copy. An unsaved quote checks create rights, and a saved
    /// one checks edit rights.
    /// </summary>
    public override bool CanEdit =>
        IsEditing && !IsBusy && !_unconfirmed && !HasRemoteChanges &&
        Write(IsSaved ? "quotes.edit" : "quotes.create");

    public bool CanSave => CanEdit && (IsDirty || !IsSaved);
    /// <summary>
    /// CanAct implies IsSaved, which is why the members below dereference SavedQuote with !.
    /// </summary>
    public bool CanAct => IsSaved && !IsEditing && !IsDirty && !IsBusy && !_unconfirmed
        && !HasRemoteChanges && _connection?.IsReadOnly != true && CanView;

    public bool CanViewJobs => Can("jobs.view");
    public bool CanLinkJobs => CanAct && CanViewJobs && Can("jobs.edit") && Can("quotes.link");
    public bool CanViewInvoices => Can("invoices.view");
    public bool CanBeginEdit => CanAct && SavedQuote!.Status == QuoteStatus.Draft && Can("quotes.edit");

    /// <summary>
    /// Allowed either while editing or on a clean draft that can be issued, and in both cases only
    /// with issue rights.
    /// </summary>
    public bool CanSaveIssued => (CanEdit || CanIssue) && Can("quotes.issue");
    public bool CanDeliver => CanSaveIssued && Can("quotes.print");
    public bool ShowSave => IsEditing || CanIssue;

    public bool CanCancelEdits => IsEditing && IsSaved;

    public bool CanInvoice =>
        CanAct && HasIssuedVersions && Can("invoices.issue")
        && Can("invoices.create") && Can("invoices.link") && CanViewInvoices;

    public bool CanIssue => CanAct && SavedQuote!.Status == QuoteStatus.Draft && Can("quotes.issue");
    public bool CanAccept => CanAct && SavedQuote!.Status == QuoteStatus.Issued && Can("quotes.accept");
    /// <summary>
    /// Accept and decline share the same preconditions.
    /// </summary>
    public bool CanDecline => CanAccept;
    public string DeclineDisplay => SavedQuote?.DeclineReason ?? string.Empty;
    public bool CanRevise => CanAct && SavedQuote!.Status != QuoteStatus.Draft && Can("quotes.edit");
    public bool CanPrint => CanAct && Can("quotes.print");
    public bool CanCreateJob => CanAct && Can("quotes.link") && Can("jobs.view") && Can("jobs.create");

    /// <summary>
    /// A customer can be created while choosing one during editing, or on a saved quote in view
    /// mode when linking is allowed.
    /// </summary>
    public override bool CanCreateCustomer =>
        !CustomerId.HasValue && Can("customers.create")
        && (CanChooseCustomer || CanAct && Can("quotes.link") && Can("customers.view"));

    public override bool CanChooseCustomer => CanEdit && Can("customers.view") && (!IsSaved || Can("quotes.link"));

    public override bool CanUnlinkCustomer =>
        CanEdit && (!IsSaved || Can("quotes.link"));

    public string Heading => IsSaved
        ? $"{SavedQuote!.QuoteReference} · revision {SavedQuote.Version}"
        : "Create quote";

    public string StateDisplay => SavedQuote?.Status.ToString() ?? "New draft";
    public bool HasAcceptance => SavedQuote?.AcceptedUtc is not null;
    public bool HasDecline => !string.IsNullOrEmpty(SavedQuote?.DeclineReason);

    public string AcceptanceDisplay => SavedQuote?.AcceptedUtc is { } accepted
        ? $"Acceptance recorded by {SavedQuote.AcceptedByName} on {DateTime.SpecifyKind(accepted, DateTimeKind.Utc).ToLocalTime():g}."
        : string.Empty;

    public override void RefreshState()
    {
        // Skipped during loading. The constructor and Populate call it once the fields are
        // consistent.
        if (_loading) return;
        base.RefreshState();
        foreach (var name in new[] { nameof(CanSaveIssued), nameof(CanDeliver), nameof(CanCancelEdits), nameof(ShowSave), nameof(CanInvoice), nameof(CanSave), nameof(CanAct), nameof(CanViewJobs), nameof(CanLinkJobs), nameof(CanViewInvoices), nameof(CanBeginEdit), nameof(CanIssue), nameof(CanAccept), nameof(CanDecline), nameof(DocumentDate), nameof(DeclineDisplay), nameof(CanRevise), nameof(CanPrint), nameof(CanCreateJob), nameof(HasIssuedVersions), nameof(Heading), nameof(StateDisplay), nameof(StockRequirements), nameof(HasStockRequirements), nameof(HasStockShortages), nameof(StockWarning), nameof(AcceptanceDisplay), nameof(HasAcceptance), nameof(HasDecline), nameof(Jobs), nameof(Versions) })
            OnPropertyChanged(name);
        SaveCommand.NotifyCanExecuteChanged(); BeginEditCommand.NotifyCanExecuteChanged();
        IssueCommand.NotifyCanExecuteChanged(); AcceptCommand.NotifyCanExecuteChanged(); DeclineCommand.NotifyCanExecuteChanged(); ReviseCommand.NotifyCanExecuteChanged(); CreateJobCommand.NotifyCanExecuteChanged();
        PrintCommand.NotifyCanExecuteChanged();
    }
}
