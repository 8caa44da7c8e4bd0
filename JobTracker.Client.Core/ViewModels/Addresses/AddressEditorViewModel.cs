/*
 * Holds one address as free text, structured parts and an optional looked-up location. Load fills
 * every field while _loading is set, so OnPropertyChanged stays quiet, and then raises Changed
 * once. ApplyLookup and the parameterless-location Load both go through the three-argument Load.
 * BuildDetails and BuildLocation turn the current fields back into DTOs. Outside loading, any
 * change to the address content raises Changed, but changes to the edit state do not.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Shared.DTOs.Addresses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.ViewModels.Addresses;

/// <summary>
/// Edits one address: its free text, its structured parts and the location a lookup resolved it to.
/// </summary>
public sealed partial class AddressEditorViewModel : ObservableObject
{
    /// <summary>
    /// Set only by Load. BuildLocation returns it only while its FormattedAddress exactly equals
    /// the untrimmed Text, so any edit to the text detaches it.
    /// </summary>
    private OrganizationAddressDto? _location;
    /// <summary>
    /// Stops OnPropertyChanged from raising Changed during Load, so a Load that sets eleven
    /// properties raises Changed once rather than once per field.
    /// </summary>
    private bool _loading;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AddressLine))] private string _text = string.Empty;
    [ObservableProperty] private string _attentionTo = string.Empty;
    [ObservableProperty] private string _detailLine1 = string.Empty;
    [ObservableProperty] private string _addressLine2 = string.Empty;
    [ObservableProperty] private string _addressLine3 = string.Empty;
    [ObservableProperty] private string _addressLine4 = string.Empty;
    [ObservableProperty] private string _city = string.Empty;
    [ObservableProperty] private string _region = string.Empty;
    [ObservableProperty] private string _postalCode = string.Empty;
    [ObservableProperty] private string _country = string.Empty;
    [ObservableProperty] private string _countryCode = string.Empty;
    [ObservableProperty] private bool _canEdit;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPicker))] private bool _isEditing;

    /// <summary>Raised when the address itself changes, not its edit state.</summary>
    public event Action? Changed;

    /// <summary>The address on one line, as the picker shows and edits it.</summary>
    public string AddressLine
    {
        // Line breaks become ", ", so "1 Main St\nSpringfield" reads "1 Main St, Springfield".
        get => Text.ReplaceLineEndings(", ");
        // Comparing against the one-line form means writing back the displayed value leaves a
        // multi-line Text unchanged instead of replacing it with its comma form.
        set { if (value != AddressLine) Text = value ?? string.Empty; }
    }

    public bool ShowPicker => IsEditing;

    /// <summary>
    /// Passing null clears any earlier location, so BuildLocation then returns the text alone.
    /// </summary>
    public void Load(string? text, AddressDetailsDto? details) => Load(text, details, null);

    public void Load(string? text, AddressDetailsDto? details, OrganizationAddressDto? location)
    {
        _loading = true;
        try
        {
            Text = text ?? string.Empty;
            AttentionTo = details?.AttentionTo ?? string.Empty;
            DetailLine1 = details?.AddressLine1 ?? string.Empty;
            AddressLine2 = details?.AddressLine2 ?? string.Empty;
            AddressLine3 = details?.AddressLine3 ?? string.Empty;
            AddressLine4 = details?.AddressLine4 ?? string.Empty;
            City = details?.City ?? string.Empty;
            Region = details?.Region ?? string.Empty;
            PostalCode = details?.PostalCode ?? string.Empty;
            Country = details?.Country ?? string.Empty;
            CountryCode = details?.CountryCode ?? string.Empty;
            _location = location;
        }
        finally
        {
            // Cleared in finally, so a throwing setter cannot leave Changed suppressed for later
            // edits.
            _loading = false;
        }
        // Raised even when every loaded value equals the old one.
        Changed?.Invoke();
    }

    /// <summary>Takes a looked-up address: its text, its parts and its location. Attention is kept.</summary>
    public void ApplyLookup(OrganizationAddressDto address)
    {
        // AttentionTo is passed in from the current value, so a lookup keeps it. AddressLine3 and
        // AddressLine4 are not set here, so they take the DTO's defaults, or empty when those are
        // null.
        Load(address.FormattedAddress, new AddressDetailsDto
        {
            AttentionTo = AttentionTo,
            AddressLine1 = address.AddressLine1 ?? string.Empty,
            AddressLine2 = address.AddressLine2 ?? string.Empty,
            City = address.Locality ?? string.Empty,
            Region = address.AdministrativeArea ?? string.Empty,
            PostalCode = address.PostalCode ?? string.Empty,
            Country = address.Country ?? string.Empty,
            CountryCode = address.CountryCode ?? string.Empty
        }, address);
    }

    /// <summary>The structured parts, or null when every part is blank.</summary>
    public AddressDetailsDto? BuildDetails()
    {
        string[] parts = [AttentionTo, DetailLine1, AddressLine2, AddressLine3, AddressLine4, City, Region, PostalCode, Country, CountryCode];
        // An address whose parts hold only spaces counts as blank and yields null.
        if (parts.All(string.IsNullOrWhiteSpace)) return null;
        // Each part is trimmed, and the country code is also upper-cased, so " nz " becomes "NZ".
        return new AddressDetailsDto
        {
            AttentionTo = AttentionTo.Trim(),
            AddressLine1 = DetailLine1.Trim(),
            AddressLine2 = AddressLine2.Trim(),
            AddressLine3 = AddressLine3.Trim(),
            AddressLine4 = AddressLine4.Trim(),
            City = City.Trim(),
            Region = Region.Trim(),
            PostalCode = PostalCode.Trim(),
            Country = Country.Trim(),
            CountryCode = CountryCode.Trim().ToUpperInvariant()
        };
    }

    /// <summary>
    /// The resolved location while the text still matches it; after a manual edit, only the text.
    /// </summary>
    public OrganizationAddressDto BuildLocation()
        => _location is { } location && location.FormattedAddress == Text
            ? location
            : new OrganizationAddressDto { FormattedAddress = Text.Trim() };

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // A Text change also raises AddressLine through NotifyPropertyChangedFor. Skipping
        // AddressLine keeps one edit to one Changed, and the edit-state names are skipped because
        // they are not address content.
        if (!_loading && e.PropertyName is not (nameof(CanEdit) or nameof(IsEditing) or nameof(ShowPicker) or nameof(AddressLine)))
            Changed?.Invoke();
    }
}
