/*
 * Edits the selected organisation's profile: it loads the profile from the organisations service,
 * tracks unsaved edits against a serialized snapshot, and saves them back. InitializeAsync and
 * SaveAsync each set IsBusy around one service call, then discard the result if the session has
 * since switched organisation. A successful result goes through Apply, which also resets the
 * snapshot. Access checks read the session store on each call, so RefreshAccess re-raises them;
 * changes to IsBusy and NeedsReview call it. A reload asked for while busy is queued and runs,
 * keeping the draft, once IsBusy clears.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyvaTia.Security.Permissions.Snapshots;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Addresses;
using JobTracker.Shared.Commands.Requests.Organizations;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.ViewModels.Organizations;

public sealed partial class OrganizationSettingsViewModel : ObservableObject
{
  private readonly OrganizationSessionStore _organizationSession;
  private readonly IOrganizationsClientService _organizations;
  /// <summary>
  /// Captured once at construction and Guid.Empty when nothing is selected, which makes loading and
  /// saving return false. If the session later selects another organisation, IsCurrentOrganization
  /// turns false and every access property with it.
  /// </summary>
  private readonly Guid _organizationId;
  /// <summary>
  /// JSON of BuildUpdate taken at the end of Apply; it stays empty until the first load, so IsDirty
  /// is false before then.
  /// </summary>
  private string _baseline;
  /// <summary>
  /// Set when a draft-preserving reload is requested while busy; it keeps CanEdit false until
  /// OnIsBusyChanged replays that reload.
  /// </summary>
  private bool _reconnectPending;

  [ObservableProperty]
  private bool _needsReview;

  [ObservableProperty] private string _mobile;
  [ObservableProperty] private string _fax;
  [ObservableProperty] private bool _postalAddressSameAsPrimary;
  [ObservableProperty] private string? _documentLogoVersion;

  [ObservableProperty] private string _name;
  [ObservableProperty] private string _contactEmail;
  [ObservableProperty] private string _phone;
  [ObservableProperty] private string _websiteUrl;
  [ObservableProperty] private string? _logoImageVersion;

  [ObservableProperty] private bool _isBusy;
  [ObservableProperty] private string _errorMessage;
  [ObservableProperty] private string _statusMessage;
  [ObservableProperty] private DateTime _createdUtc;
  [ObservableProperty] private DateTime _updatedUtc;

  public OrganizationSettingsViewModel(OrganizationSessionStore organizationSession, IOrganizationsClientService organizations)
  {
    _organizationSession = organizationSession;
    _organizations = organizations;
    _organizationId = _organizationSession.Selected?.OrganizationId ?? Guid.Empty;
    _baseline = string.Empty;
    PhysicalAddress = new AddressEditorViewModel();
    PostalAddress = new AddressEditorViewModel();
    _mobile = string.Empty;
    _fax = string.Empty;
    _name = string.Empty;
    _contactEmail = string.Empty;
    _phone = string.Empty;
    _websiteUrl = string.Empty;
    _errorMessage = string.Empty;
    _statusMessage = string.Empty;
  }

  /// <summary>
  /// The comparison goes through BuildUpdate, which trims and nulls blank text, so changing Phone
  /// from "123" to "123 " does not count as dirty. Postal editor changes are also ignored while
  /// PostalAddressSameAsPrimary is true.
  /// </summary>
  public bool IsDirty =>
    _baseline.Length > 0 &&
    _baseline != JsonSerializer.Serialize(BuildUpdate());

  public AddressEditorViewModel PhysicalAddress { get; }
  public AddressEditorViewModel PostalAddress { get; }

  public Guid OrganizationId => _organizationId;
  /// <summary>
  /// Owners can see billing, and so can anyone whose selected organisation has any subscription.
  /// </summary>
  public bool CanViewBilling => IsCurrentOrganization &&
    (_organizationSession.Selected?.IsOwner == true || _organizationSession.Selected?.Subscription is not null);

  public string OrganizationName => IsCurrentOrganization ? _organizationSession.Selected!.Name : string.Empty;

  private bool IsCurrentOrganization =>
    _organizationSession.Selected?.OrganizationId == OrganizationId;

  public bool CanView =>
    IsCurrentOrganization &&
    (_organizationSession.Selected?.PermissionSnapshot?.Can("organisation.details.view") ?? false);

  public bool CanViewInventory =>
    IsCurrentOrganization &&
    (_organizationSession.Selected?.PermissionSnapshot?.Can("inventory.view") ?? false);

  public bool CanViewTemplates => CanView || CanViewItemSuggestions;

  /// <summary>
  /// Both permissions are required; a missing snapshot gives false.
  /// </summary>
  public bool CanViewItemSuggestions =>
    IsCurrentOrganization &&
    _organizationSession.Selected?.PermissionSnapshot is EffectivePermissionSnapshot snapshot &&
    snapshot.Can("jobs.view") &&
    snapshot.Can("jobs.suggestions.view");

  public bool CanChange => CanEdit && !IsBusy;

  /// <summary>
  /// False while NeedsReview or a reconnect is pending, so a stale draft cannot be saved over newer
  /// server data. CanChange additionally turns false while busy.
  /// </summary>
  public bool CanEdit =>
    CanView && !NeedsReview && !_reconnectPending &&
    (_organizationSession.Selected?.PermissionSnapshot?.Can("organisation.details.edit") ?? false);

  public string OrganizationInitials => GetInitials(Name);
  /// <summary>
  /// default(DateTime) means no profile has been applied yet.
  /// </summary>
  public string CreatedDisplay => CreatedUtc == default
    ? "Unavailable"
    : CreatedUtc.ToLocalTime().ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture);

  public event Action? OrganizationChanged;

  public void RefreshAccess()
  {
    OnPropertyChanged(nameof(CanView));
    OnPropertyChanged(nameof(CanViewBilling));
    OnPropertyChanged(nameof(CanViewItemSuggestions));
    OnPropertyChanged(nameof(CanViewTemplates));
    OnPropertyChanged(nameof(CanViewInventory));
    OnPropertyChanged(nameof(OrganizationName));
    OnPropertyChanged(nameof(CanEdit));
    OnPropertyChanged(nameof(CanChange));
    // The editors' CanEdit follows CanChange, so input locks during a call, while IsEditing
    // follows CanEdit, so they stay in edit mode while saving.
    PhysicalAddress.CanEdit = PostalAddress.CanEdit = CanChange;
    PhysicalAddress.IsEditing = PostalAddress.IsEditing = CanEdit;
  }

  public async Task<bool> InitializeAsync(bool preserveDraft = false)
  {
    // The call does not run while busy. With preserveDraft it is queued for OnIsBusyChanged;
    // without it, it is dropped.
    if (IsBusy)
    {
      _reconnectPending |= preserveDraft;
      return false;
    }

    if (OrganizationId == Guid.Empty || !CanView)
      return false;

    IsBusy = true;
    ErrorMessage = string.Empty;
    StatusMessage = string.Empty;

    try
    {
      var response = await _organizations.GetProfileAsync(OrganizationId);
      // If the selection changed during the await, the result is dropped without touching any
      // field.
      if (!IsCurrentOrganization) return false;
      if (!response.Success || response.Data is null || response.Data.OrganizationId != OrganizationId)
      {
        ErrorMessage = GetError(response.ErrorMessage, "The organisation details could not be loaded.");
        return false;
      }

      // With a preserved dirty draft, no field is overwritten; NeedsReview is set only if the
      // server's UpdatedUtc differs from the loaded one. Example: loaded at 10:00, server now says
      // 10:05, so NeedsReview is true and CanEdit stays false until UseSavedSettings. A clean
      // draft is simply replaced by Apply.
      if (preserveDraft && IsDirty)
      {
        NeedsReview = response.Data.UpdatedUtc != UpdatedUtc;
        if (NeedsReview)
          ErrorMessage = "Organisation settings changed while disconnected. Your entries are still here. Copy anything you need, then use the saved settings before editing.";
      }
      else
        Apply(response.Data);
      return true;
    }
    catch
    {
      // Any exception, including one from the service, is reported as a connection failure.
      ErrorMessage = "JobTracker could not reach the server. Check the connection and try again.";
      return false;
    }
    finally
    {
      // Clearing IsBusy here triggers OnIsBusyChanged, which may start a queued reload.
      IsBusy = false;
    }
  }

  public async Task<bool> SaveAsync()
  {
    if (IsBusy || !CanEdit || OrganizationId == Guid.Empty)
      return false;

    ErrorMessage = string.Empty;
    StatusMessage = string.Empty;

    // Name is the only field checked before sending.
    if (string.IsNullOrWhiteSpace(Name))
    {
      ErrorMessage = "Enter an organisation name.";
      return false;
    }

    IsBusy = true;

    try
    {
      var response = await _organizations.UpdateProfileAsync(BuildUpdate());
      if (!IsCurrentOrganization) return false;
      if (!response.Success || response.Data is null || response.Data.OrganizationId != OrganizationId)
      {
        ErrorMessage = GetError(response.ErrorMessage, "The organisation details could not be updated.");
        return false;
      }

      // Apply resets the baseline, so IsDirty becomes false before the session store is updated
      // and listeners are told.
      Apply(response.Data);
      _organizationSession.UpdateSelectedProfile(response.Data);
      StatusMessage = "Organisation details updated.";
      OrganizationChanged?.Invoke();
      return true;
    }
    catch
    {
      ErrorMessage = "JobTracker could not reach the server. Check the connection and try again.";
      return false;
    }
    finally
    {
      IsBusy = false;
    }
  }

  /// <summary>
  /// A blank version is stored as null. A document logo only updates the local property; the
  /// identity logo also updates the session and raises OrganizationChanged.
  /// </summary>
  public void ApplyLogoImageVersion(string? version, OrganizationImageKind kind = OrganizationImageKind.Identity)
  {
    if (!IsCurrentOrganization)
      return;
    if (kind == OrganizationImageKind.DocumentLogo)
    {
      DocumentLogoVersion = string.IsNullOrWhiteSpace(version) ? null : version;
      return;
    }

    LogoImageVersion = string.IsNullOrWhiteSpace(version) ? null : version;
    _organizationSession.UpdateSelectedLogoVersion(LogoImageVersion);
    OrganizationChanged?.Invoke();
  }

  private void Apply(OrganizationProfileDto profile)
  {
    // Clearing NeedsReview first runs RefreshAccess through OnNeedsReviewChanged.
    NeedsReview = false;
    Name = profile.Name;
    ContactEmail = profile.ContactEmail ?? string.Empty;
    Phone = profile.Phone ?? string.Empty;
    Mobile = profile.Mobile ?? string.Empty;
    Fax = profile.Fax ?? string.Empty;
    DocumentLogoVersion = profile.DocumentLogoVersion;
    PhysicalAddress.Load(profile.PrimaryAddress.FormattedAddress, profile.PrimaryAddressDetails,
      profile.PrimaryAddress);
    // Unlike the physical address, the postal editor gets null as its third argument.
    PostalAddress.Load(profile.PostalAddress, profile.PostalAddressDetails, null);
    PostalAddressSameAsPrimary = profile.PostalAddressSameAsPrimary;
    WebsiteUrl = profile.WebsiteUrl ?? string.Empty;
    LogoImageVersion = profile.LogoImageVersion;
    CreatedUtc = profile.CreatedUtc;
    UpdatedUtc = profile.UpdatedUtc;
    // The baseline is taken only after every field is set, so the freshly applied profile counts
    // as clean.
    _baseline = JsonSerializer.Serialize(BuildUpdate());
    OnPropertyChanged(nameof(OrganizationInitials));
    OnPropertyChanged(nameof(CreatedDisplay));
  }

  [RelayCommand]
  private Task UseSavedSettingsAsync() => InitializeAsync();

  /// <summary>
  /// When PostalAddressSameAsPrimary is true, postal text and details are copied from the physical
  /// editor and the postal editor's contents are ignored.
  /// </summary>
  private UpdateOrganizationProfileAction BuildUpdate() => new()
  {
    OrganizationId = OrganizationId,
    Name = Name,
    ContactEmail = NullIfWhiteSpace(ContactEmail),
    Phone = NullIfWhiteSpace(Phone),
    Mobile = NullIfWhiteSpace(Mobile),
    Fax = NullIfWhiteSpace(Fax),
    WebsiteUrl = NullIfWhiteSpace(WebsiteUrl),
    PrimaryAddress = PhysicalAddress.BuildLocation(),
    PrimaryAddressDetails = PhysicalAddress.BuildDetails(),
    PostalAddressSameAsPrimary = PostalAddressSameAsPrimary,
    PostalAddress = PostalAddressSameAsPrimary ? PhysicalAddress.Text : PostalAddress.Text,
    PostalAddressDetails = PostalAddressSameAsPrimary ? PhysicalAddress.BuildDetails() : PostalAddress.BuildDetails()
  };

  private static string? NullIfWhiteSpace(string value) =>
    string.IsNullOrWhiteSpace(value) ? null : value.Trim();

  private static string GetError(string? errorMessage, string fallback) =>
    string.IsNullOrWhiteSpace(errorMessage) ? fallback : errorMessage;

  /// <summary>
  /// Examples: "" gives "JT", "Acme" gives "AC", "Blue Sky Plumbing" gives "BP", and "A" gives "A".
  /// </summary>
  private static string GetInitials(string value)
  {
    var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (parts.Length == 0)
      return "JT";
    return parts.Length == 1
      ? parts[0][..Math.Min(2, parts[0].Length)].ToUpper(System.Globalization.CultureInfo.CurrentCulture)
      : $"{parts[0][0]}{parts[^1][0]}".ToUpper(System.Globalization.CultureInfo.CurrentCulture);
  }

  partial void OnNeedsReviewChanged(bool value) => RefreshAccess();
  partial void OnNameChanged(string value) => OnPropertyChanged(nameof(OrganizationInitials));

  partial void OnIsBusyChanged(bool value)
  {
    RefreshAccess();
    // Only a transition to not-busy with a pending reconnect replays the reload. The flag is
    // cleared first so CanEdit can recover, and the reload starts because IsBusy is already false.
    // Its task is not awaited; InitializeAsync reports failures through ErrorMessage.
    if (value || !_reconnectPending)
      return;
    _reconnectPending = false;
    _ = InitializeAsync(preserveDraft: true);
  }
}
