/*
 * Code-behind for the job timing section: reacts to a date field gaining focus and forwards
 * address setup and acceptance to its SiteEntry child control.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Views.Addresses;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Avalonia.Views.Jobs;

public partial class JobTimingSection : UserControl
{
    public JobTimingSection()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Acts only when the DataContext is a JobEditorViewModel whose CanEdit is true; otherwise
    /// focus changes nothing.
    /// </summary>
    private void OnDateFocused(object? sender, GotFocusEventArgs e)
    {
        if (DataContext is JobEditorViewModel job && job.CanEdit)
        {
            job.PreserveDateChoice();
        }
    }

    /// <summary>
    /// Hands the organization and address service to SiteEntry, tagging its lookups as job
    /// addresses.
    /// </summary>
    public void ConfigureAddresses(
        Guid organizationId,
        IOrganizationAddressClientService addresses) =>
        SiteEntry.Configure(
            organizationId,
            addresses,
            AddressLookupPurpose.Job);

    public void AcceptExistingAddress()
    {
        SiteEntry.AcceptExistingAddress();
    }
}
