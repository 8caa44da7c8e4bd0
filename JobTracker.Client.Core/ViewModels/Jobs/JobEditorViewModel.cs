/*
 * Backs the job editor window: it holds one job's editable fields, builds them into a
 * JobDetailsDto for validation and saving, and applies a server JobDto back through Load, which
 * also leaves edit mode and takes a new dirty baseline. Dirty tracking compares a JSON signature
 * of the built details and assignee with that baseline, and the _loading flag keeps programmatic
 * field sets from counting as edits. Every server call captures the selected organization scope
 * first and drops its reply if the selection has changed meanwhile, while IsBusy gates edits,
 * status moves and live reads. Live reads apply only strictly newer revisions, and they park the
 * copy instead when local edits are unsaved. History, sign-off records and stock needs are paged
 * separately and read again after saves, reloads, live updates and status changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Jobs;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Addresses;
using JobTracker.Client.Core.ViewModels.Jobs.Items;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Shared.Commands.Requests.Customers;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Jobs;
using JobTracker.Shared.Jobs;
using JobTracker.Shared.Limits;

namespace JobTracker.Client.Core.ViewModels.Jobs;

/// <summary>
/// The full job editor: details, contact and customer link, schedule and assignee, items, and the
/// saved job's status moves (complete through a JobCompletionViewModel draft, close, return for
/// review, reopen, archive), with its completion records and history.
/// </summary>
public sealed partial class JobEditorViewModel : ObservableObject
{
    /// <summary>
    /// Guid.Empty stands for "no assignee" in the selector. SelectAssignee maps a null assignee to
    /// this entry, and OnSelectedAssigneeChanged maps it back to null.
    /// </summary>
    private static readonly JobMemberDto Unassigned = new() { AccountId = Guid.Empty, DisplayName = "Unassigned" };
    private readonly IJobsClientService _jobs;
    private readonly OrganizationSessionStore _session;
    private readonly Func<Task> _onSaved;
    private readonly ICustomersClientService? _customers;
    /// <summary>
    /// The quick-job intake this job is converted from. Its id and revision are sent only with the
    /// save that creates the job.
    /// </summary>
    private readonly JobIntakeDto? _capture;
    /// <summary>
    /// Set only by InitializeFromQuote, before the job exists. Like the intake, it is sent only
    /// with the creating save.
    /// </summary>
    private QuoteDto? _sourceQuote;
    /// <summary>
    /// The last server copy applied by Load. It stays null until a save or read returns the job,
    /// and Revision, IsSaved and most permissions read from it.
    /// </summary>
    private JobDto? _saved;
    /// <summary>A newer copy parked while local edits are unsaved; Cancel edits or Use latest takes it.</summary>
    private JobDto? _remote;
    /// <summary>
    /// The signature taken after the last Load, or in the constructor for a new job. IsDirty is
    /// simply a comparison against it.
    /// </summary>
    private string _baseline = string.Empty;
    /// <summary>
    /// Suppresses dirty notifications and assignee-choice handling while fields are set in code.
    /// Nested users save and restore the previous value, so an inner set cannot end an outer load
    /// early.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True from the moment a save is sent until a reply or read shows that no write happened. It
    /// lets ReloadAsync and ReadLiveAsync query the client-made id of a job that is not yet known
    /// as saved.
    /// </summary>
    private bool _saveUnconfirmed;
    /// <summary>
    /// Set by PreserveDateChoice. It stops InitializeCreationPreferencesAsync from filling the
    /// default date.
    /// </summary>
    private bool _dateChosen;
    /// <summary>
    /// Set once InitializeHistoryAsync has run. Until then, RefreshRelatedAsync does not load
    /// history or sign-off records.
    /// </summary>
    private bool _historyStarted;
    /// <summary>
    /// Set when the open completion draft reports a save. CloseCompletionDraftAsync consumes it to
    /// decide whether related data must be read again.
    /// </summary>
    private bool _completionSaved;
    /// <summary>
    /// These are the linked customer, a separate contact person who exists only alongside a
    /// customer, and the chosen assignee, which is null when unassigned. They are plain fields, so
    /// code that changes them calls RefreshState or raises notifications itself.
    /// </summary>
    private Guid? _customerId, _contactCustomerId, _assigneeId;
    /// <summary>
    /// Organisation-wide item names from LoadItemSuggestionsAsync. They are offered only while
    /// editing.
    /// </summary>
    private IReadOnlyList<string> _suggestions = [];
    private LiveRefresh? _liveRefresh;
    /// <summary>
    /// Pages are 1-based. Each load bumps its request counter and applies its reply only if the
    /// counter is unchanged. For example, if page 2 is requested as request 5 and page 3 as request
    /// 6, a late reply to request 5 is ignored.
    /// </summary>
    private int _historyPage = 1, _completionPage = 1, _historyRequest, _completionRequest;

    public JobEditorViewModel(IJobsClientService jobs, OrganizationSessionStore session, Func<Task> onSaved,
        JobDto? job = null, JobIntakeDto? capture = null, ICustomersClientService? customers = null)
    {
        _jobs = jobs;
        _session = session;
        _onSaved = onSaved;
        _customers = customers;
        _capture = capture;
        // Fixed at construction. Can compares it with the selected scope on every check, so
        // switching organization disables the editor rather than moving the job.
        OrganizationId = job?.OrganizationId ?? session.Selected?.OrganizationId ?? Guid.Empty;
        // A new job gets its id on the client, so a retried save addresses the same record.
        JobId = job?.JobId ?? Guid.CreateVersion7();
        // The three access checks are passed as delegates, so Items evaluates them on demand and
        // they follow CanEdit as busy, editing and archive state change.
        Items = new(() => CanEdit && Can("jobs.items.record"), () => CanEdit && Can("jobs.items.edit"),
            () => CanEdit && Can("jobs.items.remove"), OnItemsChanged);
        // Address edits are not properties of this class, so the OnPropertyChanged override never
        // sees them. The Changed event is how they reach IsDirty and the command states.
        PostalAddress.Changed += OnAddressChanged;
        SiteAddress.Changed += OnAddressChanged;
        if (job is not null) Load(job);
        else
        {
            // Sets the backing field directly, so no change handler runs before the explicit
            // RefreshState below.
            _isEditing = true;
            // The baseline is taken before the intake notes fill Description. As a result, a
            // converted quick job reads as dirty from the start.
            _baseline = Signature();
            // A converted quick job starts from its notes; the original stays visible beside them.
            if (capture is not null) Description = capture.Notes;
            RefreshState();
        }
    }

    public Guid JobId { get; }
    public Guid OrganizationId { get; }
    public Guid? SourceIntakeId => _capture?.IntakeId;
    public JobDto? SavedJob => _saved;
    /// <summary>
    /// An unsaved job reports 0. That is sent as ExpectedRevision on creation, and ApplyLive
    /// accepts any copy whose revision is above it.
    /// </summary>
    public long Revision => _saved?.Revision ?? 0;
    public bool IsSaved => _saved is not null;
    /// <summary>
    /// Prefers the parked newer copy. A job archived elsewhere therefore shows as archived and
    /// blocks CanEdit even while local edits wait.
    /// </summary>
    public bool IsArchived => (_remote ?? _saved)?.IsArchived == true;
    public JobItemListViewModel Items { get; }
    public AddressEditorViewModel PostalAddress { get; } = new();
    public AddressEditorViewModel SiteAddress { get; } = new();
    public event Action? Saved;
    public event Action? CustomerCreationRequested;
    /// <summary>Asks the window to open the completion draft; true for an item-check update only.</summary>
    public event Action<bool>? CompletionRequested;

    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty] private string _customerReference = string.Empty;
    [ObservableProperty] private string _customerEntryText = string.Empty;
    [ObservableProperty] private string _contactEntryText = string.Empty;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private int _workSettingIndex;
    [ObservableProperty] private DateTime? _date;
    [ObservableProperty] private TimeSpan? _appointmentTime;
    [ObservableProperty] private IReadOnlyList<JobMemberDto> _assignees = [Unassigned];
    [ObservableProperty] private JobMemberDto? _selectedAssignee;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _hasRemoteChanges;
    [ObservableProperty] private bool _printOnCreate;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _assignmentError = string.Empty;
    [ObservableProperty] private string _itemSuggestionsError = string.Empty;
    [ObservableProperty] private string _stockError = string.Empty;
    [ObservableProperty] private string _historyError = string.Empty;
    [ObservableProperty] private string _completionError = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCreationPreferencesMessage))] private string _creationPreferencesMessage = string.Empty;
    [ObservableProperty] private JobCompletionViewModel? _completionDraft;
    [ObservableProperty] private IReadOnlyList<JobItemSuggestionViewModel> _itemChoices = [];
    [ObservableProperty] private IReadOnlyList<QuoteStockSummaryViewModel> _stockRequirements = [];
    [ObservableProperty] private bool _hasMoreHistory;
    [ObservableProperty] private bool _hasMoreCompletions;

    public WorkspaceRows<JobActivityItemViewModel, Guid> History { get; } = WorkspaceRows<JobActivityItemViewModel, Guid>.ForHistory(entry => entry.ActivityId);
    public ObservableCollection<JobCompletionRecordViewModel> Completions { get; } = [];
    public ObservableCollection<JobReturnItemViewModel> CurrentItemChecks { get; } = [];

    /// <summary>Set when the first save created the job with "Print job card" ticked.</summary>
    public bool PrintCreatedJob { get; private set; }
    /// <summary>
    /// Index 1 means on-site work; any other index, including 0, means workshop.
    /// </summary>
    public JobWorkSetting WorkSetting => WorkSettingIndex == 1 ? JobWorkSetting.OnSite : JobWorkSetting.Workshop;
    public string SettingDisplay => WorkSetting == JobWorkSetting.OnSite ? "Mobile" : "Workshop";
    public string ScheduleLabel => WorkSetting == JobWorkSetting.OnSite ? "Appointment date" : "Due date";
    public string DateDisplay => Date is { } date ? JobDateTimeText.Date(DateOnly.FromDateTime(date)) : "Not set";
    /// <summary>
    /// Uses a 12-hour pattern in the current culture. For example, 14:30 shows as "2:30 PM" under
    /// an English culture.
    /// </summary>
    public string TimeDisplay => AppointmentTime is { } time
        ? TimeOnly.FromTimeSpan(time).ToString("h:mm tt", CultureInfo.CurrentCulture) : "Not set";
    /// <summary>
    /// The label comes from the loaded member list if it is there, then from the name stored on the
    /// saved job. If neither is available, a non-null assignee shows as "Assigned".
    /// </summary>
    public string AssignedToDisplay => _assigneeId is null ? "Unassigned"
        : Assignees.FirstOrDefault(member => member.AccountId == _assigneeId)?.Label ?? _saved?.AssignedToName ?? "Assigned";
    /// <summary>
    /// A saved job carries its own source notes. An unsaved conversion shows the intake's notes
    /// instead.
    /// </summary>
    public string? SourceNotes => _saved?.SourceNotes ?? _capture?.Notes;
    public bool HasSourceNotes => !string.IsNullOrWhiteSpace(SourceNotes);
    public bool HasCreationPreferencesMessage => !string.IsNullOrEmpty(CreationPreferencesMessage);
    public bool HasStockShortages => StockRequirements.Any(row => row.HasShortage);
    public bool HasRecordedItems => _saved?.Details.Items.Count > 0;
    /// <summary>
    /// Counts item checks not yet accounted for. For example, 5 checks with 3 accounted for give "2
    /// of 5 items outstanding".
    /// </summary>
    public string CurrentItemsSummary => CurrentItemChecks.Count(item => !item.IsAccountedFor) switch
    {
        0 => "All items accounted for",
        var outstanding => $"{outstanding} of {CurrentItemChecks.Count} items outstanding"
    };
    public bool HasCompletions => Completions.Count > 0;
    public string HistoryPageDisplay => $"Page {_historyPage}";
    public string CompletionPageDisplay => $"Page {_completionPage}";

    public string WindowTitle => IsSaved ? $"{_saved!.JobReference} · {_saved.Details.Title} - JobTracker" : "Create job - JobTracker";
    public string EditorTitle => !IsSaved ? "Create job" : IsEditing ? "Edit job"
        : string.IsNullOrWhiteSpace(_saved!.Details.Title) ? "Job details" : _saved.Details.Title;
    public string NumberDisplay => _saved?.JobReference ?? "New job";
    /// <summary>
    /// Archived takes precedence over the workflow status. Any status other than Completed or
    /// Closed shows as Open.
    /// </summary>
    public string StatusDisplay => _saved is null ? "Not saved" : IsArchived ? "Archived" : _saved.Status switch
    {
        JobStatus.Completed => "Completed",
        JobStatus.Closed => "Closed",
        _ => "Open"
    };
    public string SaveLabel => IsSaved ? "Save changes" : "Create job";
    public string ArchiveLabel => IsArchived ? "Restore job" : "Archive job";

    /// <summary>False while loading, so the many field sets of a load never read as edits.</summary>
    public bool IsDirty => !_loading && (Signature() != _baseline || Items.HasPendingItem);
    public bool HasCustomerLink => _customerId is not null;
    public bool HasSeparateContact => _contactCustomerId is not null;
    /// <summary>
    /// The contact entry needs a linked customer. Outside edit mode it appears only when a contact
    /// is actually linked.
    /// </summary>
    public bool ShowContactEntry => HasCustomerLink && (IsEditing || HasSeparateContact);
    public bool CanViewCustomers => _customers is not null && Can("customers.view");
    public bool CanViewQuotes => IsSaved && Can("quotes.view");
    public bool CanViewInvoices => IsSaved && Can("invoices.view");
    /// <summary>
    /// This is the base check for every edit. RefreshState pushes it into the address editors, and
    /// the Items delegates read it. Creating needs jobs.create, while editing a saved job needs
    /// jobs.edit.
    /// </summary>
    public bool CanEdit => IsEditing && !IsBusy && !IsArchived && !HasRemoteChanges && Can(IsSaved ? "jobs.edit" : "jobs.create");
    public bool CanAssign => CanEdit && Can("jobs.assign");
    public bool CanSelectCustomer => CanEdit && CanViewCustomers;
    /// <summary>
    /// While editing, a new customer is built from the typed details; a saved job without a
    /// customer can have one created and linked to it on the server.
    /// </summary>
    public bool CanCreateCustomer => CanViewCustomers && Can("customers.create") && (IsEditing
        ? CanEdit
        : CanAct && !HasCustomerLink && Can("jobs.edit"));
    /// <summary>A saved job that is idle, clean, not being edited, not archived and current.</summary>
    public bool CanAct => IsSaved && !IsBusy && !IsDirty && !IsEditing && !IsArchived && !HasRemoteChanges && CompletionDraft is null;
    /// <summary>
    /// Only an open job can be edited. A completed or closed job has to be reopened first.
    /// </summary>
    public bool CanStartEditing => CanAct && _saved!.Status == JobStatus.Open && Can("jobs.edit");
    public bool CanComplete => CanAct && _saved!.Status == JobStatus.Open && Can("jobs.complete");
    /// <summary>
    /// Reads the saved job's items, not the rows being edited, because item checks apply to what
    /// the server holds.
    /// </summary>
    public bool CanUpdateItems => CanAct && HasRecordedItems && Can("jobs.items.return");
    public bool CanCloseJob => CanMove(JobStatus.Closed, "jobs.close");
    public bool CanReturnForReview => CanMove(JobStatus.Completed, "jobs.close");
    public bool CanReopen => CanMove(JobStatus.Open, "jobs.reopen");
    /// <summary>
    /// Repeats CanAct's conditions except the archived check, so an archived job can still be
    /// restored.
    /// </summary>
    public bool CanArchive => IsSaved && !IsBusy && !IsDirty && !IsEditing && !HasRemoteChanges && CompletionDraft is null
        && Can(IsArchived ? "jobs.restore" : "jobs.archive");
    public bool CanPrint => IsSaved && Can("jobs.print");
    public bool ShowPrintOnCreate => !IsSaved && Can("jobs.print");
    /// <summary>
    /// Invoicing a completion needs all four invoice permissions as well as CanAct.
    /// </summary>
    public bool CanInvoiceCompletion => CanAct && Can("invoices.view") && Can("invoices.create")
        && Can("invoices.issue") && Can("invoices.link");
    private bool CanPreviousHistory => _historyPage > 1;
    private bool CanPreviousCompletion => _completionPage > 1;

    /// <summary>
    /// JobWorkflow.CanChangeAfterCompletion decides which status pairs may move. Closing and
    /// returning for review both use the jobs.close permission.
    /// </summary>
    private bool CanMove(JobStatus target, string permission) =>
        CanAct && JobWorkflow.CanChangeAfterCompletion(_saved!.Status, target) && Can(permission);

    /// <summary>
    /// A permission counts only while the job's organization is the selected one and the snapshot
    /// also grants jobs.view.
    /// </summary>
    private bool Can(string key) => _session.Selected is { } scope && scope.OrganizationId == OrganizationId
        && scope.PermissionSnapshot is { } snapshot && snapshot.Can("jobs.view") && snapshot.Can(key);

    /// <summary>
    /// Serializes an anonymous object whose property order is fixed, so equal field values give
    /// equal strings. The assignee is added because BuildDetails does not carry it.
    /// </summary>
    private string Signature() => JsonSerializer.Serialize(new { details = BuildDetails(), assignee = _assigneeId });

    private JobDetailsDto BuildDetails()
    {
        // Drops the time part of the picked DateTime, since the date and time are held in separate
        // properties.
        var date = Date is { } day ? DateOnly.FromDateTime(day) : (DateOnly?)null;
        var time = AppointmentTime is { } at ? TimeOnly.FromTimeSpan(at) : (TimeOnly?)null;
        var workshop = WorkSetting == JobWorkSetting.Workshop;
        return new JobDetailsDto
        {
            Contact = new JobContactDto
            {
                CustomerId = _customerId,
                ContactCustomerId = _contactCustomerId,
                Name = CustomerEntryText ?? string.Empty,
                Phone = Blank(Phone),
                Email = Blank(Email),
                Address = Blank(PostalAddress.Text),
                PostalAddressDetails = PostalAddress.BuildDetails()
            },
            Title = Title ?? string.Empty,
            CustomerReference = CustomerReference ?? string.Empty,
            Description = Description ?? string.Empty,
            Notes = Notes ?? string.Empty,
            Items = Items.BuildItems(),
            WorkSetting = WorkSetting,
            ServiceAddress = SiteAddress.Text ?? string.Empty,
            ServiceAddressDetails = SiteAddress.BuildDetails(),
            // The schedule is the due time for workshop jobs and the appointment for mobile ones,
            // stored in the local zone.
            DueDate = workshop ? date : null,
            DueTime = workshop ? time : null,
            AppointmentDate = workshop ? null : date,
            AppointmentTime = workshop ? null : time,
            TimeZoneId = TimeZoneInfo.Local.Id
        };
    }

    /// <summary>
    /// Turns empty or whitespace-only optional text into null. The contact name and service address
    /// are kept as strings instead.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Builds details for a new customer from the typed contact fields. The job's postal address
    /// becomes the customer's postal address, and the site address becomes the customer's street
    /// address.
    /// </summary>
    public CustomerDetailsDto BuildCustomerDetails() => new()
    {
        Name = CustomerEntryText ?? string.Empty,
        Phone = Blank(Phone),
        Email = Blank(Email),
        Address = Blank(PostalAddress.Text),
        PostalAddressDetails = PostalAddress.BuildDetails(),
        StreetAddress = Blank(SiteAddress.Text),
        StreetAddressDetails = SiteAddress.BuildDetails()
    };

    /// <summary>
    /// The fields marked * (title, work requested, setting, date and time) and the shared job
    /// limits. Returns the first problem, or null.
    /// </summary>
    private string? Validate(JobDetailsDto details)
    {
        // The required fields are checked in order, and the first missing one returns its message.
        if (string.IsNullOrWhiteSpace(details.Title)) return "Enter a job title.";
        if (string.IsNullOrWhiteSpace(details.Description)) return "Describe the work requested.";
        // Both the date and the time are required. The message names appointment or due date
        // according to the work setting.
        if (Date is null || AppointmentTime is null)
            return WorkSetting == JobWorkSetting.OnSite ? "Choose the appointment date and time." : "Choose the due date and time.";
        // Limits are checked only after the required fields are present. A null phone, email or
        // contact address compares false through the lifted operator, so leaving one empty never
        // fails a length check. The item count is checked before item names.
        return details.Title.Length > JobLimits.Title ? $"Shorten the job title to {JobLimits.Title} characters."
            : details.Description.Length > JobLimits.Description ? $"Shorten the work requested to {JobLimits.Description} characters."
            : details.Notes.Length > JobLimits.Notes ? $"Shorten the notes to {JobLimits.Notes} characters."
            : details.CustomerReference.Length > JobLimits.CustomerReference ? $"Shorten the customer reference to {JobLimits.CustomerReference} characters."
            : details.Contact.Name.Length > JobLimits.Name ? $"Shorten the customer name to {JobLimits.Name} characters."
            : details.Contact.Phone?.Length > JobLimits.Phone ? $"Shorten the phone number to {JobLimits.Phone} characters."
            : details.Contact.Email?.Length > JobLimits.Email ? $"Shorten the email address to {JobLimits.Email} characters."
            : details.Contact.Address?.Length > JobLimits.Address || details.ServiceAddress.Length > JobLimits.Address
                ? $"Shorten the address to {JobLimits.Address} characters."
            : details.Items.Count > JobLimits.Items ? $"A job can hold up to {JobLimits.Items} items."
            : details.Items.Any(item => string.IsNullOrWhiteSpace(item.Name) || item.Name.Length > JobLimits.ItemName)
                ? $"Give each item a name of up to {JobLimits.ItemName} characters."
            : null;
    }

    /// <summary>
    /// Replaces every field with the stored job, leaves edit mode, and takes the new baseline.
    /// </summary>
    private void Load(JobDto job)
    {
        // Set first, so none of the sets below raises IsDirty or is treated as an assignee choice.
        _loading = true;
        _saved = job;
        // Whatever is loaded is now the newest copy known, so any parked copy and its conflict
        // flag are dropped.
        _remote = null;
        HasRemoteChanges = false;
        var details = job.Details;
        Title = details.Title;
        Description = details.Description;
        Notes = details.Notes;
        CustomerReference = details.CustomerReference;
        CustomerEntryText = details.Contact.Name;
        Phone = details.Contact.Phone ?? string.Empty;
        Email = details.Contact.Email ?? string.Empty;
        PostalAddress.Load(details.Contact.Address, details.Contact.PostalAddressDetails);
        SiteAddress.Load(details.ServiceAddress, details.ServiceAddressDetails);
        // Compared before _contactCustomerId is overwritten. A job keeping the same contact keeps
        // the label already read, while a changed contact clears it until LoadCustomerLabelsAsync
        // reads the new one.
        if (details.Contact.ContactCustomerId != _contactCustomerId) ContactEntryText = string.Empty;
        _customerId = details.Contact.CustomerId;
        _contactCustomerId = details.Contact.ContactCustomerId;
        WorkSettingIndex = details.WorkSetting == JobWorkSetting.OnSite ? 1 : 0;
        // Converts the stored schedule into the local zone, with the stored values as the
        // fallback.
        var (date, time) = LocalSchedule(details);
        // The date is held at midnight; the time goes separately into AppointmentTime.
        Date = date?.ToDateTime(TimeOnly.MinValue);
        AppointmentTime = time?.ToTimeSpan();
        _assigneeId = job.AssignedToAccountId;
        // Runs while _loading is still set, so picking the loaded assignee in the list is not
        // taken as a user choice.
        SelectAssignee();
        Items.Load(details.Items);
        CurrentItemChecks.Clear();
        // The item checks are rebuilt from the job's items. Each one counts as accounted for when
        // its id appears in the job's AccountedItemIds.
        foreach (var item in details.Items)
            CurrentItemChecks.Add(new(item.ItemId, item.Name, job.AccountedItemIds.Contains(item.ItemId)));
        // Leaving edit mode runs RefreshState while _loading is still true, so IsDirty reads false
        // at that point.
        IsEditing = false;
        _loading = false;
        // Taken only after every field is set, so the freshly loaded job compares clean. The
        // RefreshState that follows then notifies against the new baseline.
        _baseline = Signature();
        RefreshState();
    }

    private static (DateOnly? Date, TimeOnly? Time) LocalSchedule(JobDetailsDto details)
    {
        try { return JobLocalTime.From(details, TimeZoneInfo.Local); }
        catch
        {
            // An unknown zone, or a time in a daylight-saving gap, shows the stored values as they are.
            var workshop = details.WorkSetting == JobWorkSetting.Workshop;
            return workshop ? (details.DueDate, details.DueTime) : (details.AppointmentDate, details.AppointmentTime);
        }
    }

    /// <summary>Prefills a new job from a saved quote; the save then links the two.</summary>
    public void InitializeFromQuote(QuoteDto quote)
    {
        // Does nothing once the job exists, or for a quote from another organization.
        if (IsSaved || quote.OrganizationId != OrganizationId) return;
        _sourceQuote = quote;
        Title = quote.Details.Title;
        Description = quote.Details.Description;
        CustomerEntryText = quote.Details.Recipient.Name;
        Phone = quote.Details.Recipient.Phone ?? string.Empty;
        Email = quote.Details.Recipient.Email ?? string.Empty;
        PostalAddress.Load(quote.Details.Recipient.Address, quote.Details.Recipient.PostalAddressDetails);
        // Only the link ids come from the quote. The contact's name is read by
        // LoadCustomerLabelsAsync, which InitializeCreationPreferencesAsync calls for a new job.
        _customerId = quote.CustomerId;
        _contactCustomerId = quote.ContactCustomerId;
        // No new baseline is taken here, so the prefilled fields count as unsaved edits.
        RefreshState();
    }

    [RelayCommand(CanExecute = nameof(CanStartEditing))]
    private void BeginEdit()
    {
        // The guard repeats CanExecute, so a direct Execute call made while the state has moved on
        // does nothing.
        if (CanStartEditing) IsEditing = true;
    }

    public void CancelEditing()
    {
        // An unsaved job has nothing to return to, and a busy editor must not be reloaded
        // mid-operation.
        if (IsBusy || _saved is null) return;
        // A parked newer copy is taken at the same time as the edits are dropped.
        Load(_remote ?? _saved);
        ErrorMessage = string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task SaveAsync()
    {
        // A half-entered item row is committed first. If it cannot be committed, the save stops
        // before anything is sent.
        if (!CanEdit || !Items.TryCommitPending()) return;
        var details = BuildDetails();
        ErrorMessage = StatusMessage = string.Empty;
        if (Validate(details) is { } problem)
        {
            ErrorMessage = problem;
            return;
        }
        // Captured before the call, because Load sets _saved and IsSaved would already read true
        // afterwards.
        var created = !IsSaved;
        // If the organization selection changes during the await, the reply is ignored and
        // _saveUnconfirmed stays set.
        var scope = _session.Selected;
        var saved = false;
        IsBusy = true;
        try
        {
            // Set before sending, so a lost reply leaves the outcome for a live read to settle.
            _saveUnconfirmed = true;
            // ExpectedRevision is 0 for a new job and the loaded revision otherwise, so the server
            // can reject a save based on a stale copy.
            var response = await _jobs.SaveAsync(new SaveJobAction
            {
                OrganizationId = OrganizationId,
                JobId = JobId,
                ExpectedRevision = Revision,
                Details = details,
                Assignment = new JobAssignmentInputDto { AccountId = _assigneeId },
                // The source records travel only with the save that creates the job.
                SourceIntakeId = created ? _capture?.IntakeId : null,
                ExpectedIntakeRevision = created ? _capture?.Revision : null,
                SourceQuoteId = created ? _sourceQuote?.QuoteId : null,
                ExpectedQuoteRevision = created ? _sourceQuote?.Revision : null
            });
            if (!ReferenceEquals(scope, _session.Selected)) return;
            // Only a transport or server failure may have stored the job anyway.
            _saveUnconfirmed = response?.Error?.Type is ErrorType.Network or ErrorType.NetworkError or ErrorType.NetworkException
                or ErrorType.Timeout or ErrorType.TimeoutException or ErrorType.RequestTimeout or ErrorType.Unreachable
                or ErrorType.ServiceUnavailable or ErrorType.InternalError or ErrorType.InternalServerError or ErrorType.ResponseUncertain;
            if (response?.Success != true || response.Data is not { } job)
            {
                ErrorMessage = response?.ErrorMessage ?? "The job could not be saved. Your entries are still here.";
                // A stale revision offers Use latest.
                if (response?.Error?.Type is ErrorType.Conflict or ErrorType.ConcurrencyConflict or ErrorType.Concurrency)
                    HasRemoteChanges = true;
                return;
            }
            // The print request is recorded only on creation, and only while the print permission
            // holds.
            if (created) PrintCreatedJob = PrintOnCreate && Can("jobs.print");
            // Applies the server's copy: the new revision, a fresh baseline, and view mode.
            Load(job);
            StatusMessage = created ? "Job created." : "Job saved.";
            saved = true;
            await _onSaved();
        }
        catch
        {
            ErrorMessage = "The save could not be confirmed. Your entries are still here. Reconnect to check the saved job before trying again.";
        }
        finally
        {
            IsBusy = false;
            // Raised once idle, so a handler that closes the window sees no pending work.
            if (saved) Saved?.Invoke();
        }
        // A created job may link a contact whose label has not been read yet.
        if (saved && created) await LoadCustomerLabelsAsync();
        // The save adds a history entry, so what hangs off the job is read again.
        if (saved) await RefreshRelatedAsync();
    }

    public async Task ReloadAsync()
    {
        // An unsaved job can reload only once an unconfirmed save may have created it.
        if (IsBusy || (!IsSaved && !_saveUnconfirmed)) return;
        var scope = _session.Selected;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Uses the same JobId, so this also finds a job created by a save whose reply was
            // lost.
            var response = await _jobs.GetAsync(new GetJobRequest { OrganizationId = OrganizationId, JobId = JobId });
            if (!ReferenceEquals(scope, _session.Selected)) return;
            if (response?.Success == true && response.Data is { } job)
            {
                _saveUnconfirmed = false;
                Load(job);
                // An open completion draft is handed the reloaded job as well.
                CompletionDraft?.Observe(job);
            }
            else ErrorMessage = response?.ErrorMessage ?? "The job could not be reloaded.";
        }
        catch { ErrorMessage = "The job could not be reloaded. Your entries are still here."; }
        finally { IsBusy = false; }
        await RefreshRelatedAsync();
    }

    /// <summary>
    /// Created on first use with three parts: a gate that holds only while idle, the read itself,
    /// and an error setter. Later calls reuse the same instance.
    /// </summary>
    public Task RefreshLiveAsync() => (_liveRefresh ??= new LiveRefresh(
        () => !IsBusy,
        ReadLiveAsync,
        () => ErrorMessage = "The latest job could not be loaded. Check your connection.")).RequestAsync();

    private async Task ReadLiveAsync()
    {
        // Reads only a saved job, or an unsaved one whose interrupted save may have stored it.
        if ((!IsSaved && !_saveUnconfirmed) || !Can("jobs.view")) return;
        var scope = _session.Selected;
        var response = await _jobs.GetAsync(new GetJobRequest { OrganizationId = OrganizationId, JobId = JobId });
        if (!ReferenceEquals(scope, _session.Selected)) return;
        // A local operation began during the read; the read is queued again instead of applied.
        if (IsBusy)
        {
            // The read result is not applied while busy. Another read is requested instead.
            await _liveRefresh!.RequestAsync();
            return;
        }
        if (response?.Success == true && response.Data is { } job)
        {
            _saveUnconfirmed = false;
            ApplyLive(job);
            await RefreshRelatedAsync();
        }
        else if (!IsSaved && response?.Error?.Type == ErrorType.NotFound)
        {
            _saveUnconfirmed = false;
            ErrorMessage = "The interrupted save did not create this job. Review your entries and save when ready.";
        }
        else ErrorMessage = response?.ErrorMessage ?? "The latest job could not be loaded.";
    }

    private void ApplyLive(JobDto job)
    {
        // Only strictly newer revisions of this job apply, so a late read never rolls back a save.
        if (job.JobId != JobId || job.OrganizationId != OrganizationId || job.Revision <= Revision) return;
        CompletionDraft?.Observe(job);
        // Unsaved edits are never overwritten; the newer copy waits for Cancel edits or Use latest.
        if (IsDirty)
        {
            _remote = job;
            HasRemoteChanges = true;
            RefreshState();
            return;
        }
        // Edit mode carries over only if the newer copy is still open and not archived. Since
        // nothing is dirty here, no edits are lost either way.
        var editing = IsEditing && !job.IsArchived && job.Status == JobStatus.Open;
        Load(job);
        // Set after Load, because Load always leaves edit mode.
        IsEditing = editing;
    }

    /// <summary>Reloads what hangs off the saved job: history, sign-offs and stock needs.</summary>
    private Task RefreshRelatedAsync() => !IsSaved ? Task.CompletedTask : Task.WhenAll(
        _historyStarted ? LoadHistoryAsync(_historyPage) : Task.CompletedTask,
        _historyStarted ? LoadCompletionsAsync(_completionPage) : Task.CompletedTask,
        LoadStockRequirementsAsync());

    /// <summary>A saved job links the new customer on the server, so the job is read again.</summary>
    public Task RefreshAfterCustomerLinkAsync() => RefreshLiveAsync();

    [RelayCommand(CanExecute = nameof(CanCreateCustomer))]
    private void CreateCustomer()
    {
        // Raising the event hands customer creation to the window.
        if (CanCreateCustomer) CustomerCreationRequested?.Invoke();
    }

    /// <summary>Ends the busy state of the customer window; a customer saved while editing is linked.</summary>
    public async Task CompleteCustomerCreationAsync(CustomerDto? customer)
    {
        // Clears the busy state whatever the outcome. With a null customer, or outside edit mode,
        // nothing else changes.
        IsBusy = false;
        if (customer is not null && IsEditing)
        {
            // Links through SelectCustomerSuggestion, which repeats its own CanEdit, archive,
            // merge and organization checks.
            SelectCustomerSuggestion(customer);
            await LoadCustomerLabelsAsync();
        }
    }

    public async Task<IReadOnlyList<CustomerDto>> SuggestCustomersAsync(string? text, bool contacts, CancellationToken cancellationToken = default)
    {
        // Returns an empty list when selection is not allowed, when contacts are asked for with no
        // linked customer, or when the call is already cancelled.
        if (!CanSelectCustomer || _customers is null || (contacts && _customerId is null)
            || cancellationToken.IsCancellationRequested) return [];
        var scope = _session.Selected;
        try
        {
            // Contacts are the people linked to the chosen customer.
            var response = await _customers.GetPageAsync(new GetCustomersRequest
            {
                OrganizationId = OrganizationId,
                Search = text?.Trim() ?? string.Empty,
                RelatedToCustomerId = contacts ? _customerId : null
            }, cancellationToken);
            // The reply is dropped if the organization changed, selection access was lost, or the
            // caller cancelled during the request.
            if (!ReferenceEquals(scope, _session.Selected) || !CanSelectCustomer || cancellationToken.IsCancellationRequested) return [];
            // Archived and merged customers are left out, matching the checks in the two Select
            // methods.
            return response?.Success == true && response.Data is { } page
                ? page.Items.Where(customer => !customer.IsArchived && !customer.IsMerged).ToArray()
                : [];
        }
        catch { return []; }
    }

    /// <summary>Links the customer and copies its name, phone, email and postal address.</summary>
    public void SelectCustomerSuggestion(CustomerDto customer)
    {
        // Refuses archived, merged or foreign customers even if they arrive by another path than
        // the suggestion list.
        if (!CanEdit || customer.IsArchived || customer.IsMerged || customer.OrganizationId != OrganizationId) return;
        _customerId = customer.CustomerId;
        // Contacts belong to a customer, so choosing a different customer drops the current
        // contact.
        _contactCustomerId = null;
        ContactEntryText = string.Empty;
        CustomerEntryText = customer.Details.Name;
        // A blank phone falls back to the customer's mobile, then to empty text.
        Phone = Blank(customer.Details.Phone) ?? customer.Details.Mobile ?? string.Empty;
        Email = customer.Details.Email ?? string.Empty;
        PostalAddress.Load(customer.Details.Address, customer.Details.PostalAddressDetails);
        RefreshState();
    }

    public void SelectContactSuggestion(CustomerDto contact)
    {
        // The contact has to be someone other than the linked customer, and it needs a customer to
        // belong to.
        if (!CanEdit || _customerId is null || contact.IsArchived || contact.IsMerged
            || contact.CustomerId == _customerId || contact.OrganizationId != OrganizationId) return;
        _contactCustomerId = contact.CustomerId;
        ContactEntryText = contact.Details.Name;
        RefreshState();
    }

    private bool CanClearCustomer => CanEdit && HasCustomerLink;
    private bool CanClearContact => CanEdit && HasSeparateContact;

    /// <summary>Unlinks the customer; the typed details stay.</summary>
    [RelayCommand(CanExecute = nameof(CanClearCustomer))]
    private void ClearCustomer()
    {
        if (!CanClearCustomer) return;
        // Only the links are removed. The typed name, phone, email and address stay in the form.
        _customerId = _contactCustomerId = null;
        ContactEntryText = string.Empty;
        RefreshState();
    }

    [RelayCommand(CanExecute = nameof(CanClearContact))]
    private void ClearContact()
    {
        if (!CanClearContact) return;
        _contactCustomerId = null;
        ContactEntryText = string.Empty;
        RefreshState();
    }

    /// <summary>Reads the linked contact person's name, which the job itself does not store.</summary>
    public async Task LoadCustomerLabelsAsync()
    {
        // Nothing is read without a contact link or customer access.
        if (_contactCustomerId is not { } contactId || _customers is null || !CanViewCustomers) return;
        var scope = _session.Selected;
        try
        {
            var response = await _customers.GetAsync(new GetCustomerRequest { OrganizationId = OrganizationId, CustomerId = contactId });
            // Applied only if the scope is the same and the contact has not changed during the
            // read, so a newer choice keeps its own label.
            if (ReferenceEquals(scope, _session.Selected) && _contactCustomerId == contactId && response?.Success == true && response.Data is { } contact)
                ContactEntryText = contact.DisplayName;
        }
        catch { /* The contact link still saves without its label. */ }
    }

    public async Task LoadAssigneesAsync()
    {
        // Can already includes jobs.view, so this is the bare access check.
        if (!Can("jobs.view")) return;
        var scope = _session.Selected;
        try
        {
            var response = await _jobs.GetMembersAsync(new GetJobMembersRequest { OrganizationId = OrganizationId });
            if (!ReferenceEquals(scope, _session.Selected)) return;
            if (response?.Success != true || response.Data is not { } data)
            {
                AssignmentError = response?.ErrorMessage ?? "Staff could not be loaded. The job keeps its current assignment.";
                return;
            }
            AssignmentError = string.Empty;
            // Unassigned always comes first, so it can be chosen to clear the assignment.
            var members = new List<JobMemberDto> { Unassigned };
            members.AddRange(data.Members);
            // A former member stays selectable, so loading staff never changes the assignment.
            if (_assigneeId is { } current && members.All(member => member.AccountId != current))
                members.Add(new JobMemberDto { AccountId = current, DisplayName = _saved?.AssignedToName ?? "Former member" });
            // Swapping the list can make a selector clear SelectedAssignee. _loading keeps that
            // from counting as a choice, and its previous value is restored afterwards.
            var wasLoading = _loading;
            _loading = true;
            Assignees = members;
            _loading = wasLoading;
            // Picks the current assignee again within the new list.
            SelectAssignee();
        }
        catch { AssignmentError = "Staff could not be loaded. The job keeps its current assignment."; }
    }

    private void SelectAssignee()
    {
        var wasLoading = _loading;
        _loading = true;
        // A null assignee matches the Unassigned entry through Guid.Empty. An id missing from the
        // list leaves the selection null.
        SelectedAssignee = Assignees.FirstOrDefault(member => member.AccountId == (_assigneeId ?? Guid.Empty));
        _loading = wasLoading;
        // Raised even during a load, because the display can change when the member list arrives.
        OnPropertyChanged(nameof(AssignedToDisplay));
    }

    public async Task LoadItemSuggestionsAsync()
    {
        if (!Can("jobs.view")) return;
        var scope = _session.Selected;
        try
        {
            var response = await _jobs.GetItemSuggestionsAsync(new GetJobItemSuggestionsRequest { OrganizationId = OrganizationId });
            if (!ReferenceEquals(scope, _session.Selected)) return;
            if (response?.Success != true || response.Data is not { } data)
            {
                ItemSuggestionsError = response?.ErrorMessage ?? "Suggested items could not be loaded.";
                return;
            }
            ItemSuggestionsError = string.Empty;
            // Only names are kept. RefreshItemChoices merges them with the job's own rows.
            _suggestions = data.Items.Select(item => item.Name).ToArray();
            RefreshItemChoices();
        }
        catch { ItemSuggestionsError = "Suggested items could not be loaded. Items can still be typed."; }
    }

    /// <summary>
    /// While editing, the organisation's suggestions are offered beside the job's own items; in
    /// view mode only the job's items show. The list is rebuilt only when its names change.
    /// </summary>
    private void RefreshItemChoices()
    {
        // Names are trimmed, blanks dropped, and duplicates removed case-insensitively, keeping
        // the first seen. For example, suggestions "Pump" and "hose" with rows "Hose " and "" give
        // "Pump" and "hose".
        var names = (IsEditing ? _suggestions : []).Concat(Items.Rows.Select(row => row.Name ?? string.Empty))
            .Select(name => name.Trim()).Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // An ordinal comparison in order. When the names match, the existing choices are refreshed
        // in place and keep their identity for bindings; otherwise new ones are built.
        if (names.SequenceEqual(ItemChoices.Select(choice => choice.Name)))
            foreach (var choice in ItemChoices) choice.Refresh();
        else ItemChoices = names.Select(name => new JobItemSuggestionViewModel(name, Items)).ToArray();
    }

    /// <summary>
    /// Item changes can add or rename choices, and they also affect the dirty state and the
    /// commands.
    /// </summary>
    private void OnItemsChanged()
    {
        RefreshItemChoices();
        OnPropertyChanged(nameof(IsDirty));
        RefreshCommands();
    }

    /// <summary>
    /// Address text is part of the signature, so any address change can change IsDirty.
    /// </summary>
    private void OnAddressChanged()
    {
        OnPropertyChanged(nameof(IsDirty));
        RefreshCommands();
    }

    /// <summary>
    /// Called when the window opens. A new job takes the organisation's creation defaults (print
    /// choice and date offset); a saved job has none, so its history and sign-offs load instead.
    /// </summary>
    public async Task InitializeCreationPreferencesAsync()
    {
        // A saved job has no creation defaults; its history and sign-offs load instead.
        if (IsSaved)
        {
            await InitializeHistoryAsync();
            return;
        }
        // A job prefilled from a quote may already carry a contact whose name is needed.
        await LoadCustomerLabelsAsync();
        if (!Can("jobs.create")) return;
        var scope = _session.Selected;
        try
        {
            var response = await _jobs.GetCreationPreferencesAsync(new GetJobCreationPreferencesRequest { OrganizationId = OrganizationId });
            // Also stops if the job was saved while the defaults were being read.
            if (!ReferenceEquals(scope, _session.Selected) || IsSaved) return;
            if (response?.Success != true || response.Data is not { } preferences)
            {
                CreationPreferencesMessage = "Job defaults could not be loaded.";
                return;
            }
            CreationPreferencesMessage = string.Empty;
            // Captured before the defaults are applied. A clean form takes a new baseline so the
            // defaults do not count as edits, while a form with edits keeps its old baseline.
            var wasDirty = IsDirty;
            PrintOnCreate = preferences.PrintJobCard;
            // A date the user already picked is kept.
            if (!_dateChosen && Date is null)
                Date = DateTime.Today.AddDays(Math.Clamp(preferences.DefaultDateOffsetDays, 0, JobLimits.MaximumDateOffsetDays));
            if (!wasDirty) _baseline = Signature();
            RefreshState();
        }
        catch { CreationPreferencesMessage = "Job defaults could not be loaded."; }
    }

    /// <summary>Keeps the date the user is choosing from being replaced by the default.</summary>
    public void PreserveDateChoice() => _dateChosen = true;

    /// <summary>Loads the first page of history and sign-offs once; later calls do nothing.</summary>
    public async Task InitializeHistoryAsync()
    {
        if (!IsSaved || _historyStarted) return;
        // Set before the await, so a second call made while the first is loading does nothing.
        _historyStarted = true;
        // The first pages of history and sign-offs, plus the contact label, are read together.
        await Task.WhenAll(LoadHistoryAsync(1), LoadCompletionsAsync(1), LoadCustomerLabelsAsync());
    }

    [RelayCommand(CanExecute = nameof(CanPreviousHistory))]
    private Task PreviousHistoryAsync() => LoadHistoryAsync(_historyPage - 1);

    [RelayCommand(CanExecute = nameof(HasMoreHistory))]
    private Task NextHistoryAsync() => LoadHistoryAsync(_historyPage + 1);

    private async Task LoadHistoryAsync(int page)
    {
        // The counter is bumped before the guards, so even a refused load makes older in-flight
        // replies stale.
        var request = ++_historyRequest;
        if (!IsSaved || !Can("jobs.view") || page < 1) return;
        var scope = _session.Selected;
        try
        {
            var response = await _jobs.GetActivityAsync(new GetJobActivityRequest { OrganizationId = OrganizationId, JobId = JobId, PageNumber = page });
            // A reply to a superseded request, or one for another organization scope, is dropped.
            if (request != _historyRequest || !ReferenceEquals(scope, _session.Selected)) return;
            if (response?.Success != true || response.Data is not { } data)
            {
                HistoryError = response?.ErrorMessage ?? "Job history could not be loaded.";
                return;
            }
            HistoryError = string.Empty;
            // The page number is taken from the reply, not from the request.
            History.Refresh(data.Items.Select(item => new JobActivityItemViewModel(item)), (JobId, data.PageNumber));
            _historyPage = data.PageNumber;
            HasMoreHistory = data.HasMore;
            OnPropertyChanged(nameof(HistoryPageDisplay));
            // The page buttons depend on _historyPage and HasMoreHistory, so both are notified
            // after the page changes.
            PreviousHistoryCommand.NotifyCanExecuteChanged();
            NextHistoryCommand.NotifyCanExecuteChanged();
        }
        catch { if (request == _historyRequest) HistoryError = "Job history could not be loaded."; }
    }

    [RelayCommand(CanExecute = nameof(CanPreviousCompletion))]
    private Task PreviousCompletionAsync() => LoadCompletionsAsync(_completionPage - 1);

    [RelayCommand(CanExecute = nameof(HasMoreCompletions))]
    private Task NextCompletionAsync() => LoadCompletionsAsync(_completionPage + 1);

    private async Task LoadCompletionsAsync(int page)
    {
        // Uses the same stale-reply guard as the history pages, with its own counter.
        var request = ++_completionRequest;
        if (!IsSaved || !Can("jobs.view") || page < 1) return;
        var scope = _session.Selected;
        try
        {
            var response = await _jobs.GetCompletionsAsync(new GetJobCompletionsRequest { OrganizationId = OrganizationId, JobId = JobId, PageNumber = page });
            if (request != _completionRequest || !ReferenceEquals(scope, _session.Selected)) return;
            if (response?.Success != true || response.Data is not { } data)
            {
                CompletionError = response?.ErrorMessage ?? "Sign-off records could not be loaded.";
                return;
            }
            CompletionError = string.Empty;
            // The whole page of records is replaced, not appended to.
            Completions.Clear();
            foreach (var record in data.Items) Completions.Add(new JobCompletionRecordViewModel(record));
            _completionPage = data.PageNumber;
            HasMoreCompletions = data.HasMore;
            // HasCompletions is computed from the collection, so it is notified by name.
            OnPropertyChanged(nameof(HasCompletions));
            OnPropertyChanged(nameof(CompletionPageDisplay));
            PreviousCompletionCommand.NotifyCanExecuteChanged();
            NextCompletionCommand.NotifyCanExecuteChanged();
        }
        catch { if (request == _completionRequest) CompletionError = "Sign-off records could not be loaded."; }
    }

    /// <summary>Stock the job's accepted quotes still need, with shortages first.</summary>
    public async Task LoadStockRequirementsAsync()
    {
        // Clears the list whenever stock needs cannot be shown, so a lost permission hides rows
        // that were already loaded.
        if (!IsSaved || !Can("quotes.view"))
        {
            StockRequirements = [];
            return;
        }
        var scope = _session.Selected;
        try
        {
            var response = await _jobs.GetStockRequirementsAsync(new GetJobStockRequirementsRequest { OrganizationId = OrganizationId, JobId = JobId });
            if (!ReferenceEquals(scope, _session.Selected)) return;
            if (response?.Success != true || response.Data is not { } data)
            {
                StockError = response?.ErrorMessage ?? "Stock needs could not be loaded.";
                return;
            }
            StockError = string.Empty;
            // Only rows with a positive outstanding quantity are kept.
            StockRequirements = QuoteStockSummaryViewModel.ForStockedItems(data.Items.Where(row => row.OutstandingQuantity > 0));
        }
        catch { StockError = "Stock needs could not be loaded."; }
    }

    [RelayCommand(CanExecute = nameof(CanComplete))]
    private void Complete()
    {
        // False asks for a full sign-off, not just an item-check update.
        if (CanComplete) CompletionRequested?.Invoke(false);
    }

    [RelayCommand(CanExecute = nameof(CanUpdateItems))]
    private void UpdateItems()
    {
        if (CanUpdateItems) CompletionRequested?.Invoke(true);
    }

    /// <summary>
    /// Opens the sign-off (or item-check) draft for the saved job; null when one is already open
    /// or the job cannot take it now.
    /// </summary>
    public JobCompletionViewModel? CreateCompletionDraft(bool itemsOnly, string performedBy, Guid? currentAccountId = null)
    {
        // Only one draft may be open at a time.
        if (CompletionDraft is not null) return null;
        // Each kind of draft is checked against its own permission, and a refusal explains why.
        if (itemsOnly ? !CanUpdateItems : !CanComplete)
        {
            ErrorMessage = itemsOnly ? "Item checks cannot be updated now. Save or cancel your edits and check your access."
                : "This job cannot be completed now. It must be open, saved and unchanged, and you need access to complete jobs.";
            return null;
        }
        // Reset here, so CloseCompletionDraftAsync learns only whether this draft saved.
        _completionSaved = false;
        // The draft gets the saved job, whether it is a completion (the opposite of itemsOnly),
        // and a callback that loads whatever job the draft saves.
        CompletionDraft = new JobCompletionViewModel(_jobs, _session, _saved!, !itemsOnly, performedBy, OnCompletionSavedAsync, currentAccountId);
        return CompletionDraft;
    }

    private async Task OnCompletionSavedAsync(JobDto job)
    {
        // Read before Load, while the draft is still attached.
        var completion = CompletionDraft?.IsCompletion == true;
        Load(job);
        _completionSaved = true;
        // The message says whether items were checked, the job was completed, or completion also
        // closed it.
        StatusMessage = !completion ? "Item checks saved."
            : job.Status == JobStatus.Closed ? "Job completed and closed." : "Job completed.";
        await _onSaved();
    }

    /// <summary>Releases the draft; after a save the sign-offs and stock needs are read again.</summary>
    public async Task CloseCompletionDraftAsync()
    {
        CompletionDraft = null;
        RefreshState();
        // A draft that closed without saving needs no reload.
        if (!_completionSaved) return;
        _completionSaved = false;
        await RefreshRelatedAsync();
    }

    [RelayCommand(CanExecute = nameof(CanCloseJob))]
    private Task CloseJobAsync() => MoveAsync(JobStatus.Closed, CanCloseJob, "Job closed.");

    [RelayCommand(CanExecute = nameof(CanReturnForReview))]
    private Task ReturnForReviewAsync() => MoveAsync(JobStatus.Completed, CanReturnForReview, "Job returned for review.");

    [RelayCommand(CanExecute = nameof(CanReopen))]
    private Task ReopenAsync() => MoveAsync(JobStatus.Open, CanReopen, "Job reopened.");

    /// <summary>
    /// Permission is checked when the command runs. The move carries the loaded revision, so a
    /// stale copy cannot change status.
    /// </summary>
    private Task MoveAsync(JobStatus target, bool allowed, string done) => !allowed ? Task.CompletedTask
        : ChangeAsync(() => _jobs.SetStatusAsync(new SetJobStatusAction
        {
            OrganizationId = OrganizationId, JobId = JobId, ExpectedRevision = Revision, Status = target
        }), done);

    [RelayCommand(CanExecute = nameof(CanArchive))]
    private Task ArchiveOrRestoreAsync()
    {
        if (!CanArchive) return Task.CompletedTask;
        // Archive or restore is decided from the current state when the command runs.
        var archive = !IsArchived;
        return ChangeAsync(() => _jobs.SetArchivedAsync(new SetJobArchivedAction
        {
            OrganizationId = OrganizationId, JobId = JobId, ExpectedRevision = Revision, Archived = archive
        }), archive ? "Job archived." : "Job restored.");
    }

    /// <summary>Shared path for status moves and archiving: the server's job replaces the local one.</summary>
    private async Task ChangeAsync(Func<Task<CommandResponse<JobDto>>> send, string done)
    {
        // Captured before sending, so a reply arriving after an organization switch is ignored.
        var scope = _session.Selected;
        IsBusy = true;
        ErrorMessage = StatusMessage = string.Empty;
        try
        {
            // The caller's delegate builds the request when it is called, with the revision
            // current at that time.
            var response = await send();
            if (!ReferenceEquals(scope, _session.Selected)) return;
            if (response?.Success != true || response.Data is not { } job)
            {
                ErrorMessage = response?.ErrorMessage ?? "The job could not be updated.";
                return;
            }
            // The returned job replaces the local one, with a new baseline and view mode.
            Load(job);
            StatusMessage = done;
            await _onSaved();
        }
        catch { ErrorMessage = "The change could not be confirmed. Reload this job before trying again."; }
        finally { IsBusy = false; }
        // Runs after the busy state has ended, whatever the outcome; RefreshRelatedAsync itself
        // skips an unsaved job.
        await RefreshRelatedAsync();
    }

    public void RefreshState()
    {
        // The address editors have no view of this class, so the edit state is pushed into them.
        PostalAddress.CanEdit = SiteAddress.CanEdit = CanEdit;
        PostalAddress.IsEditing = SiteAddress.IsEditing = IsEditing;
        Items.RefreshAccess();
        RefreshItemChoices();
        // These computed properties have no backing fields, so each one is notified by name
        // whenever the state might have changed.
        foreach (var name in new[]
        {
            nameof(IsSaved), nameof(IsArchived), nameof(SavedJob), nameof(Revision), nameof(IsDirty), nameof(CanEdit),
            nameof(CanAssign), nameof(CanSelectCustomer), nameof(CanCreateCustomer), nameof(CanAct), nameof(CanStartEditing),
            nameof(CanComplete), nameof(CanUpdateItems), nameof(CanCloseJob), nameof(CanReturnForReview), nameof(CanReopen),
            nameof(CanArchive), nameof(CanPrint), nameof(ShowPrintOnCreate), nameof(CanInvoiceCompletion), nameof(CanViewCustomers),
            nameof(CanViewQuotes), nameof(CanViewInvoices), nameof(HasCustomerLink), nameof(HasSeparateContact), nameof(ShowContactEntry),
            nameof(WindowTitle), nameof(EditorTitle), nameof(NumberDisplay), nameof(StatusDisplay), nameof(SaveLabel), nameof(ArchiveLabel),
            nameof(SourceNotes), nameof(HasSourceNotes), nameof(HasRecordedItems), nameof(CurrentItemsSummary), nameof(AssignedToDisplay),
            nameof(SettingDisplay), nameof(ScheduleLabel), nameof(DateDisplay), nameof(TimeDisplay)
        }) OnPropertyChanged(name);
        RefreshCommands();
    }

    /// <summary>
    /// Notifies the commonly bound flags and re-queries every command's CanExecute.
    /// </summary>
    private void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanAct));
        OnPropertyChanged(nameof(CanStartEditing));
        OnPropertyChanged(nameof(CanArchive));
        SaveCommand.NotifyCanExecuteChanged();
        BeginEditCommand.NotifyCanExecuteChanged();
        CompleteCommand.NotifyCanExecuteChanged();
        UpdateItemsCommand.NotifyCanExecuteChanged();
        CloseJobCommand.NotifyCanExecuteChanged();
        ReturnForReviewCommand.NotifyCanExecuteChanged();
        ReopenCommand.NotifyCanExecuteChanged();
        ArchiveOrRestoreCommand.NotifyCanExecuteChanged();
        CreateCustomerCommand.NotifyCanExecuteChanged();
        ClearCustomerCommand.NotifyCanExecuteChanged();
        ClearContactCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Catches the generated notifications of the edited fields. Address, item and assignee changes
    /// arrive through their own handlers instead.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Every edited field takes part in the dirty signature.
        if (!_loading && e.PropertyName is nameof(Title) or nameof(Description) or nameof(Notes) or nameof(CustomerReference)
            or nameof(CustomerEntryText) or nameof(Phone) or nameof(Email) or nameof(WorkSettingIndex) or nameof(Date)
            or nameof(AppointmentTime))
        {
            // IsDirty is not in the list above, so this nested notification does not loop.
            OnPropertyChanged(nameof(IsDirty));
            RefreshCommands();
        }
    }

    /// <summary>
    /// The display, the label and the schedule fields that BuildDetails fills all depend on the
    /// setting.
    /// </summary>
    partial void OnWorkSettingIndexChanged(int value)
    {
        OnPropertyChanged(nameof(WorkSetting));
        OnPropertyChanged(nameof(SettingDisplay));
        OnPropertyChanged(nameof(ScheduleLabel));
    }

    partial void OnDateChanged(DateTime? value) => OnPropertyChanged(nameof(DateDisplay));
    partial void OnAppointmentTimeChanged(TimeSpan? value) => OnPropertyChanged(nameof(TimeDisplay));

    partial void OnSelectedAssigneeChanged(JobMemberDto? value)
    {
        // A list swap may clear the selection for a moment; that is not a choice.
        if (_loading || value is null || !CanAssign) return;
        // The Unassigned entry maps back to null.
        _assigneeId = value.AccountId == Guid.Empty ? null : value.AccountId;
        OnPropertyChanged(nameof(AssignedToDisplay));
        // The assignee is part of the signature, so picking one can change IsDirty.
        OnPropertyChanged(nameof(IsDirty));
        RefreshCommands();
    }

    /// <summary>
    /// Edit mode changes the edit rights, the address editors, the item choices and the titles, so
    /// everything is refreshed.
    /// </summary>
    partial void OnIsEditingChanged(bool value) => RefreshState();
    /// <summary>
    /// A parked remote copy blocks editing through CanEdit and CanAct.
    /// </summary>
    partial void OnHasRemoteChangesChanged(bool value) => RefreshState();
    /// <summary>
    /// An open draft blocks CanAct, CanArchive and the commands built on them.
    /// </summary>
    partial void OnCompletionDraftChanged(JobCompletionViewModel? value) => RefreshState();

    partial void OnIsBusyChanged(bool value)
    {
        // Busy changes affect CanEdit, CanAct and every command.
        RefreshState();
        // A live read deferred while busy runs once the editor is idle.
        if (!value) _liveRefresh?.ResumeAsync();
    }

    /// <summary>
    /// The shortage flag is derived from the rows, so it follows each replacement of the list.
    /// </summary>
    partial void OnStockRequirementsChanged(IReadOnlyList<QuoteStockSummaryViewModel> value) => OnPropertyChanged(nameof(HasStockShortages));
    /// <summary>
    /// The next-page commands take their CanExecute from these flags.
    /// </summary>
    partial void OnHasMoreHistoryChanged(bool value) => NextHistoryCommand.NotifyCanExecuteChanged();
    partial void OnHasMoreCompletionsChanged(bool value) => NextCompletionCommand.NotifyCanExecuteChanged();
}
