/*
 * Connects the customer entry control to the job editor view model bound as the DataContext.
 * Suggestion lookups and selection events go to that view model when the DataContext is a
 * JobEditorViewModel. Otherwise lookups return an empty list and the view model calls are skipped.
 * Address lookup for the entry is set up separately through ConfigureAddresses.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.Services.Organizations.Interfaces;

namespace JobTracker.Client.Avalonia.Views.Jobs;

public partial class JobContactSection : UserControl
{
    public JobContactSection()
    {
        InitializeComponent();

        // The DataContext is checked on each lookup, so a later rebinding takes effect without
        // re-wiring. The customer and contact lookups differ only in the false/true flag.
        CustomerEntry.SuggestCustomers = async (text, token) =>
            DataContext is JobEditorViewModel viewModel
                ? await viewModel.SuggestCustomersAsync(text, false, token)
                : [];

        CustomerEntry.SuggestContacts = async (text, token) =>
            DataContext is JobEditorViewModel viewModel
                ? await viewModel.SuggestCustomersAsync(text, true, token)
                : [];

        CustomerEntry.CustomerSelected += customer =>
        {
            if (DataContext is JobEditorViewModel viewModel)
                viewModel.SelectCustomerSuggestion(customer);

            // This runs even when no view model is bound, so a picked customer always leads the
            // entry to accept its existing address.
            AcceptExistingAddress();
        };
        
        CustomerEntry.ContactSelected += contact =>
        {
            if (DataContext is JobEditorViewModel viewModel)
                viewModel.SelectContactSuggestion(contact);
        };
    }

    public void ConfigureAddresses(
        Guid organizationId,
        IOrganizationAddressClientService addresses)
    {
        // Every address lookup the entry makes is tagged with the Job purpose.
        CustomerEntry.ConfigureAddresses(
            organizationId,
            addresses,
            Shared.DTOs.Organizations.AddressLookupPurpose.Job);
    }

    public void AcceptExistingAddress()
    {
        CustomerEntry.AcceptExistingAddress();
    }
}
