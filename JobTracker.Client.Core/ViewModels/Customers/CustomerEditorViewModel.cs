/*
 * Drives a customer editor that holds the editable customer fields and two address editors. It
 * tracks unsaved edits by comparing a JSON snapshot of BuildDetails with the snapshot taken at the
 * last load. Saves, archive and restore, contact links and reloads all go through the customers
 * service. Each call captures the selected organization session first and drops its result if the
 * session changed in the meantime. Populate is the only place a server record replaces the field
 * values. RefreshState then re-raises every derived flag and command state, and live refresh
 * either applies newer server revisions or holds them back while local edits are unsaved.
 */
using System.ComponentModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Addresses;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Shared.Commands.Requests.Customers;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Jobs;

namespace JobTracker.Client.Core.ViewModels.Customers;

public sealed partial class CustomerEditorViewModel : ObservableObject
{
	private readonly ICustomersClientService _customers;
	private readonly IJobsClientService _jobs;
	private readonly OrganizationSessionStore _session;
	private readonly Func<Task> _onSaved;
	/// <summary>
	/// The job or quote a new customer is being created from; its contact prefills the fields, and
	/// its id and revision are sent with the save.
	/// </summary>
	private readonly JobDto? _sourceJob;
	private readonly QuoteDto? _sourceQuote;
	/// <summary>
	/// Last record loaded from or confirmed by the server; null until the customer exists, and the
	/// source of Revision, IsSaved and WindowTitle.
	/// </summary>
	private CustomerDto? _saved;
	/// <summary>
	/// JSON of BuildDetails captured after each load or prefill; IsDirty compares the current
	/// snapshot against it.
	/// </summary>
	private string _baseline = string.Empty;
	/// <summary>
	/// True while fields are assigned from code, so property-change handling neither clears the
	/// preview nor renews the operation id, and IsDirty reads false.
	/// </summary>
	private bool _loading;
	/// <summary>
	/// Sent as OperationId with each save. It is renewed on every user edit and after each
	/// Populate, so resending unchanged details reuses the same id.
	/// </summary>
	private Guid _operationId = Guid.CreateVersion7();
	private JobListColumn _jobsSort;
	private bool _jobsDescending;
	/// <summary>
	/// Request stamps: a page response is applied only if its stamp is still the latest, so a
	/// slower older request cannot overwrite a newer page.
	/// </summary>
	private int _jobsRequest;
	private int _historyRequest;
	/// <summary>
	/// One-based page numbers, replaced by the page number each response reports.
	/// </summary>
	private int _jobsPage = 1;
	private int _historyPage = 1;
	public CustomerDto? SavedCustomer => _saved;
	/// <summary>
	/// Joins direct dial, fax and skype lines (when present) with one line per person built from
	/// their non-blank first name, last name and email. Only null entries are removed, so a person
	/// whose values are all blank still gives an empty line. For example, Fax "123" plus a person
	/// with first name "Ann" and a blank email gives "Fax  123" and "Ann".
	/// </summary>
	public string XeroContactInfo => _saved?.XeroOrigin is XeroContactOriginDto origin
		? string.Join(Environment.NewLine, new[]
		{
			origin.DirectDial is null ? null : "Direct dial  " + origin.DirectDial,
			origin.Fax is null ? null : "Fax  " + origin.Fax,
			origin.SkypeName is null ? null : "Skype  " + origin.SkypeName
		}.Concat(origin.People.Select(person =>
			string.Join("  ", new[] { person.FirstName, person.LastName, person.Email }.Where(value => !string.IsNullOrWhiteSpace(value)))))
		.Where(value => value is not null))
		: string.Empty;
	/// <summary>
	/// Without a customer a fresh id is generated, and the organization comes from the selected
	/// session or is Guid.Empty when none is selected. Prefill uses only the first available
	/// source, in this order: initialDetails, then the source job contact, then the source quote
	/// recipient. The baseline is taken after prefill, so a prefilled new customer does not start
	/// dirty.
	/// </summary>
	public CustomerEditorViewModel(ICustomersClientService customers, IJobsClientService jobs, OrganizationSessionStore session, Func<Task> onSaved, CustomerDto? customer = null, JobDto? sourceJob = null, QuoteDto? sourceQuote = null, CustomerDetailsDto? initialDetails = null)
	{
		_customers = customers;
		_jobs = jobs;
		_session = session;
		_onSaved = onSaved;
		_sourceJob = sourceJob;
		_sourceQuote = sourceQuote;
		CustomerId = customer?.CustomerId ?? Guid.CreateVersion7();
		OrganizationId = session.Selected?.OrganizationId ?? Guid.Empty;
		// Both search lists are scoped to this customer id and include archived records;
		// ContactFor is flagged Incoming.
		Contacts = new CustomerSearchViewModel(customers, session, CustomerId) { IncludeArchived = true };
		ContactFor = new CustomerSearchViewModel(customers, session, CustomerId) { IncludeArchived = true, Incoming = true };
		// The address editors report edits through Changed, which raises Address and AddressLine
		// so they count as tracked field changes.
		PostalAddress.Changed += OnAddressChanged;
		StreetAddress.Changed += OnAddressChanged;
		if (customer is not null) Populate(customer);
		else
		{
			_loading = true;
			if (initialDetails is not null)
			{
				Name = initialDetails.Name;
				PrimaryFirstName = initialDetails.PrimaryFirstName ?? string.Empty;
				PrimaryLastName = initialDetails.PrimaryLastName ?? string.Empty;
				Phone = initialDetails.Phone ?? string.Empty;
				Mobile = initialDetails.Mobile ?? string.Empty;
				Email = initialDetails.Email ?? string.Empty;
				Website = initialDetails.Website ?? string.Empty;
				AccountReference = initialDetails.AccountReference ?? string.Empty;
				Notes = initialDetails.Notes ?? string.Empty;
				PostalAddress.Load(initialDetails.Address, initialDetails.PostalAddressDetails);
				StreetAddress.Load(initialDetails.StreetAddress, initialDetails.StreetAddressDetails);
			}
			else if (sourceJob is not null)
			{
				Name = sourceJob.Details.Contact.Name;
				Phone = sourceJob.Details.Contact.Phone ?? string.Empty;
				Email = sourceJob.Details.Contact.Email ?? string.Empty;
				PostalAddress.Load(sourceJob.Details.Contact.Address, sourceJob.Details.Contact.PostalAddressDetails);
			}
			else if (sourceQuote is not null)
			{
				Name = sourceQuote.Details.Recipient.Name;
				Phone = sourceQuote.Details.Recipient.Phone ?? string.Empty;
				Email = sourceQuote.Details.Recipient.Email ?? string.Empty;
				PostalAddress.Load(sourceQuote.Details.Recipient.Address, sourceQuote.Details.Recipient.PostalAddressDetails);
			}
			_loading = false;
			_baseline = JsonSerializer.Serialize(BuildDetails());
		}
		RefreshState();
	}
	/// <summary>
	/// Discards edits by repopulating from the held-back server record if there is one, otherwise
	/// from the last saved record; Populate also leaves edit mode. Does nothing while busy or for a
	/// customer that was never saved.
	/// </summary>
	public void CancelEditing()
	{
		if (IsBusy || _saved is null) return;
		Populate(_remoteCustomer ?? _saved);
	}
	/// <summary>
	/// This snapshot is sent with previews and saves and serialized for the dirty check. Null text
	/// becomes an empty string, except the primary names, which are passed as they are.
	/// </summary>
	public CustomerDetailsDto BuildDetails() => new()
	{
		Name = Name ?? string.Empty,
		PrimaryFirstName = PrimaryFirstName,
		PrimaryLastName = PrimaryLastName,
		Phone = Phone ?? string.Empty,
		Mobile = Mobile ?? string.Empty,
		Email = Email ?? string.Empty,
		Website = Website ?? string.Empty,
		AccountReference = AccountReference ?? string.Empty,
		Address = Address ?? string.Empty,
		PostalAddressDetails = PostalAddress.BuildDetails(),
		StreetAddress = StreetAddress.Text,
		StreetAddressDetails = StreetAddress.BuildDetails(),
		Notes = Notes ?? string.Empty
	};
	private void OnAddressChanged() { OnPropertyChanged(nameof(Address)); OnPropertyChanged(nameof(AddressLine)); }
	public AddressEditorViewModel PostalAddress { get; } = new();
	public AddressEditorViewModel StreetAddress { get; } = new();
	[ObservableProperty] private string _name = string.Empty;
	[ObservableProperty] private string _primaryFirstName = string.Empty;
	[ObservableProperty] private string _primaryLastName = string.Empty;
	[ObservableProperty] private string _phone = string.Empty;
	[ObservableProperty] private string _mobile = string.Empty;
	[ObservableProperty] private string _email = string.Empty;
	[ObservableProperty] private string _website = string.Empty;
	[ObservableProperty] private string _accountReference = string.Empty;
	/// <summary>
	/// Pass-through to the postal editor text; null is stored as an empty string.
	/// </summary>
	public string Address { get => PostalAddress.Text; set => PostalAddress.Text = value ?? string.Empty; }
	/// <summary>
	/// Single-line view, e.g. "1 Main St\nTown" reads "1 Main St, Town". The setter writes only
	/// when the value differs, so writing the displayed value back does not flatten the multi-line
	/// text.
	/// </summary>
	public string AddressLine { get => (Address ?? string.Empty).ReplaceLineEndings(", "); set { if (value != AddressLine) Address = value ?? string.Empty; } }
	[ObservableProperty] private string _notes = string.Empty;
	/// <summary>
	/// Starts true so a new customer opens editable; Populate sets it false.
	/// </summary>
	[ObservableProperty] private bool _isEditing = true;
	public Guid CustomerId { get; }
	public Guid OrganizationId { get; }
	/// <summary>
	/// Sent as ExpectedRevision; 0 before the first save.
	/// </summary>
	public long Revision => _saved?.Revision ?? 0;
	public bool IsSaved => _saved is not null;
	/// <summary>
	/// Status flags read the held-back server record first, so newer server state governs them
	/// before it is applied to the fields.
	/// </summary>
	public bool IsArchived
	{
		get { var customer = _remoteCustomer ?? _saved; return customer?.IsArchived is true; }
	}
	public bool IsMerged => (_remoteCustomer ?? _saved)?.IsMerged is true;
	public Guid? MergedIntoCustomerId => (_remoteCustomer ?? _saved)?.MergedIntoCustomerId;
	public string MergeMessage => !IsMerged
		? string.Empty : "Merged into " + (_remoteCustomer ?? _saved)?.MergedIntoName + ". This record and its history are retained; merged records cannot be restored.";
	public bool IsPromotion => _sourceJob is not null || _sourceQuote is not null;
	[ObservableProperty] private string _errorMessage = string.Empty;
	[ObservableProperty] private string _statusMessage = string.Empty;
	public string WindowTitle => IsSaved ? $"{_saved!.Details.Name} - JobTracker" : "Create customer - JobTracker";
	public string EditorTitle => IsSaved ? IsEditing ? "Edit customer" : "Customer details" : "Create customer";
	public string SaveLabel => IsSaved ? "Save changes" : IsPromotion ? "Create and link customer" : "Create customer";
	public string StatusDisplay => IsMerged ? "Merged · Archived" : IsArchived ? "Archived" : IsSaved ? "Active" : "New customer";
	public string ArchiveLabel => IsArchived ? "Restore customer" : "Archive customer";
	/// <summary>
	/// False while loading; otherwise true when the current snapshot differs from the baseline.
	/// </summary>
	public bool IsDirty => !_loading && JsonSerializer.Serialize(BuildDetails()) != _baseline;
	public bool CanCancelEdits => IsSaved && IsEditing;
	public bool HasPreview => UpdatePreview is not null;
	/// <summary>
	/// Offered for a saved customer in edit mode once a preview is showing or an error message is
	/// set, and only while no remote changes are pending.
	/// </summary>
	public bool CanSaveCustomerOnly => IsSaved && IsEditing && !IsBusy && !IsArchived && !HasRemoteChanges
		&& Can("customers.edit") && (HasPreview || !string.IsNullOrEmpty(ErrorMessage));
	/// <summary>
	/// Editing is blocked while a preview is shown, so the preview must be resolved (back to
	/// editing, or a save) first. The permission checked is create or edit depending on whether the
	/// customer exists.
	/// </summary>
	public bool CanEdit => IsEditing && !IsBusy && !IsArchived && !HasRemoteChanges && !HasPreview && Can(IsSaved ? "customers.edit" : "customers.create");
	public bool CanStartEditing => IsSaved && !IsEditing && !IsBusy && !IsArchived && Can("customers.edit");
	[ObservableProperty] private bool _isBusy;
	[ObservableProperty] private CustomerUpdatePreviewDto? _updatePreview;
	public bool CanManageContacts => IsSaved && !IsEditing && !IsBusy && !IsArchived && Can("customers.edit");
	public bool CanCreateContact => CanManageContacts && Can("customers.create");
	/// <summary>
	/// The permission checked depends on direction (restore versus archive); merged customers
	/// cannot be archived or restored here.
	/// </summary>
	public bool CanArchive => IsSaved && !IsMerged && !IsEditing && !IsBusy && !IsDirty && !HasRemoteChanges && Can(IsArchived ? "customers.restore" : "customers.archive");
	public bool CanMerge => IsSaved && !IsArchived && !IsEditing && !IsBusy && !IsDirty && !HasRemoteChanges && Can("customers.merge");
	public bool CanViewQuotes => IsSaved && Can("quotes.view");
	/// <summary>
	/// Requires customers.view through Can, plus jobs.view on the selected session's permission
	/// snapshot.
	/// </summary>
	public bool CanViewJobs => Can("customers.view") && (_session.Selected?.PermissionSnapshot?.Can("jobs.view") ?? false);
	public bool CanUpdateJobs => CanViewJobs && (_session.Selected?.PermissionSnapshot?.Can("jobs.edit") ?? false);
	/// <summary>
	/// Linked job rows are keyed by JobId and history rows by ActivityId.
	/// </summary>
	public WorkspaceRows<JobListItemViewModel, Guid> LinkedJobs { get; } = new(row => row.Job.JobId);
	public WorkspaceRows<CustomerActivityItemViewModel, Guid> History { get; } = WorkspaceRows<CustomerActivityItemViewModel, Guid>.ForHistory(entry => entry.ActivityId);
	public event Action? Saved;
	public event Action<CustomerDto>? OpenCustomerRequested;
	public event Action<JobDto>? OpenJobRequested;
	public CustomerSearchViewModel Contacts { get; }
	public CustomerSearchViewModel ContactFor { get; }
	[ObservableProperty] private bool _hasMoreJobs;
	[ObservableProperty] private bool _hasMoreHistory;
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenSelectedJobCommand))] private JobListItemViewModel? _selectedJob;
	public string JobsPageDisplay => $"Page {_jobsPage}";
	public string HistoryPageDisplay => $"Page {_historyPage}";
	/// <summary>
	/// Previous-page commands are enabled only past page 1 and when idle; the next-page commands
	/// check HasMore and IsBusy inside their bodies instead.
	/// </summary>
	public bool CanPreviousJobs => !IsBusy && _jobsPage > 1;
	public bool CanPreviousHistory => !IsBusy && _historyPage > 1;
	/// <summary>
	/// With 5 linked, 2 matching open, 1 completed and 0 archived jobs, this reads "5 linked jobs ·
	/// 2 open jobs with matching details · 1 completed and 0 archived jobs unchanged."
	/// </summary>
	public string PreviewSummary => UpdatePreview is null ? string.Empty
		: $"{UpdatePreview.LinkedJobs} linked jobs · {UpdatePreview.MatchingOpenJobs} open jobs with matching details · {UpdatePreview.CompletedJobs} completed and {UpdatePreview.ArchivedJobs} archived jobs unchanged.";
	private bool CanOpenSelectedJob => SelectedJob is not null && CanViewJobs;
	/// <summary>
	/// Created on the first RefreshLiveAsync call.
	/// </summary>
	private LiveRefresh? _liveRefresh;
	/// <summary>
	/// A newer server record held back because local edits were unsaved; Populate clears it.
	/// </summary>
	private CustomerDto? _remoteCustomer;
	/// <summary>
	/// Set when a save starts. It stays true after network, timeout or unknown errors so live
	/// refresh keeps checking a customer that may or may not exist, and is cleared when a live read
	/// returns data or NotFound.
	/// </summary>
	private bool _saveUnconfirmed;
	[ObservableProperty] private bool _hasRemoteChanges;
	/// <summary>
	/// Passes LiveRefresh a gate that reports whether the editor is idle, the read routine, and a
	/// handler that sets a connection error message.
	/// </summary>
	public Task RefreshLiveAsync() => (_liveRefresh ??= new LiveRefresh(
		() => !IsBusy, ReadLiveAsync, () => ErrorMessage = "Live customer updates could not be loaded. Check your connection.")).RequestAsync();
	private async Task ReadLiveAsync()
	{
		// Skips the read without view permission, or when the customer neither exists nor has an
		// unconfirmed save.
		if (!Can("customers.view") || (!IsSaved && !_saveUnconfirmed)) return;
		var scope = _session.Selected;
		var response = await _customers.GetAsync(new GetCustomerRequest { OrganizationId = OrganizationId, CustomerId = CustomerId });
		// Drops the response if the organization session switched or view permission was lost
		// while awaiting.
		if (scope != _session.Selected || !Can("customers.view")) return;
		// A response that arrives while busy is dropped and another round is requested, so it
		// cannot overwrite a save in progress.
		if (IsBusy)
		{
			await _liveRefresh!.RequestAsync();
			return;
		}
		// For an unconfirmed save, NotFound means the save never created the record; the entries
		// are kept for another try.
		if (!IsSaved && response.Error?.Type == ErrorType.NotFound)
		{
			_saveUnconfirmed = false;
			ErrorMessage = "The interrupted save did not create this customer. Review your entries and save when ready.";
			return;
		}
		if (response?.Success != true || response.Data is null) { ErrorMessage = "The latest customer details could not be loaded."; return; }
		_saveUnconfirmed = false;
		// Only strictly newer revisions are applied. With unsaved edits the record is held back
		// and HasRemoteChanges blocks editing and saving until a reload or cancel. Otherwise the
		// fields are repopulated, and edit mode is restored unless the customer is now archived.
		if (response.Data.Revision > Revision)
			if (IsDirty)
			{
				_remoteCustomer = response.Data;
				HasRemoteChanges = true;
				RefreshState();
			}
			else
			{
				var wasEditing = IsEditing;
				Populate(response.Data);
				IsEditing = wasEditing && !IsArchived;
			}
		// Related lists reload after every successful read, even when the revision is unchanged.
		await LoadRelatedAsync();
	}
	partial void OnIsEditingChanged(bool value) => RefreshState();
	partial void OnIsBusyChanged(bool value)
	{
		RefreshState();
		// Leaving busy resumes live refresh without awaiting it.
		if (!value) _ = _liveRefresh?.ResumeAsync();
	}
	/// <summary>
	/// The error message is one input to CanSaveCustomerOnly.
	/// </summary>
	partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(CanSaveCustomerOnly));
	partial void OnUpdatePreviewChanged(CustomerUpdatePreviewDto? value) => RefreshState();
	/// <summary>
	/// For tracked fields, a user edit (not loading) invalidates any preview and issues a new
	/// operation id, because both were tied to the old details. IsDirty is re-raised in every case.
	/// </summary>
	protected override void OnPropertyChanged(PropertyChangedEventArgs e)
	{
		base.OnPropertyChanged(e);
		if (e.PropertyName is nameof(Name) or nameof(PrimaryFirstName) or nameof(AccountReference) or nameof(PrimaryLastName) or nameof(Phone) or nameof(Email) or nameof(Notes) or nameof(Mobile) or nameof(Website) or nameof(Address))
		{
			if (!_loading) { UpdatePreview = null; _operationId = Guid.CreateVersion7(); }
			OnPropertyChanged(nameof(IsDirty));
		}
	}
	[RelayCommand(CanExecute = nameof(CanStartEditing))]
	private void BeginEdit() => IsEditing = true;
	[RelayCommand(CanExecute = nameof(CanEdit))]
	private async Task SaveAsync()
	{
		if (!CanEdit) return;
		if (IsSaved && CanUpdateJobs)
		{
			IsBusy = true; ErrorMessage = string.Empty;
			var scope = _session.Selected;
			try
			{
				var preview = await _customers.PreviewUpdateAsync(new() { OrganizationId = OrganizationId, CustomerId = CustomerId, ExpectedRevision = Revision, Details = BuildDetails() });
				if (scope != _session.Selected) return;
				if (!preview.Success || preview.Data is null) { ErrorMessage = preview.ErrorMessage ?? "The update preview could not be loaded."; return; }
				if (preview.Data.MatchingOpenJobs > 0) { UpdatePreview = preview.Data; return; }
			}
			catch { ErrorMessage = "The update preview could not be loaded. Your edits are still here."; return; }
			finally { IsBusy = false; }
		}
		// IsBusy was already cleared in finally, so SaveConfirmedAsync's own busy check passes.
		await SaveConfirmedAsync(false);
	}
	[RelayCommand]
	private Task SaveCustomerOnlyAsync() => SaveConfirmedAsync(false);
	[RelayCommand]
	private Task UpdateJobsAsync() => SaveConfirmedAsync(true);
	/// <summary>
	/// Clearing the preview re-enables CanEdit through OnUpdatePreviewChanged.
	/// </summary>
	[RelayCommand] private void BackToEditing() => UpdatePreview = null;
	private async Task SaveConfirmedAsync(bool updateJobs)
	{
		// Updating jobs also requires that the preview still exists and that jobs.edit is still
		// granted.
		if (IsBusy || !IsEditing || IsArchived || HasRemoteChanges || !Can(IsSaved ? "customers.edit" : "customers.create") || (updateJobs && (UpdatePreview is null || !CanUpdateJobs))) return;
		IsBusy = true; ErrorMessage = StatusMessage = string.Empty;
		var scope = _session.Selected;
		var saved = false;
		try
		{
			// Marked before sending, so an exception or dropped connection leaves live refresh
			// able to check whether the record was created.
			_saveUnconfirmed = true;
			var response = await _customers.SaveAsync(new SaveCustomerAction
			{
				OrganizationId = OrganizationId, CustomerId = CustomerId, OperationId = _operationId, ExpectedRevision = Revision,
				Details = BuildDetails(), UpdateMatchingJobs = updateJobs, PreviewToken = updateJobs ? UpdatePreview!.Token : string.Empty,
				SourceJobId = _sourceJob?.JobId, ExpectedJobRevision = _sourceJob?.Revision,
				SourceQuoteId = _sourceQuote?.QuoteId, ExpectedQuoteRevision = _sourceQuote?.Revision
			});
			if (scope != _session.Selected) return;
			// Stays unconfirmed only for network, timeout or unknown error types; any other
			// outcome clears it.
			_saveUnconfirmed = response.Error?.Type is ErrorType.Network or ErrorType.Timeout or ErrorType.Unknown;
			if (!response.Success || response.Data is null) { ErrorMessage = response.ErrorMessage ?? "The customer could not be saved."; return; }
			// Populate leaves edit mode and resets the baseline. The owner callback runs next, and
			// related lists reload only for a customer that was not created from a job or quote.
			Populate(response.Data); saved = true;
			StatusMessage = updateJobs ? "Customer and matching open-job details saved." : "Customer saved.";
			await _onSaved();
			if (!IsPromotion) await LoadRelatedAsync();
		}
		catch { ErrorMessage = "The save could not be confirmed. Your details are still here. Reconnect to check the saved record before trying again."; }
		finally { IsBusy = false; if (saved) Saved?.Invoke(); }
	}
	/// <summary>
	/// Also runs when remote changes are pending; Populate then discards local edits in favour of
	/// the server record.
	/// </summary>
	public async Task ReloadAsync()
	{
		if (IsBusy || (!IsSaved && !HasRemoteChanges)) return;
		IsBusy = true; var scope = _session.Selected; ErrorMessage = string.Empty;
		try
		{
			var response = await _customers.GetAsync(new GetCustomerRequest { OrganizationId = OrganizationId, CustomerId = CustomerId });
			if (scope != _session.Selected) return;
			if (response.Success && response.Data is not null) { Populate(response.Data); await LoadRelatedAsync(); }
			else ErrorMessage = response.ErrorMessage ?? "The customer could not be reloaded.";
		}
		catch { ErrorMessage = "The customer could not be reloaded. Your current details are still here."; }
		finally { IsBusy = false; }
	}
	/// <summary>
	/// Toggles archive state from the current IsArchived, guarded by the expected revision.
	/// </summary>
	public async Task ArchiveOrRestoreAsync()
	{
		if (!CanArchive) return;
		await MutateAsync(() => _customers.SetArchivedAsync(new SetCustomerArchivedAction
		{
			OrganizationId = OrganizationId, CustomerId = CustomerId, ExpectedRevision = Revision, Archived = !IsArchived
		}));
	}
	public async Task SetContactAsync(CustomerDto contact, bool linked)
	{
		if (!CanManageContacts) return;
		await MutateAsync(() => _customers.SetContactAsync(new()
		{
			OrganizationId = OrganizationId, CustomerId = CustomerId, ContactCustomerId = contact.CustomerId, ExpectedRevision = Revision, Linked = linked
		}));
	}
	/// <summary>
	/// Shared wrapper for record mutations: sets busy, checks the session, repopulates from the
	/// returned record, notifies the owner and reloads related lists.
	/// </summary>
	private async Task MutateAsync(Func<Task<CommandResponse<CustomerDto?>>> action)
	{
		IsBusy = true; var scope = _session.Selected; ErrorMessage = string.Empty;
		try
		{
			var response = await action();
			if (scope != _session.Selected) return;
			if (!response.Success || response.Data is null) { ErrorMessage = response.ErrorMessage ?? "The customer could not be updated."; return; }
			Populate(response.Data); await _onSaved(); await LoadRelatedAsync();
		}
		catch { ErrorMessage = "The change could not be confirmed. Reload this customer before trying again."; }
		finally { IsBusy = false; }
	}
	/// <summary>
	/// Runs the four loads concurrently, reloading the current pages rather than page 1.
	/// </summary>
	public async Task LoadRelatedAsync()
	{
		if (!IsSaved || !Can("customers.view")) return;
		await Task.WhenAll(Contacts.RefreshCurrentPageAsync(), ContactFor.RefreshCurrentPageAsync(), LoadJobsAsync(_jobsPage), LoadHistoryAsync(_historyPage));
	}
	[RelayCommand] private void OpenContact(CustomerDto customer) { if (customer is not null) OpenCustomerRequested?.Invoke(customer); }
	[RelayCommand(CanExecute = nameof(CanMerge))] private void Merge() => MergeRequested?.Invoke();
	public event Action? MergeRequested;
	/// <summary>
	/// Fetches the full record before raising OpenCustomerRequested, so listeners receive current
	/// data.
	/// </summary>
	[RelayCommand]
	private async Task OpenRelatedCustomerAsync(Guid? customerId)
	{
		if (customerId is null || IsBusy || !Can("customers.view")) return;
		IsBusy = true; var scope = _session.Selected;
		try
		{
			var response = await _customers.GetAsync(new GetCustomerRequest { OrganizationId = OrganizationId, CustomerId = customerId.Value });
			if (scope != _session.Selected || !Can("customers.view")) return;
			if (response?.Success == true && response.Data is not null) OpenCustomerRequested?.Invoke(response.Data);
			else ErrorMessage = response?.ErrorMessage ?? "The related customer could not be opened.";
		}
		catch { ErrorMessage = "The related customer could not be opened. Check the connection and try again."; }
		finally { IsBusy = false; }
	}
	[RelayCommand(CanExecute = nameof(CanOpenSelectedJob))]
	private void OpenSelectedJob() { if (SelectedJob is not null && CanViewJobs) OpenJobRequested?.Invoke(SelectedJob.Job); }
	[RelayCommand(CanExecute = nameof(CanPreviousJobs))] private Task PreviousJobsAsync() => LoadJobsAsync(_jobsPage - 1);
	[RelayCommand] private Task NextJobsAsync() => !HasMoreJobs || IsBusy ? Task.CompletedTask : LoadJobsAsync(_jobsPage + 1);
	[RelayCommand(CanExecute = nameof(CanPreviousHistory))] private Task PreviousHistoryAsync() => LoadHistoryAsync(_historyPage - 1);
	[RelayCommand] private Task NextHistoryAsync() => !HasMoreHistory || IsBusy ? Task.CompletedTask : LoadHistoryAsync(_historyPage + 1);
	/// <summary>
	/// A sort that is the same as the current one is ignored; a new sort restarts at page 1.
	/// </summary>
	public Task SortJobsAsync(JobListColumn sort, bool descending)
	{
		if (!CanViewJobs || !IsSaved || (_jobsSort == sort && _jobsDescending == descending)) return Task.CompletedTask;
		_jobsSort = sort; _jobsDescending = descending;
		return LoadJobsAsync(1);
	}
	private async Task LoadJobsAsync(int page)
	{
		// Each call takes a new stamp first, so a load skipped for lack of permission still
		// invalidates earlier in-flight loads.
		var request = ++_jobsRequest; if (!CanViewJobs) { LinkedJobs.Clear(); return; }
		var scope = _session.Selected;
		try
		{
			var response = await _jobs.GetPageAsync(new GetJobsRequest { OrganizationId = OrganizationId, CustomerId = CustomerId, PageNumber = page, Archived = null, SortBy = _jobsSort, SortDescending = _jobsDescending });
			if (request != _jobsRequest || scope != _session.Selected || !CanViewJobs) return;
			if (!response.Success || response.Data is null) { ErrorMessage = response.ErrorMessage ?? "Linked jobs could not be loaded."; return; }
			// An empty page past the first steps back one page; e.g. if page 3 comes back empty
			// after its last job is removed, page 2 is loaded instead.
			if (page > 1 && response.Data.Items.Count == 0) { await LoadJobsAsync(page - 1); return; }
			var selectedId = SelectedJob?.Job.JobId;
			LinkedJobs.Refresh(response.Data.Items.Select(j => new JobListItemViewModel(j)), (page, _jobsSort, _jobsDescending));
			// The selection is kept by JobId if that job is still on the page, otherwise it
			// becomes null.
			SelectedJob = LinkedJobs.FirstOrDefault(row => row.Job.JobId == selectedId);
			_jobsPage = response.Data.PageNumber; HasMoreJobs = response.Data.HasMore; RefreshState();
		}
		catch { if (request == _jobsRequest) ErrorMessage = "Linked jobs could not be loaded."; }
	}
	/// <summary>
	/// Works like the jobs load, but without the step back from an empty page.
	/// </summary>
	private async Task LoadHistoryAsync(int page)
	{
		var request = ++_historyRequest; var scope = _session.Selected;
		try
		{
			var response = await _customers.GetActivityAsync(new GetCustomerActivityRequest { OrganizationId = OrganizationId, CustomerId = CustomerId, PageNumber = page });
			if (request != _historyRequest || scope != _session.Selected || !Can("customers.view")) return;
			if (!response.Success || response.Data is null) { ErrorMessage = response.ErrorMessage ?? "Customer history could not be loaded."; return; }
			History.Refresh(response.Data.Items.Select(item => new CustomerActivityItemViewModel(item)), (CustomerId, page));
			_historyPage = response.Data.PageNumber; HasMoreHistory = response.Data.HasMore; RefreshState();
		}
		catch { if (request == _historyRequest && scope == _session.Selected) ErrorMessage = "Customer history could not be loaded."; }
	}
	/// <summary>
	/// Clears any held-back record, assigns the fields under the loading flag, leaves edit mode and
	/// clears the preview. It then renews the operation id, takes a new baseline and refreshes
	/// derived state.
	/// </summary>
	private void Populate(CustomerDto customer)
	{
		_remoteCustomer = null; HasRemoteChanges = false;
		_loading = true; _saved = customer;
		Name = customer.Details.Name; PrimaryFirstName = customer.Details.PrimaryFirstName ?? string.Empty; PrimaryLastName = customer.Details.PrimaryLastName ?? string.Empty; Phone = customer.Details.Phone ?? string.Empty; Mobile = customer.Details.Mobile ?? string.Empty;
		Email = customer.Details.Email ?? string.Empty; Website = customer.Details.Website ?? string.Empty; AccountReference = customer.Details.AccountReference ?? string.Empty;
		PostalAddress.Load(customer.Details.Address, customer.Details.PostalAddressDetails);
		StreetAddress.Load(customer.Details.StreetAddress, customer.Details.StreetAddressDetails);
		Notes = customer.Details.Notes ?? string.Empty; IsEditing = false; UpdatePreview = null; _loading = false; _operationId = Guid.CreateVersion7();
		_baseline = JsonSerializer.Serialize(BuildDetails()); RefreshState();
	}
	/// <summary>
	/// Pushes CanEdit and IsEditing to both address editors and re-raises the derived properties
	/// and command states. When jobs cannot be viewed, it also invalidates in-flight job loads and
	/// empties the list.
	/// </summary>
	public void RefreshState()
	{
		PostalAddress.CanEdit = StreetAddress.CanEdit = CanEdit; PostalAddress.IsEditing = StreetAddress.IsEditing = IsEditing;
		foreach (var name in new[] { nameof(XeroContactInfo), nameof(IsSaved), nameof(IsArchived), nameof(IsMerged), nameof(MergedIntoCustomerId), nameof(MergeMessage), nameof(CanMerge), nameof(IsDirty), nameof(CanEdit), nameof(CanStartEditing), nameof(CanCancelEdits), nameof(CanViewQuotes), nameof(CanManageContacts), nameof(CanCreateContact), nameof(CanArchive), nameof(CanViewJobs), nameof(CanUpdateJobs), nameof(WindowTitle), nameof(EditorTitle), nameof(SaveLabel), nameof(StatusDisplay), nameof(ArchiveLabel), nameof(HasPreview), nameof(PreviewSummary), nameof(JobsPageDisplay), nameof(HistoryPageDisplay), nameof(CanPreviousJobs), nameof(CanPreviousHistory), nameof(CanSaveCustomerOnly) }) OnPropertyChanged(name);
		SaveCommand.NotifyCanExecuteChanged(); BeginEditCommand.NotifyCanExecuteChanged(); MergeCommand.NotifyCanExecuteChanged(); OpenSelectedJobCommand.NotifyCanExecuteChanged(); PreviousJobsCommand.NotifyCanExecuteChanged(); PreviousHistoryCommand.NotifyCanExecuteChanged();
		if (!CanViewJobs) { _jobsRequest++; LinkedJobs.Clear(); SelectedJob = null; }
	}
	/// <summary>
	/// True only while the selected session is still this editor's organization and grants both
	/// customers.view and the key; switching organizations therefore turns every Can check false.
	/// </summary>
	private bool Can(string key) => _session.Selected?.OrganizationId == OrganizationId && (_session.Selected?.PermissionSnapshot?.Can("customers.view") ?? false) && (_session.Selected.PermissionSnapshot?.Can(key) ?? false);
}
