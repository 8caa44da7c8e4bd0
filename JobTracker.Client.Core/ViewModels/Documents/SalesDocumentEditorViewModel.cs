using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Inventory.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Addresses;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Shared.Commands.Requests.Customers;
using JobTracker.Shared.Commands.Requests.Inventory;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Quotes;

namespace JobTracker.Client.Core.ViewModels.Documents;

/// <summary>
/// The editor shared by quotes and invoices: recipient and customer link, lines, discount, totals
/// through QuoteCalculation, dirty tracking by signature and the permission helpers.
/// </summary>
public abstract partial class SalesDocumentEditorViewModel : ObservableObject
{
    private readonly IInventoryClientService _inventory;
    private readonly ICustomersClientService _customers;
    protected readonly OrganizationSessionStore _session;
    protected readonly ConnectionAccessState? _connection;
    /// <summary>Signature of the fields as last loaded or saved; IsDirty compares against it.</summary>
    protected string _baseline = string.Empty;
    /// <summary>
    /// True while fields are being filled. RefreshState does nothing and IsDirty reads false until
    /// the subclass has taken its baseline.
    /// </summary>
    protected bool _loading = true;
    private InventorySettingsDto? _settings;
    private PriceTaxBasis _displayBasis;
    private string _taxNumber = string.Empty;
    private string? _customerLabel;
    private string? _contactLabel;
    private string? _recordedCustomerName;

    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private string _terms = string.Empty;
    [ObservableProperty] private string _recipientName = string.Empty;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private Guid? _customerId;
    [ObservableProperty] private Guid? _contactCustomerId;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _successMessage = string.Empty;
    [ObservableProperty] private bool _hasRemoteChanges;
    [ObservableProperty] private bool _isBusy;
    /// <summary>A new document opens ready to edit; loading a saved one leaves edit mode.</summary>
    [ObservableProperty] private bool _isEditing = true;
    [ObservableProperty] private QuoteTotalsDto _totals = new();
    [ObservableProperty] private string _totalsMessage = string.Empty;

    protected SalesDocumentEditorViewModel(IInventoryClientService inventory, ICustomersClientService customers,
        OrganizationSessionStore session, ConnectionAccessState? connection)
    {
        _inventory = inventory;
        _customers = customers;
        _session = session;
        _connection = connection;
        OrganizationId = session.Selected?.OrganizationId ?? Guid.Empty;
        OverallDiscount = new DiscountEntryViewModel(() => CanEdit);
        OverallDiscount.Changed += RefreshState;
        PostalAddress.Changed += RefreshState;
        Lines.CollectionChanged += (_, _) => RefreshState();
    }

    public event Action? CustomerCreationRequested;

    public Guid OrganizationId { get; }
    public AddressEditorViewModel PostalAddress { get; } = new();
    public DiscountEntryViewModel OverallDiscount { get; }
    public ObservableCollection<QuoteLineViewModel> Lines { get; } = [];

    // ---- What each document type supplies ------------------------------------

    protected abstract string DocumentName { get; }
    protected abstract string ViewPermission { get; }
    public abstract bool IsSaved { get; }
    public abstract bool CanEdit { get; }
    public abstract bool CanChooseCustomer { get; }
    public abstract bool CanUnlinkCustomer { get; }
    public abstract bool CanCreateCustomer { get; }
    public abstract string DateLabel { get; }
    public abstract string DateHint { get; }
    public abstract DateTime? DocumentDate { get; set; }
    protected abstract Guid? SavedCustomerId { get; }
    /// <summary>The totals the server stored with the saved document; shown outside edit mode.</summary>
    protected abstract QuoteTotalsDto? StoredTotals { get; }
    /// <summary>Resumes a live refresh that waited while the editor was busy.</summary>
    protected abstract Task ResumeRefreshAsync();
    /// <summary>The customer name recorded on the saved document, used while no label is loaded.</summary>
    protected virtual string? RecordedCustomerName => _recordedCustomerName;
    /// <summary>True when prices come from a source document, so organisation pricing is not applied.</summary>
    protected virtual bool HasSourcePrices => false;
    /// <summary>Fields outside the details that still count as unsaved edits.</summary>
    protected virtual string ExtraSignature => string.Empty;
    public virtual bool CanEditDocumentDate => CanEdit;
    public virtual string FinalHeading => "Total";
    public virtual decimal AmountPaid => 0m;
    public virtual decimal FinalAmount => Totals.Total;
    protected virtual void BusyChanged(bool value) { }

