using System;
using CyvaTia.UI.Avalonia.AddressPicker.Controls;
using CyvaTia.UI.Avalonia.AddressPicker.Models;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Avalonia.Services;

public static class JobAddressPickerSetup
{
    /// <summary>Points the picker at the organization's address lookup; without the service it takes typed text only.</summary>
    public static void Configure(TELRATROAddressPicker picker, Guid organizationId, IOrganizationAddressClientService? addresses, AddressLookupPurpose purpose)
        => picker.DataSource = addresses is null ? null : new OrganizationAddressPickerDataSource(addresses, organizationId, purpose);

    /// <summary>
    /// Takes the address the picker shows as accepted, as stored rather than looked up, so it is kept
    /// when the picker loses focus; the suggestion list closes.
    /// </summary>
    public static void AcceptExisting(TELRATROAddressPicker picker)
    {
        picker.SetCurrentValue(TELRATROAddressPicker.IsDropDownOpenProperty, false);
        if (picker.SelectedAddress is null && !string.IsNullOrWhiteSpace(picker.Text))
            picker.SetCurrentValue(TELRATROAddressPicker.SelectedAddressProperty, new AddressSelection { FormattedAddress = picker.Text });
    }
}
