/*
 * Builds one row of a customer merge comparison for a single field. It formats the kept and
 * duplicate customers' values as text, flags whether they differ, and records which side the user
 * picks. UseDuplicate is the only stored choice, and UseKept is derived from it. GroupName joins a
 * caller-supplied prefix with the field name, so each field gets its own group key.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Shared.Enums.Customers;
using JobTracker.Shared.DTOs.Customers;

namespace JobTracker.Client.Core.ViewModels.Customers;

public sealed partial class CustomerMergeFieldViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates a UseDuplicate property from this field. Its changes also raise a
    /// notification for UseKept, because UseKept reads this value. The default of false means the
    /// kept value is selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UseKept))]
    private bool _useDuplicate;

    public CustomerMergeField Field { get; }
    public string Label { get; }
    public string KeptValue { get; }
    public string DuplicateValue { get; }
    public string GroupName { get; }
    public bool IsDifferent { get; }

    public bool UseKept
    {
        get => !UseDuplicate;
        // Setting true clears UseDuplicate, and setting false does nothing. So the selection only
        // moves to the duplicate side when UseDuplicate itself is set to true.
        set
        {
            if (value)
            {
                UseDuplicate = false;
            }
        }
    }

    public CustomerMergeFieldViewModel(
        CustomerMergeField field,
        CustomerDetailsDto kept,
        CustomerDetailsDto duplicate,
        string groupPrefix)
    {
        Field = field;
        Label = field switch
        {
            CustomerMergeField.PrimaryContact => "Primary contact",
            CustomerMergeField.AccountReference => "Account reference",
            CustomerMergeField.PostalAddress => "Postal address",
            CustomerMergeField.StreetAddress => "Street address",
            _ => field.ToString()
        };
        KeptValue = Display(field, kept);
        DuplicateValue = Display(field, duplicate);
        // Address fields compare the raw address strings and details objects rather than the
        // formatted text. Other fields compare the display strings, so two blank values that both
        // show "-" count as equal.
        IsDifferent = field switch
        {
            CustomerMergeField.PostalAddress => kept.Address != duplicate.Address ||
                                                kept.PostalAddressDetails != duplicate.PostalAddressDetails,
            CustomerMergeField.StreetAddress => kept.StreetAddress != duplicate.StreetAddress ||
                                                kept.StreetAddressDetails != duplicate.StreetAddressDetails,
            _ => KeptValue != DuplicateValue
        };
        // For example, prefix "m1" with field Email gives "m1Email".
        GroupName = groupPrefix + field;
    }

    private static string Display(CustomerMergeField field, CustomerDetailsDto value)
    {
        // The primary contact joins first and last names with a space and skips blank parts, so a
        // first name alone shows without a trailing space.
        string? text = field switch
        {
            CustomerMergeField.Name => value.Name,
            CustomerMergeField.Phone => value.Phone,
            CustomerMergeField.Mobile => value.Mobile,
            CustomerMergeField.Email => value.Email,
            CustomerMergeField.Website => value.Website,
            CustomerMergeField.AccountReference => value.AccountReference,
            CustomerMergeField.PostalAddress => Address(value.Address, value.PostalAddressDetails),
            CustomerMergeField.StreetAddress => Address(value.StreetAddress, value.StreetAddressDetails),
            CustomerMergeField.PrimaryContact => string.Join(" ", new[]
            {
                value.PrimaryFirstName,
                value.PrimaryLastName
            }.Where(part => !string.IsNullOrWhiteSpace(part))),
            CustomerMergeField.Notes => value.Notes,
            _ => null
        };
        // Null or blank text, including any field not listed above, displays as "-".
        return string.IsNullOrWhiteSpace(text) ? "-" : text;
    }

    private static string Address(string formatted, Shared.DTOs.Addresses.AddressDetailsDto? details)
    {
        // Without details, only the formatted string is shown. A null string becomes empty here,
        // which Display then shows as "-".
        if (details is null)
        {
            return formatted ?? string.Empty;
        }
        var parts = new[]
        {
            ("Address", formatted),
            ("Attention", details.AttentionTo),
            ("Line 1", details.AddressLine1),
            ("Line 2", details.AddressLine2),
            ("Line 3", details.AddressLine3),
            ("Line 4", details.AddressLine4),
            ("City", details.City),
            ("Region", details.Region),
            ("Postal code", details.PostalCode),
            ("Country", details.Country),
            ("Country code", details.CountryCode)
        };
        // Each non-blank part becomes its own "Label: value" line, for example "City: Leeds", and
        // blank parts are dropped.
        return string.Join(Environment.NewLine, parts
            .Where(part => !string.IsNullOrWhiteSpace(part.Item2))
            .Select(part => $"{part.Item1}: {part.Item2}"));
    }
}