    // ---- Permissions ----------------------------------------------------------

    /// <summary>Only the selected organization's snapshot counts; a switch denies everything.</summary>
    protected bool Can(string permission) =>
        _session.Selected is { } organization && organization.OrganizationId == OrganizationId &&
        organization.PermissionSnapshot?.Can(permission) == true;

    /// <summary>A write also needs a connection that is not read-only.</summary>
    protected bool Write(string permission) => Can(permission) && _connection?.IsReadOnly != true;

    public bool CanView => Can(ViewPermission);
    public bool IsDirty => !_loading && Signature() != _baseline;
    public bool CompletingCustomerCreation { get; private set; }

    // ---- Form labels and recipient ------------------------------------------

    public string WorkHeading => "Work";
    public string TitleLabel => char.ToUpperInvariant(DocumentName[0]) + DocumentName[1..] + " title";
    public string DiscountLabel => "Overall discount";
    public string DiscountBasisHint => !TaxRegistered
        ? "Applied after line discounts."
        : OverallDiscount.Value.Basis == PriceTaxBasis.TaxInclusive
            ? $"Applied after line discounts. A fixed amount includes {TaxLabel}."
            : $"Applied after line discounts. A fixed amount excludes {TaxLabel}.";

    public bool CanEditRecipient => CanEdit;
    public bool HasCustomerLink => CustomerId.HasValue;
    private string? CustomerLabel => _customerLabel ?? (CustomerId == SavedCustomerId ? RecordedCustomerName : null);

    /// <summary>
    /// The linked customer's name, or the recipient typed as free text. Typing over a linked
    /// customer drops the link, so the text becomes the recipient.
    /// </summary>
    public string CustomerEntryText
    {
        get => HasCustomerLink ? CustomerLabel ?? RecipientName : RecipientName;
        set
        {
            value ??= string.Empty;
            if (value == CustomerEntryText || !CanEditRecipient) return;
            if (HasCustomerLink)
            {
                if (!CanUnlinkCustomer) { OnPropertyChanged(); return; }
                Unlink();
            }
            RecipientName = value;
        }
    }

    /// <summary>The recipient differs from the linked customer: a contact person.</summary>
    public bool HasSeparateContact => ContactCustomerId.HasValue ||
        HasCustomerLink && CustomerLabel is { } label && RecipientName != label;
    public bool ShowContactEntry => HasCustomerLink && (IsEditing || HasSeparateContact);

    public string ContactEntryText
    {
        get => !HasSeparateContact ? string.Empty : ContactCustomerId.HasValue ? _contactLabel ?? RecipientName : RecipientName;
        set
        {
            value ??= string.Empty;
            if (value == ContactEntryText || !HasCustomerLink || !CanEditRecipient) return;
            // A typed contact is free text; a blank one makes the customer the recipient again.
            _contactLabel = null;
            ContactCustomerId = null;
            RecipientName = string.IsNullOrWhiteSpace(value) ? CustomerLabel ?? RecipientName : value;
        }
    }

    /// <summary>Links the customer and copies its details into the recipient fields.</summary>
    public void UseCustomer(CustomerDto customer)
    {
        _customerLabel = customer.Details.Name;
        _contactLabel = null;
        CustomerId = customer.CustomerId;
        ContactCustomerId = null;
        RecipientName = customer.Details.Name;
        Phone = customer.Details.Phone ?? string.Empty;
        Email = customer.Details.Email ?? string.Empty;
        PostalAddress.Load(customer.Details.Address, customer.Details.PostalAddressDetails);
        RefreshState();
    }

    public void SelectCustomerSuggestion(CustomerDto customer)
    {
        if (CanChooseCustomer && customer.OrganizationId == OrganizationId) UseCustomer(customer);
    }

