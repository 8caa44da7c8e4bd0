/*
 * Runs an invoice editor that holds either an unsaved draft, built from a reviewed source preview,
 * or an invoice returned by the server. It exposes permission- and state-gated flags for the view
 * to bind to. Every write goes from SaveAsync, ChangeAsync or SetLinkAsync into MutateAsync, which
 * sends the expected revision and an operation id and then repopulates from the returned invoice.
 * Populate and ReviewSource raise _loading so that RefreshState stays silent while fields and the
 * baseline signature reload, then notify every derived property at once. Payment corrections take
 * two steps: BeginCorrection stages an action and receipt, and ChangeAsync sends it. ReloadAsync,
 * driven by the live refresher, either replaces local state or only flags remote changes while
 * unsaved entries exist.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Documents;
using JobTracker.Shared.Commands.Requests.Invoices;
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.Enums.Invoices;
using JobTracker.Shared.Invoices;
using JobTracker.Client.Core.Services.Networking;

namespace JobTracker.Client.Core.ViewModels.Invoices;

public sealed partial class InvoiceEditorViewModel : SalesDocumentEditorViewModel
{
    private readonly IInvoicesClientService _invoices;
    /// <summary>
    /// Jobs and quotes attached before the invoice exists; they are sent as References on the first
    /// save and stop appearing in Links once SavedInvoice is set.
    /// </summary>
    private readonly List<InvoiceLinkDto> _references = [];
    /// <summary>
    /// Fixed for the life of the editor, so every attempt to create this invoice carries the same
    /// operation id, while saves of an existing invoice get a fresh id each time.
    /// </summary>
    private readonly Guid _creationOperation = Guid.CreateVersion7();
    private readonly LiveRefresh _refresh;
    /// <summary>
    /// Server-computed draft from ReviewSource; until the first save it supplies the acceptance
    /// requirement, the quote-source check, preview links and the source fingerprint.
    /// </summary>
    private InvoiceDto? _preview;
    /// <summary>
    /// Origin kept by ReviewSource with the preview's CompletionId copied in; sent as Source on
    /// save.
    /// </summary>
    private InvoiceOriginDto? _source;

    [ObservableProperty] private DateTime? _dueDate;
    [ObservableProperty] private decimal? _paymentAmount;
    [ObservableProperty] private DateTime? _paymentDate = DateTime.Today;
    [ObservableProperty] private string _paymentReference = string.Empty;
    [ObservableProperty] private string _correctionReason = string.Empty;
    [ObservableProperty] private InvoicePaymentDto? _selectedPayment;

    public InvoiceEditorViewModel(IInvoicesClientService invoices, IInventoryClientService inventory,
        ICustomersClientService customers, OrganizationSessionStore session, ConnectionAccessState connection,
        InvoiceDto? invoice = null) : base(inventory, customers, session, connection)
    {
        _invoices = invoices;
        // The id is chosen here for a new draft, so the first save creates the invoice under this
        // client-generated id and later reloads can look it up.
        InvoiceId = invoice?.InvoiceId ?? Guid.CreateVersion7();
        // The refresher is gated on the editor not being busy, and reloads with preserveDraft set
        // so that live updates never overwrite unsaved entries.
        _refresh = new(() => !IsBusy, () => ReloadAsync(true),
            () => ErrorMessage = "Invoice updates could not be loaded.");

        if (invoice is not null)
        {
            // Populate sets the baseline and refreshes state itself, so the draft-only setup below
            // is skipped.
            Populate(invoice);
            return;
        }

        // For a new draft, clear the loading flag and record the current field signature as the
        // baseline before raising state.
        _loading = false;
        _baseline = Signature();
        RefreshState();
    }

    public Guid InvoiceId { get; }
    public InvoiceDto? SavedInvoice { get; private set; }

    /// <summary>
    /// Only meaningful before the first save; once saved, acceptance is no longer asked for.
    /// </summary>
    public bool RequiresAcceptance =>
        !IsSaved && (_preview?.RequiresAcceptance ?? false);

    /// <summary>
    /// Finishing means issuing: an unsaved draft also needs create rights, while a saved invoice
    /// must still be a Draft.
    /// </summary>
    public bool CanFinish =>
        !IsBusy && !HasRemoteChanges &&
        Write("invoices.issue") &&
        (IsSaved ? SavedInvoice?.Status == InvoiceStatus.Draft : Write("invoices.create"));

    public bool CanSaveOutput => CanFinish && CanOutput;
    public bool CanOutput => Can("invoices.print");
    public bool ShowSave => IsEditing || CanIssue;
    public bool CanCancelEdits => IsEditing && IsSaved;
    public IReadOnlyList<InvoiceLinkDto> PendingJobs => [.. Links.Where(link => link.Kind == InvoiceLinkKind.Job)];
    public IReadOnlyList<InvoiceLinkDto> PendingQuotes => [.. Links.Where(link => link.Kind == InvoiceLinkKind.Quote)];
    private long Revision => SavedInvoice?.Revision ?? 0;
    protected override string? RecordedCustomerName => SavedInvoice?.CustomerName;
    protected override bool HasSourcePrices => QuoteSourced;
    public override string FinalHeading => "Balance owing";
    public override decimal AmountPaid => SavedInvoice?.Paid ?? 0;
    /// <summary>
    /// Once issued, shows the server's remaining balance; before that, the locally computed total.
    /// </summary>
    public override decimal FinalAmount => SavedInvoice is { IssueDate: not null } saved ? saved.Balance : Totals.Total;
    protected override string DocumentName => "invoice";
    protected override string ViewPermission => "invoices.view";
    protected override Guid? SavedCustomerId => SavedInvoice?.CustomerId;
    protected override JobTracker.Shared.DTOs.Quotes.QuoteTotalsDto? StoredTotals => SavedInvoice?.Totals;

    /// <summary>
    /// Folds the due date and the locally added reference ids into the signature, so changing
    /// either differs from the baseline.
    /// </summary>
    protected override string ExtraSignature => $"{DueDate:yyyyMMdd}|{string.Join(',', _references.Select(link => link.RecordId))}";
    
    public override string DateLabel => "Payment due";
    public override string DateHint => "14 days after issue";

    public override DateTime? DocumentDate
    {
        get => DueDate;
        set => DueDate = value;
    }
    public override bool IsSaved => SavedInvoice is not null;
    /// <summary>
    /// Quote-sourced invoices are never editable here, whatever the user's rights.
    /// </summary>
    public override bool CanEdit => !QuoteSourced && IsEditing && !IsBusy && !HasRemoteChanges && Write(IsSaved ? "invoices.edit" : "invoices.create");
    public override bool CanChooseCustomer => CanEdit && Can("customers.view");
    public override bool CanUnlinkCustomer => CanEdit;
    public override bool CanCreateCustomer => !HasCustomerLink && CanChooseCustomer && Can("customers.create");
    public event Action? Deleted;
    public bool QuoteSourced
    {
        get
        {
            // The saved invoice takes precedence; the preview is only consulted before the first
            // save.
            var document = SavedInvoice ?? _preview;
            return document?.HasQuoteSource == true || document?.CompletionId is not null;
        }
    }
    public bool CanSetIssueDetails => CanEdit || CanFinish;
    public override bool CanEditDocumentDate => CanSetIssueDetails;
    public bool CanDelete => CanAct && InvoiceRules.CanDelete(HasPayments) && Can("invoices.delete");
    /// <summary>
    /// Gate shared by every action on a saved invoice: not deleted, idle, not editing, no
    /// unresolved remote change, and write access to the view permission.
    /// </summary>
    public bool CanAct => IsSaved && SavedInvoice?.IsDeleted == false && !IsBusy && !IsEditing && !HasRemoteChanges && Write(ViewPermission);
    public bool CanBeginEdit => CanAct && SavedInvoice is { } current &&
        InvoiceRules.CanEditContents(current.Status, current.HasQuoteSource) && Can("invoices.edit");
    public bool CanIssue => CanAct && SavedInvoice?.Status == InvoiceStatus.Draft && Can("invoices.issue");
    public bool CanPrint => CanAct && Can("invoices.print");
    /// <summary>
    /// A receipt needs an issued invoice and at least one payment that has not been reversed.
    /// </summary>
    public bool CanPrintReceipt => CanPrint && SavedInvoice?.IssueDate is not null && Payments.Any(payment => payment.ReversedUtc is null);
    public bool CanCorrect => CanAct && SavedInvoice?.Status != InvoiceStatus.Void && Can("invoices.correct");
    public bool CanChooseReceipt => CanCorrect && SelectedPayment is { ReversedUtc: null } && !IsCorrecting;
    public bool HasVoidAccess => CanAct && SavedInvoice?.Status != InvoiceStatus.Void && Can("invoices.void");
    public bool CanStartVoid => HasVoidAccess && !IsCorrecting;
    /// <summary>
    /// Voiding must be staged through BeginCorrection and carry a valid reason.
    /// </summary>
    public bool CanVoid => HasVoidAccess && PendingCorrection == InvoiceAction.Void && HasReason;
    public bool CanReverse => CanCorrect && CorrectionTarget is { ReversedUtc: null } && PendingCorrection == InvoiceAction.ReversePayment && HasReason;
    public bool CanRecordPayment => CanAct && SavedInvoice?.Status is InvoiceStatus.Unpaid or InvoiceStatus.PartlyPaid &&
        Can("invoices.payments");
    /// <summary>
    /// CanRecordPayment implies CanAct and thus IsSaved, so the null-forgiving access is reached
    /// only with a saved invoice; the amount may not exceed the balance.
    /// </summary>
    public bool CanSubmitPayment => !IsCorrecting && CanRecordPayment &&
        ValidAmount(SavedInvoice!.Balance);
    /// <summary>
    /// The limit adds back the receipt being replaced: with a balance of 40.00 and an original
    /// receipt of 60.00, the corrected amount may be up to 100.00.
    /// </summary>
    public bool CanSaveCorrection => CanCorrect && EditingReceipt && CorrectionTarget is not null &&
        HasReason && ValidAmount(SavedInvoice!.Balance + CorrectionTarget.Amount);
    public bool CanApplyCorrection => CanVoid || CanReverse || CanSaveCorrection;
    public bool IsCorrecting => PendingCorrection is not null;
    public bool EditingReceipt => PendingCorrection == InvoiceAction.CorrectPayment;
    public bool ShowPaymentEntry => !IsCorrecting
        ? CanRecordPayment
        : EditingReceipt;
    public bool ShowRecordButton => !IsCorrecting && CanRecordPayment;
    public bool ShowHistoryActions => (CanCorrect || HasVoidAccess) && !IsCorrecting;
    public bool ShowCorrectionPermissionHint => CanAct
        && Payments.Any(p => p.ReversedUtc is null)
        && !Can("invoices.correct");
    public string PaymentEntryHeading => !EditingReceipt ? "Record a payment" : "Correct receipt details";
    public string CorrectionActionLabel => PendingCorrection switch
    {
        InvoiceAction.ReversePayment => "Reverse payment",
        InvoiceAction.Void => "Void invoice",
        _ => "Save correction"
    };
    public string CorrectionPrompt => PendingCorrection == InvoiceAction.Void
        ? $"Void {Heading} in full. Recorded receipts stay in the history. Handle any refund separately. Enter a reason."
        : CorrectionTarget is null ? string.Empty :
        $"Original receipt: {SavedInvoice?.CurrencyCode} {CorrectionTarget.Amount:N2} received {CorrectionTarget.Date:d}. Enter a reason for the change.";
    public string PaymentSummary => SavedInvoice is null
        ? string.Empty
        : $"Total {SavedInvoice.CurrencyCode} {SavedInvoice.Total:N2}    Paid {SavedInvoice.CurrencyCode} {SavedInvoice.Paid:N2}    Balance {SavedInvoice.CurrencyCode} {SavedInvoice.Balance:N2}";
    /// <summary>
    /// A reason must be non-blank and at most 500 characters after trimming.
    /// </summary>
    private bool HasReason => !string.IsNullOrWhiteSpace(CorrectionReason) && CorrectionReason.Trim().Length <= 500;

    private bool ValidAmount(decimal limit)
    {
        // Rejects a missing, zero, negative or over-limit amount, and any amount with more than
        // two decimals, since 12.345 rounds to a different value; a date is also required.
        if (PaymentAmount is not { } value || value <= 0 || value > limit || decimal.Round(value, 2) != value)
        {
            return false;
        }
        return PaymentDate is not null;
    }

    public InvoiceAction? PendingCorrection { get; private set; }
    private InvoicePaymentDto? CorrectionTarget { get; set; }

    /// <summary>
    /// Links can be changed on an actionable saved invoice, or on an unsaved draft that could be
    /// finished, but never on a voided one.
    /// </summary>
    public bool CanLink => (CanAct || (!IsSaved && CanFinish)) && SavedInvoice?.Status != InvoiceStatus.Void && Can("invoices.link");
    public bool CanViewJobs => Can("jobs.view");
    public bool CanViewQuotes => Can("quotes.view");
    public bool CanLinkJobs => CanLink && CanViewJobs;
    public bool CanLinkQuotes => CanLink && CanViewQuotes;
    /// <summary>
    /// A voided invoice that had been issued.
    /// </summary>
    public bool HasCreditNote => SavedInvoice is { Status: InvoiceStatus.Void } && SavedInvoice.IssueDate is not null;
    /// <summary>
    /// Any staged correction or typed payment data counts; ReloadAsync uses this to avoid
    /// discarding those entries.
    /// </summary>
    public bool HasFinancialEntries => IsCorrecting || PaymentAmount is not null ||
        !string.IsNullOrWhiteSpace(PaymentReference) || !string.IsNullOrWhiteSpace(CorrectionReason);

    public string Heading => SavedInvoice?.InvoiceReference ?? "Create invoice";
    public string StateDisplay => SavedInvoice?.StatusDisplay ?? "Unsaved";
    public string BalanceDisplay => IsSaved ? $"{CurrencyCode} {FinalAmount:N2}" : string.Empty;

    /// <summary>
    /// Once saved, the server's links replace local ones; before that, preview links come first,
    /// followed by locally added references.
    /// </summary>
    public IReadOnlyList<InvoiceLinkDto> Links => SavedInvoice?.Links ?? [.. _preview?.Links ?? [], .. _references];
    public bool HasPayments => Payments.Count > 0;
    public IReadOnlyList<InvoicePaymentDto> Payments => SavedInvoice?.Payments ?? [];

    public void ReviewSource(InvoiceOriginDto source, InvoiceDto preview)
    {
        // Ignored after the first save, for a preview that already has a revision, or for one from
        // another organization.
        if (IsSaved || preview.Revision != 0 || preview.OrganizationId != OrganizationId)
        {
            return;
        }

        _loading = true;
        // When a previous preview exists, its job links that the new preview drops are moved into
        // the local references, marked removable, so they stay attached.
        if (_source is not null && _preview is not null)
        {
            foreach (var job in _preview.Links.Where(link => link.Kind == InvoiceLinkKind.Job &&
                !preview.Links.Any(row => row.Kind == link.Kind && row.RecordId == link.RecordId)))
            {
                if (!_references.Any(row => row.Kind == job.Kind && row.RecordId == job.RecordId))
                {
                    _references.Add(job with { CanRemoveBeforeSave = true });
                }
            }
        }
        // Local references now covered by the preview are dropped so Links does not list them
        // twice.
        _references.RemoveAll(link => preview.Links.Any(row =>
            row.Kind == link.Kind && row.RecordId == link.RecordId));
        _source = source with { CompletionId = preview.CompletionId };
        _preview = preview;
        // The reviewed preview becomes the clean state: fields load first, then the baseline is
        // taken from them.
        LoadFields(preview.Details, preview.CustomerId, preview.ContactCustomerId);
        _baseline = Signature();
        _loading = false;
        RefreshState();
    }

    public void UseOutstandingBalance()
    {
        if (CanRecordPayment && !IsCorrecting)
        {
            // Prefills the full outstanding balance; CanRecordPayment guarantees a saved invoice.
            PaymentAmount = SavedInvoice!.Balance;
        }
    }

    public Task RefreshLiveAsync() => _refresh.RequestAsync();
    protected override Task ResumeRefreshAsync() => _refresh.ResumeAsync();

    protected override void BusyChanged(bool value)
    {
        // Resumes live refresh as work ends, except while CompletingCustomerCreation is set; the
        // returned task is not awaited.
        if (!value && !CompletingCustomerCreation)
        {
            _ = _refresh.ResumeAsync();
        }
    }

    public void BeginCorrection(InvoiceAction action)
    {
        // Void needs CanStartVoid; any other action must be a reversal or a receipt correction
        // with a selectable receipt, and anything else is ignored.
        var blocked = action == InvoiceAction.Void
            ? !CanStartVoid
            : action is not (InvoiceAction.ReversePayment or InvoiceAction.CorrectPayment) || !CanChooseReceipt;
        if (blocked)
        {
            return;
        }

        CorrectionTarget = action == InvoiceAction.Void ? null : SelectedPayment;
        PendingCorrection = action;
        CorrectionReason = string.Empty;
        // EditingReceipt reads PendingCorrection, so it must be set above first; a correction
        // prefills the original receipt's values, while a reversal or void clears the entry.
        PaymentAmount = EditingReceipt ? CorrectionTarget!.Amount : null;
        PaymentDate = EditingReceipt ? CorrectionTarget!.Date.ToDateTime(TimeOnly.MinValue) : DateTime.Today;
        PaymentReference = EditingReceipt ? CorrectionTarget!.Reference : string.Empty;
        RefreshState();
    }

    public void CancelCorrection()
    {
        ResetPaymentEntry();
        RefreshState();
    }

    private void ResetPaymentEntry()
    {
        PendingCorrection = null;
        CorrectionTarget = null;
        PaymentAmount = null;
        // Clears both text fields through one chained assignment.
        PaymentReference = CorrectionReason = string.Empty;
        PaymentDate = DateTime.Today;
    }

    private void RefreshPaymentControls()
    {
        // These flags depend only on amount, date and reason, so they are raised without a full
        // RefreshState.
        foreach (var name in new[] { nameof(CanSubmitPayment), nameof(CanApplyCorrection),
            nameof(CanSaveCorrection), nameof(CanReverse), nameof(CanVoid) })
        {
            OnPropertyChanged(name);
        }
    }

    partial void OnDueDateChanged(DateTime? value)
    {
        // DocumentDate is an alias of DueDate, so its binding must be told too.
        OnPropertyChanged(nameof(DocumentDate));
        RefreshState();
    }

    partial void OnPaymentAmountChanged(decimal? value) => RefreshPaymentControls();

    partial void OnPaymentDateChanged(DateTime? value) => RefreshPaymentControls();

    partial void OnCorrectionReasonChanged(string value) => RefreshPaymentControls();

    partial void OnSelectedPaymentChanged(InvoicePaymentDto? value) => OnPropertyChanged(nameof(CanChooseReceipt));

    public void BeginEdit()
    {
        if (CanBeginEdit)
        {
            // Only enters edit mode when the status and rights allow it; the old success message
            // is cleared.
            IsEditing = true;
            SuccessMessage = string.Empty;
        }
    }

    public void CancelEditing()
    {
        if (IsBusy)
        {
            return;
        }
        if (SavedInvoice is { } current)
        {
            // Discards edits by reloading the saved copy, which also leaves edit mode; an unsaved
            // draft is left unchanged.
            Populate(current);
        }
    }

    private void Populate(InvoiceDto invoice)
    {
        // While loading, the change handlers' RefreshState calls return early, so state is raised
        // once at the end.
        _loading = true;
        SavedInvoice = invoice;
        LoadFields(invoice.Details, invoice.CustomerId, invoice.ContactCustomerId);
        DueDate = invoice.DueDate?.ToDateTime(TimeOnly.MinValue);
        // The local copy now matches the server, so any earlier conflict flag no longer applies.
        HasRemoteChanges = false;
        IsEditing = false;
        ResetPaymentEntry();
        _baseline = Signature();
        _loading = false;
        RefreshState();
        // A receipt is preselected only when exactly one is unreversed; taking two is enough to
        // tell one from many.
        var outstanding = invoice.Payments.Where(p => p.ReversedUtc is null).Take(2).ToArray();
        SelectedPayment = outstanding.Length == 1 ? outstanding[0] : null;
    }

    public async Task<bool> SaveAsync(bool acceptSource = false)
    {
        if (!CanFinish)
        {
            return false;
        }
        // Saving a saved invoice outside edit mode means issuing it.
        if (IsSaved && !IsEditing)
        {
            return await ChangeAsync(InvoiceAction.Issue);
        }

        var details = BuildDetails();
        // Totals are calculated locally first so that invalid details are reported without a
        // server call.
        if (!TryCalculate(details, out _, out var calculationError))
        {
            ErrorMessage = calculationError;
            return false;
        }

        // The request carries the current revision so the server can reject stale writes, and the
        // local time zone id with the due date converted to a date.
        return await MutateAsync(() => _invoices.SaveAsync(new()
        {
            InvoiceId = InvoiceId,
            OrganizationId = OrganizationId,
            ExpectedRevision = Revision,
            OperationId = IsSaved ? Guid.CreateVersion7() : _creationOperation,
            Source = _source,
            SourceFingerprint = _preview?.SourceFingerprint,
            AcceptSourceQuote = acceptSource,
            References = [.. _references],
            Details = details,
            CustomerId = CustomerId,
            ContactCustomerId = ContactCustomerId,
            DueDate = DueDate is { } due ? DateOnly.FromDateTime(due) : null,
            TimeZoneId = TimeZoneInfo.Local.Id
        }), "Invoice saved.");
    }

    public Task<bool> ChangeAsync(InvoiceAction action)
    {
        // Only recording and correcting send an amount and date; reversals and voids send the
        // reason as the note instead.
        var sendsPayment = action is InvoiceAction.RecordPayment or InvoiceAction.CorrectPayment;
        // Each action re-checks its own gate, so a stale command binding cannot send a disabled
        // action.
        var enabled = action switch
        {
            InvoiceAction.Issue => CanIssue,
            InvoiceAction.RecordPayment => CanSubmitPayment,
            InvoiceAction.CorrectPayment => CanSaveCorrection,
            InvoiceAction.ReversePayment => CanReverse,
            InvoiceAction.Void => CanVoid,
            InvoiceAction.Delete => CanDelete,
            _ => false
        };
        if (!enabled)
        {
            return Task.FromResult(false);
        }
        // The amount and date values are non-null here because CanSubmitPayment and
        // CanSaveCorrection both pass through ValidAmount.
        var request = new ChangeInvoiceAction
        {
            OrganizationId = OrganizationId,
            InvoiceId = InvoiceId,
            OperationId = Guid.CreateVersion7(),
            ExpectedRevision = Revision,
            Action = action,
            IssueDueDate = action == InvoiceAction.Issue && DueDate is { } due
                ? DateOnly.FromDateTime(due) : null,
            Amount = sendsPayment ? PaymentAmount!.Value : 0,
            PaymentDate = sendsPayment ? DateOnly.FromDateTime(PaymentDate!.Value) : null,
            PaymentId = CorrectionTarget?.PaymentId,
            Note = sendsPayment ? PaymentReference : CorrectionReason,
            CorrectionReason = action == InvoiceAction.CorrectPayment ? CorrectionReason : null
        };
        return MutateAsync(() => _invoices.ChangeAsync(request), action switch
        {
            InvoiceAction.Delete => "Invoice deleted.",
            InvoiceAction.Issue => "Invoice issued.",
            InvoiceAction.Void => "Invoice voided.",
            InvoiceAction.CorrectPayment => "Payment corrected.",
            InvoiceAction.ReversePayment => "Payment reversed.",
            _ => "Payment recorded."
        });
    }

    /// <summary>
    /// Besides the status rules, a link with a SuppliedVersion can never be detached.
    /// </summary>
    public bool CanDetachLink(InvoiceLinkDto link) => SavedInvoice is { } current &&
        InvoiceRules.CanDetach(current.Status, link.QuoteVersion is not null, HasPayments) &&
        link.SuppliedVersion is null;

    public Task SetLinkAsync(InvoiceLinkDto link, bool attach)
    {
        // Job links need job-view rights and quote links need quote-view rights.
        if (link.Kind == InvoiceLinkKind.Job ? !CanLinkJobs : !CanLinkQuotes)
        {
            return Task.CompletedTask;
        }
        // Before the first save, links only change the local list; a duplicate of any listed link,
        // including the preview's, is not added.
        if (!IsSaved)
        {
            if (attach && !Links.Any(row => row.Kind == link.Kind && row.RecordId == link.RecordId))
            {
                _references.Add(link with { CanRemoveBeforeSave = true });
            }
            if (!attach)
            {
                _references.RemoveAll(row => row.Kind == link.Kind && row.RecordId == link.RecordId);
            }
            RefreshState();
            return Task.CompletedTask;
        }
        var existing = Links.FirstOrDefault(row => row.Kind == link.Kind && row.RecordId == link.RecordId);
        // Detaching requires an existing link that passes CanDetachLink; attaching always goes to
        // the server.
        if (!attach && (existing is null || !CanDetachLink(existing)))
        {
            return Task.CompletedTask;
        }

        return MutateAsync(() => _invoices.SetLinkAsync(new()
        {
            OrganizationId = OrganizationId,
            InvoiceId = InvoiceId,
            OperationId = Guid.CreateVersion7(),
            ExpectedRevision = Revision,
            Kind = link.Kind,
            RecordId = link.RecordId,
            Attach = attach
        }), attach ? "Link saved." : "Link removed.");
    }

    private async Task<bool> MutateAsync(Func<Task<CommandResponse<InvoiceDto>>> write, string success)
    {
        // The selected session scope is captured so that a response arriving after an organization
        // switch, or after view rights are lost, is discarded.
        var scope = _session.Selected;
        IsBusy = true;
        ErrorMessage = SuccessMessage = string.Empty;
        try
        {
            var response = await write();
            if (!ReferenceEquals(scope, _session.Selected) || !CanView)
            {
                return false;
            }
            // Only a successful response for this same invoice and organization is applied.
            if (response?.Success is true && response.Data is { } invoice &&
                invoice.InvoiceId == InvoiceId && invoice.OrganizationId == OrganizationId)
            {
                Populate(invoice);
                // A deleted invoice raises Deleted instead of loading customer labels.
                if (invoice.IsDeleted)
                {
                    Deleted?.Invoke();
                }
                else
                {
                    await LoadCustomerLabelsAsync();
                }
                SuccessMessage = success;
                return true;
            }
            // These error types leave the server state changed or uncertain, so remote changes are
            // flagged, which blocks editing and actions until a reload.
            HasRemoteChanges = response!.Error?.Type is ErrorType.StateConflict or
                ErrorType.Cancelled or ErrorType.Timeout or ErrorType.Unreachable;
            ErrorMessage = response.ErrorMessage ?? "The invoice change could not be confirmed. Reload to check.";
        }
        catch
        {
            // With no confirmed outcome, the invoice is assumed to have changed remotely.
            HasRemoteChanges = true;
            ErrorMessage = "The change could not be confirmed. Reload to check the saved invoice.";
        }
        finally
        {
            // Runs on every path, including the early return after a scope change, so busy state
            // is always cleared.
            IsBusy = false;
            RefreshState();
        }
        return false;
    }

    public async Task ReloadAsync(bool preserveDraft = false)
    {
        // Nothing to fetch for an unsaved draft unless an uncertain save flagged remote changes.
        if (!CanView || IsBusy || (!IsSaved && !HasRemoteChanges))
        {
            return;
        }
        var scope = _session.Selected;
        IsBusy = true;
        try
        {
            var response = await _invoices.GetAsync(new()
            {
                OrganizationId = OrganizationId,
                InvoiceId = InvoiceId
            });
            if (!ReferenceEquals(scope, _session.Selected) || !CanView)
            {
                return;
            }
            if (response is { Success: true, Data: { } invoice } &&
                invoice.InvoiceId == InvoiceId && invoice.OrganizationId == OrganizationId)
            {
                // For live refreshes with unsaved work, local entries are kept and a newer server
                // revision is only flagged; the OR keeps an existing flag.
                if (preserveDraft && (IsEditing || IsDirty || HasFinancialEntries))
                {
                    HasRemoteChanges |= invoice.Revision != Revision;
                    return;
                }
                // Same revision and no pending conflict means nothing changed.
                if (preserveDraft && invoice.Revision == Revision && !HasRemoteChanges)
                {
                    return;
                }
                Populate(invoice);
                await LoadCustomerLabelsAsync();
                ErrorMessage = string.Empty;
            }
            else if (IsSaved && response!.Error?.Type == ErrorType.NotFound)
            {
                HasRemoteChanges = true;
                Deleted?.Invoke();
            }
            else if (!IsSaved && response!.Error?.Type == ErrorType.NotFound)
            {
                HasRemoteChanges = false;
                ErrorMessage = "No saved invoice was found. Your draft is ready to save.";
            }
            else
            {
                ErrorMessage = response!.ErrorMessage ?? "Could not reload the invoice.";
            }
        }
        catch
        {
            // Fields are left as they were, so the user's entries survive the failure.
            ErrorMessage = "Could not reload the invoice. Your entries are still here.";
        }
        finally
        {
            IsBusy = false;
            RefreshState();
        }
    }

    public override void RefreshState()
    {
        // Suppressed while loading; the loading path calls this once it has finished.
        if (_loading)
        {
            return;
        }
        base.RefreshState();
        // Every derived property the view binds must appear here, or its binding will go stale
        // when state changes.
        foreach (var name in new[]
        {
            nameof(CanFinish), nameof(ShowSave), nameof(CanOutput),
            nameof(CanSaveOutput), nameof(CanCancelEdits), nameof(PendingQuotes),
            nameof(PendingJobs), nameof(CanAct), nameof(CanBeginEdit), nameof(CanDelete),
            nameof(QuoteSourced), nameof(CanSetIssueDetails), nameof(CanIssue),
            nameof(CanPrint), nameof(CanPrintReceipt), nameof(CanCorrect), nameof(CanVoid),
            nameof(CanRecordPayment), nameof(CanSubmitPayment), nameof(CanReverse),
            nameof(CanLink), nameof(CanViewJobs), nameof(CanViewQuotes), nameof(CanLinkJobs),
            nameof(CanLinkQuotes), nameof(Heading), nameof(StateDisplay), nameof(CanChooseReceipt),
            nameof(HasVoidAccess), nameof(CanStartVoid), nameof(IsCorrecting), nameof(EditingReceipt),
            nameof(PendingCorrection), nameof(CanApplyCorrection), nameof(CanSaveCorrection),
            nameof(ShowPaymentEntry), nameof(ShowRecordButton), nameof(ShowHistoryActions), nameof(ShowCorrectionPermissionHint),
            nameof(PaymentEntryHeading), nameof(CorrectionActionLabel), nameof(CorrectionPrompt),
            nameof(PaymentSummary), nameof(HasFinancialEntries), nameof(HasCreditNote),
            nameof(BalanceDisplay), nameof(Links), nameof(Payments),
            nameof(HasPayments), nameof(SavedInvoice)
        })
        {
            OnPropertyChanged(name);
        }
    }
}