    /// <summary>A contact of the linked customer becomes the recipient; the customer stays linked.</summary>
    public void SelectContactSuggestion(CustomerDto contact)
    {
        if (!CanChooseCustomer || !HasCustomerLink || contact.OrganizationId != OrganizationId) return;
        _contactLabel = contact.Details.Name;
        ContactCustomerId = contact.CustomerId;
        RecipientName = contact.Details.Name;
        if (!string.IsNullOrWhiteSpace(contact.Details.Phone)) Phone = contact.Details.Phone;
        if (!string.IsNullOrWhiteSpace(contact.Details.Email)) Email = contact.Details.Email;
        RefreshState();
    }

    public async Task<IReadOnlyList<CustomerDto>> SuggestCustomersAsync(string? text, CancellationToken cancellationToken = default)
    {
        if (!CanChooseCustomer || string.IsNullOrWhiteSpace(text)) return [];
        return await FindCustomersAsync(new GetCustomersRequest { OrganizationId = OrganizationId, Search = text.Trim() }, cancellationToken);
    }

    /// <summary>Contacts of the linked customer; a blank search lists them all.</summary>
    public async Task<IReadOnlyList<CustomerDto>> SuggestContactsAsync(string? text, CancellationToken cancellationToken = default)
    {
        if (!CanChooseCustomer || CustomerId is not { } customerId) return [];
        return await FindCustomersAsync(new GetCustomersRequest
        {
            OrganizationId = OrganizationId, RelatedToCustomerId = customerId, Search = text?.Trim() ?? string.Empty
        }, cancellationToken);
    }

    private async Task<IReadOnlyList<CustomerDto>> FindCustomersAsync(GetCustomersRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var response = await _customers.GetPageAsync(request, cancellationToken);
            return response is { Success: true, Data: { } page } ? page.Items : [];
        }
        catch
        {
            return [];
        }
    }

    [RelayCommand(CanExecute = nameof(CanClearCustomer))]
    private void ClearCustomer()
    {
        // The recipient fields stay as they are, as free text.
        Unlink();
        RefreshState();
    }

    private bool CanClearCustomer => HasCustomerLink && CanUnlinkCustomer;

    private void Unlink()
    {
        _customerLabel = _contactLabel = null;
        CustomerId = ContactCustomerId = null;
    }

    [RelayCommand(CanExecute = nameof(CanClearContact))]
    private void ClearContact()
    {
        var customer = CustomerLabel;
        _contactLabel = null;
        ContactCustomerId = null;
        if (customer is not null) RecipientName = customer;
        RefreshState();
    }

    private bool CanClearContact => HasSeparateContact && CanEditRecipient;

    [RelayCommand(CanExecute = nameof(CanCreateCustomer))]
    private void CreateCustomer() => CustomerCreationRequested?.Invoke();

    /// <summary>The recipient as the details of a new customer.</summary>
    public CustomerDetailsDto BuildCustomerDetails() => new()
    {
        Name = (HasCustomerLink && CustomerLabel is { } customer ? customer : RecipientName).Trim(),
        Phone = Phone.Trim(),
        Email = Email.Trim(),
        Address = PostalAddress.Text,
        PostalAddressDetails = PostalAddress.BuildDetails()
    };

    /// <summary>
    /// Ends the busy state the customer window set, links the customer it saved (if any) and then
    /// lets a waiting live refresh run.
    /// </summary>
    public async Task CompleteCustomerCreationAsync(CustomerDto? customer)
    {
        CompletingCustomerCreation = true;
        try
        {
            IsBusy = false;
            if (customer is not null && customer.OrganizationId == OrganizationId && CanChooseCustomer) UseCustomer(customer);
        }
        finally
        {
            CompletingCustomerCreation = false;
        }
        RefreshState();
        await ResumeRefreshAsync();
    }

    /// <summary>Reads the names of the linked customer and contact; on failure the recorded names stay.</summary>
    public async Task LoadCustomerLabelsAsync()
    {
        var customerId = CustomerId;
        var contactId = ContactCustomerId;
        if (customerId is null && contactId is null || !Can("customers.view")) return;
        var scope = _session.Selected;
        try
        {
            var customer = customerId is { } id ? await _customers.GetAsync(new GetCustomerRequest { OrganizationId = OrganizationId, CustomerId = id }) : null;
            var contact = contactId is { } cid ? await _customers.GetAsync(new GetCustomerRequest { OrganizationId = OrganizationId, CustomerId = cid }) : null;
            // Dropped if the link or the organization changed meanwhile.
            if (!ReferenceEquals(scope, _session.Selected) || customerId != CustomerId || contactId != ContactCustomerId) return;
            if (customer is { Success: true, Data: { } c }) _customerLabel = c.Details.Name;
            if (contact is { Success: true, Data: { } p }) _contactLabel = p.Details.Name;
        }
        catch
        {
            return;
        }
        RefreshState();
    }

    // ---- Pricing, lines and totals -------------------------------------------

    public string CurrencyCode { get; private set; } = string.Empty;
    public string TaxLabel { get; private set; } = "Tax";
    public bool TaxRegistered { get; private set; }
    public decimal TaxRate { get; private set; }
    public bool HasTax => TaxRegistered;
    public string TaxHeading => SalesPricing.TaxHeading(TaxLabel, TaxRate);
    private PriceTaxBasis DisplayBasis => TaxRegistered ? _displayBasis : PriceTaxBasis.TaxExclusive;
    public decimal DisplaySubtotal { get; private set; }
    public decimal DisplayDiscount { get; private set; }
    public bool ShowDiscount => DisplayDiscount != 0;
    public bool ShowAmountPaid => AmountPaid != 0;

    /// <summary>Loads the window's data: organisation pricing, then the customer names.</summary>
    public async Task InitializeAsync()
    {
        await RefreshPricingAsync();
        await LoadCustomerLabelsAsync();
    }

    /// <summary>
    /// Reads the organisation's inventory settings. Their currency and tax apply to an unsaved
    /// document without source prices; a saved document keeps the pricing it was saved with.
    /// </summary>
    public async Task RefreshPricingAsync()
    {
        if (!CanView) return;
        var scope = _session.Selected;
        try
        {
            var response = await _inventory.GetSettingsAsync(new GetInventorySettingsRequest { OrganizationId = OrganizationId });
            if (!ReferenceEquals(scope, _session.Selected) || response is not { Success: true, Data: { } settings }) return;
            _settings = settings;
            _displayBasis = settings.DefaultTaxBasis;
            if (!IsSaved && !HasSourcePrices)
            {
                CurrencyCode = settings.CurrencyCode;
                TaxLabel = settings.Tax.DisplayLabel;
                TaxRegistered = settings.Tax.ChargeTax;
                TaxRate = settings.Tax.SalesRate;
                _taxNumber = settings.Tax.RegistrationNumber;
            }
        }
        catch
        {
            if (!IsSaved) ErrorMessage = "The pricing settings could not be loaded.";
            return;
        }
        RefreshState();
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void AddCustomLine() => Lines.Add(CreateLine(new QuoteLineDto
    {
        LineId = Guid.CreateVersion7(),
        TaxBasis = DisplayBasis
    }));

    [RelayCommand(CanExecute = nameof(CanEditLine))]
    private void RemoveLine(QuoteLineViewModel? line)
    {
        if (line is not null) Lines.Remove(line);
    }

    private bool CanEditLine(QuoteLineViewModel? line) => CanEdit;

    private QuoteLineViewModel CreateLine(QuoteLineDto line) => new(line, () => CanEdit, () => TaxRate, RefreshState)
    {
        SuggestCatalogue = SuggestCatalogueAsync,
        SelectCatalogue = UseCatalogue
    };

    private async Task<IReadOnlyList<CatalogueItemDto>> SuggestCatalogueAsync(string text, CancellationToken cancellationToken)
    {
        if (!CanEdit || !Can("inventory.view")) return [];
        try
        {
            var response = await _inventory.GetPageAsync(new GetCatalogueRequest { OrganizationId = OrganizationId, Search = text.Trim() }, cancellationToken);
            return response is { Success: true, Data: { } page } ? page.Items : [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Copies the item onto the line. An organisation that does not charge tax quotes the price
    /// including tax, so the snapshot needs the configured rate either way.
    /// </summary>
    private void UseCatalogue(QuoteLineViewModel line, CatalogueItemDto item)
    {
        if (!CanEdit || item.OrganizationId != OrganizationId || !Lines.Contains(line)) return;
        var rate = TaxRegistered ? TaxRate : _settings?.Tax.Rate ?? 0m;
        line.UseCatalogue(item.ItemId, QuoteCatalogueSnapshotDto.FromItem(item.Details, rate, TaxRegistered));
    }

    /// <summary>
    /// Full validation as the server applies it. With showTotals the result also replaces the
    /// displayed totals and message.
    /// </summary>
    protected bool TryCalculate(SalesDocumentDetailsDto details, out QuoteTotalsDto totals, out string error, bool showTotals = true)
    {
        var discountError = DiscountError();
        var valid = false;
        if (discountError is null) valid = QuoteCalculation.TryCalculate(details, out totals, out error);
        else
        {
            totals = new();
            error = discountError;
        }
        if (showTotals)
        {
            TotalsMessage = error;
            if (valid) Totals = totals;
        }
        return valid;
    }

    /// <summary>An entry that could not be read keeps its last valid value, so it blocks a save instead.</summary>
    private string? DiscountError() =>
        (OverallDiscount.IsInvalid ? OverallDiscount : Lines.Select(line => line.Discount).FirstOrDefault(entry => entry.IsInvalid))?.InputHint;

    /// <summary>
    /// Outside edit mode the stored totals are shown; while editing they are priced live, without
    /// the text checks, so an unfinished title does not hide the totals.
    /// </summary>
    private void Recalculate()
    {
        var details = BuildDetails();
        var totals = StoredTotals;
        var message = string.Empty;
        if (IsEditing || totals is null)
        {
            message = DiscountError() ?? string.Empty;
            if (message.Length > 0 || !QuoteCalculation.TryCalculatePrices(details, out totals, out message)) totals = new();
        }

        Totals = totals;
        TotalsMessage = message;
        (DisplaySubtotal, DisplayDiscount) = SalesPricing.Summary(details, totals, DisplayBasis);
        // Each line shows its amount before the overall discount, so the lines add up to the subtotal.
        var results = totals.Lines.ToDictionary(result => result.LineId);
        foreach (var (line, dto) in Lines.Zip(details.Lines))
            line.Total = results.TryGetValue(line.LineId, out var result)
                ? SalesPricing.LineSubtotal(dto, result, details.TaxRate, DisplayBasis, details.Discount.Value > 0) : 0m;
    }

    // ---- Details, signature and state ----------------------------------------

    /// <summary>Fills the form from stored details. Callers set _loading around it and re-take the baseline.</summary>
    protected void LoadFields(SalesDocumentDetailsDto details, Guid? customerId, Guid? contactCustomerId)
    {
        Title = details.Title;
        Description = details.Description;
        Terms = details.Terms;
        RecipientName = details.Recipient.Name;
        Phone = details.Recipient.Phone ?? string.Empty;
        Email = details.Recipient.Email ?? string.Empty;
        PostalAddress.Load(details.Recipient.Address, details.Recipient.PostalAddressDetails);
        if (customerId != CustomerId) _customerLabel = null;
        if (contactCustomerId != ContactCustomerId) _contactLabel = null;
        CustomerId = customerId;
        ContactCustomerId = contactCustomerId;
        CurrencyCode = details.CurrencyCode;
        TaxLabel = details.TaxLabel;
        TaxRegistered = details.TaxRegistered;
        TaxRate = details.TaxRate;
        if (details is QuoteDetailsDto quote)
        {
            _taxNumber = quote.TaxNumber;
            _recordedCustomerName = quote.CustomerName;
        }
        OverallDiscount.Load(details.Discount);
        Lines.Clear();
        foreach (var line in details.Lines) Lines.Add(CreateLine(line));
    }

    public virtual SalesDocumentDetailsDto BuildDetails() => BuildDetails(new SalesDocumentDetailsDto());

    /// <summary>Copies the form into the given details, keeping the fields only the subclass sets.</summary>
    protected T BuildDetails<T>(T details) where T : SalesDocumentDetailsDto
    {
        SalesDocumentDetailsDto built = details with
        {
            Recipient = new CustomerSnapshotDto
            {
                Name = RecipientName.Trim(),
                Phone = Phone.Trim(),
                Email = Email.Trim(),
                Address = PostalAddress.Text,
                PostalAddressDetails = PostalAddress.BuildDetails()
            },
            Title = Title.Trim(),
            Description = Description,
            Terms = Terms,
            CurrencyCode = CurrencyCode,
            TaxLabel = TaxLabel,
            TaxRegistered = TaxRegistered,
            TaxRate = TaxRate,
            Discount = OverallDiscount.Value,
            Lines = [.. Lines.Select(line => line.Build())]
        };
        if (built is QuoteDetailsDto quote)
            built = quote with { TaxNumber = _taxNumber, CustomerName = HasCustomerLink ? CustomerLabel : null };
        return (T)built;
    }

    /// <summary>
    /// The user-editable content. Pricing and loaded names are left out, so loading them later
    /// does not count as an edit.
    /// </summary>
    protected string Signature()
    {
        var details = BuildDetails();
        return JsonSerializer.Serialize(new
        {
            details.Recipient, details.Title, details.Description, details.Terms, details.ValidUntil,
            details.Discount, details.Lines, CustomerId, ContactCustomerId, ExtraSignature
        });
    }

    public virtual void RefreshState()
    {
        if (_loading) return;
        Recalculate();
        PostalAddress.IsEditing = IsEditing;
        PostalAddress.CanEdit = CanEditRecipient;
        OverallDiscount.CurrencyCode = CurrencyCode;
        foreach (var line in Lines) line.Refresh(CurrencyCode);
        foreach (var name in new[]
        {
            nameof(CanView), nameof(IsDirty), nameof(IsSaved), nameof(CanEdit), nameof(CanEditRecipient),
            nameof(CanChooseCustomer), nameof(CanUnlinkCustomer), nameof(CanCreateCustomer), nameof(CanEditDocumentDate),
            nameof(HasCustomerLink), nameof(CustomerEntryText), nameof(ContactEntryText), nameof(ShowContactEntry),
            nameof(HasSeparateContact), nameof(DocumentDate), nameof(TitleLabel), nameof(DiscountBasisHint),
            nameof(CurrencyCode), nameof(TaxLabel), nameof(TaxRegistered), nameof(TaxRate), nameof(HasTax), nameof(TaxHeading),
            nameof(DisplaySubtotal), nameof(DisplayDiscount), nameof(ShowDiscount), nameof(AmountPaid),
            nameof(ShowAmountPaid), nameof(FinalHeading), nameof(FinalAmount)
        })
            OnPropertyChanged(name);
        AddCustomLineCommand.NotifyCanExecuteChanged();
        RemoveLineCommand.NotifyCanExecuteChanged();
        ClearCustomerCommand.NotifyCanExecuteChanged();
        ClearContactCommand.NotifyCanExecuteChanged();
        CreateCustomerCommand.NotifyCanExecuteChanged();
    }

    partial void OnTitleChanged(string value) => RefreshState();
    partial void OnDescriptionChanged(string value) => RefreshState();
    partial void OnTermsChanged(string value) => RefreshState();
    partial void OnRecipientNameChanged(string value) => RefreshState();
    partial void OnPhoneChanged(string value) => RefreshState();
    partial void OnEmailChanged(string value) => RefreshState();
    partial void OnIsEditingChanged(bool value) => RefreshState();
    partial void OnHasRemoteChangesChanged(bool value) => RefreshState();

    partial void OnIsBusyChanged(bool value)
    {
        BusyChanged(value);
        RefreshState();
    }
}
