/*
 * Binds a CustomerEditorViewModel as the window's DataContext and turns its state and events into
 * window behaviour: close-time checks for unsaved edits and running work, address view refresh
 * when editing toggles, and an optional close after save. Button handlers open picker, merge and
 * nested editor dialogs. The editor is marked busy while each dialog is open, and the picked or
 * created customer is handed back to the view model. Optional services come from AppBootstrapper
 * only when it is built; handlers resolve required services directly, and GetRequiredService
 * throws if one is missing.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.ViewModels.Customers;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.State;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.Enums.Accounts;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Client.Avalonia.Windows.Customers;

/// <summary>Window for editing one customer.</summary>
public partial class CustomerEditorWindow : DraftDocumentWindow
{
    public CustomerEditorWindow(
        CustomerEditorViewModel editor,
        IOrganizationAddressClientService addresses,
        bool closeAfterSave = false,
        ServerEventsService? events = null,
        DirectoryGridSettings? layouts = null) : this()
    {
        DataContext = editor;
        // The assignment sets the selection before the open command runs. Its value is the matched
        // row, which is never null, so the command runs for every row that is a job list item.
        LinkedJobsGrid.OnOpenRow(row =>
        {
            if (row is JobListItemViewModel linked && (editor.SelectedJob = linked) is not null)
                editor.OpenSelectedJobCommand.Execute(null);
            return Task.CompletedTask;
        });
        // Falls back to the app-wide grid settings when none are passed. Without them the linked
        // jobs grid is not configured for saved layouts.
        layouts ??= AppBootstrapper.IsBuilt ? AppBootstrapper.Services.GetService<DirectoryGridSettings>() : null;
        if (layouts is not null)
            PersonalDirectoryGrid.Configure(LinkedJobsGrid, DirectoryGridKind.CustomerJobs, layouts,
                error => editor.ErrorMessage = error);
        // A customer that has not been saved yet is being created, so the window is remembered
        // under the create kind and takes the create height from resources.
        if (!editor.IsSaved)
        {
            RememberedWindow.SetKind(this, DesktopWindowKind.CustomerCreate);
            Height = (double)this.FindResource("AppCustomerCreateHeight");
        }
        // The quotes section is set up only when a quotes client service is registered.
        if (AppBootstrapper.IsBuilt && AppBootstrapper.Services.GetService<JobTracker.Client.Core.Services.Quotes.Interfaces.IQuotesClientService>() is not null)
            QuotesSection.Configure(editor);

        // Live customer events for this organization call RefreshLiveAsync on the editor.
        WindowLiveSubscription.ObserveCustomers(this, events, editor.OrganizationId, editor.RefreshLiveAsync);
        PostalAddressView.Configure(editor.OrganizationId, addresses, AddressLookupPurpose.Customer);
        StreetAddressView.Configure(editor.OrganizationId, addresses, AddressLookupPurpose.Customer);
        // Both address views take in the current addresses once the window has opened.
        Opened += (_, _) => { PostalAddressView.AcceptExistingAddress(); StreetAddressView.AcceptExistingAddress(); };
        // Read each time they are called, so they report the editor's state at that moment.
        HasUnsavedChanges = () => editor.IsEditing;
        HasPendingOperation = () => editor.IsBusy;
        // Opening the customer being edited is ignored. Other customers open through the
        // related-customer command, which is not awaited.
        ContactsView.OpenRequested += customer =>
        {
            if (customer.CustomerId != editor.CustomerId)
                _ = editor.OpenRelatedCustomerCommand.ExecuteAsync(customer.CustomerId);
        };
        ContactForView.OpenRequested += customer =>
        {
            if (customer.CustomerId != editor.CustomerId)
                _ = editor.OpenRelatedCustomerCommand.ExecuteAsync(customer.CustomerId);
        };
        editor.PropertyChanged += OnEditorChanged;
        editor.MergeRequested += OnMergeRequested;
        // The nested create dialog in OnCreateContact passes true here, so it closes itself after
        // a successful save.
        if (closeAfterSave)
            editor.Saved += OnSaved;
        Closed += (_, _) => editor.PropertyChanged -= OnEditorChanged;
    }

    private void OnSaved()
    {
        CloseWithoutPrompt();
    }

    private async void OnMergeRequested()
    {
        // A merge needs a saved customer; that record is kept and the picked duplicate is merged
        // into it.
        if (DataContext is not CustomerEditorViewModel editor || !editor.CanMerge || editor.SavedCustomer is not { } kept)
            return;

        var services = AppBootstrapper.Services;
        var customers = services.GetRequiredService<ICustomersClientService>();
        var session = services.GetRequiredService<OrganizationSessionStore>();
        var events = services.GetRequiredService<ServerEventsService>();
        editor.IsBusy = true;
        try
        {
            // Cancelling the picker returns null and exits early, but the finally block still
            // clears busy and refreshes.
            if (await new CustomerPickerWindow(new CustomerSearchViewModel(customers, session),
                    "Choose the duplicate customer", kept.CustomerId, events).ShowRememberedDialogAsync<CustomerDto>(this) is not { } duplicate)
                return;
            // The merge view model is disposed once its dialog has closed.
            using var merge = new CustomerMergeViewModel(customers, session, kept, duplicate,
                services.GetRequiredService<JobTracker.Client.Core.Services.Networking.ConnectionAccessState>());
            await new CustomerMergeWindow(merge, events).ShowRememberedDialogAsync(this);
        }
        finally
        {
            editor.IsBusy = false;
            // Refreshes whether or not the merge went ahead, so a completed merge shows in this
            // editor.
            await editor.RefreshLiveAsync();
        }
    }

    private void OnOpenHistoryCustomer(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: CustomerActivityItemViewModel activity } &&
            DataContext is CustomerEditorViewModel editor)
            _ = editor.OpenRelatedCustomerCommand.ExecuteAsync(activity.RelatedCustomerId);
    }

    private void OnEditorChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the IsEditing toggle matters here. Entering or leaving edit mode makes both address
        // views re-accept their addresses, and entering it switches to the first tab.
        if (e.PropertyName != nameof(CustomerEditorViewModel.IsEditing))
            return;
        PostalAddressView.AcceptExistingAddress();
        StreetAddressView.AcceptExistingAddress();
        if (DataContext is CustomerEditorViewModel editor && editor.IsEditing)
            DocumentTabs.SelectedIndex = 0;
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private async void OnReload(object? sender, RoutedEventArgs e)
    {
        // Ignored while busy. Confirmation is asked only when there are unsaved edits.
        if (DataContext is not CustomerEditorViewModel editor || editor.IsBusy)
            return;
        if (editor.IsDirty && !await JobDraftConfirmation.ShowAsync(this, "Discard your edits and reload this customer?"))
            return;
        await editor.ReloadAsync();
    }

    private async void OnCancelEdits(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CustomerEditorViewModel editor || editor.IsBusy)
            return;
        // A customer that was never saved has nothing to revert to, so cancelling closes the
        // window.
        if (!editor.IsSaved)
        {
            Close();
            return;
        }
        if (editor.IsDirty && !await JobDraftConfirmation.ShowAsync(this, "Discard your customer edits?"))
            return;
        editor.CancelEditing();
    }

    private async void OnArchive(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CustomerEditorViewModel editor)
            await editor.ArchiveOrRestoreAsync();
    }

    private async void OnAddContact(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CustomerEditorViewModel editor || !editor.CanManageContacts)
            return;
        var services = AppBootstrapper.Services;
        var session = services.GetRequiredService<OrganizationSessionStore>();
        var picker = new CustomerSearchViewModel(
            services.GetRequiredService<ICustomersClientService>(), session);
        CustomerDto? contact;
        // Busy covers only the picker dialog. SetContactAsync runs after busy has been cleared.
        editor.IsBusy = true;
        try
        {
            contact = await new CustomerPickerWindow(picker, "Choose a contact", editor.CustomerId,
                    services.GetRequiredService<ServerEventsService>()).ShowRememberedDialogAsync<CustomerDto>(this);
        }
        finally
        {
            editor.IsBusy = false;
        }

        if (contact is not null)
            await editor.SetContactAsync(contact, true);
    }

    private async void OnCreateContact(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CustomerEditorViewModel editor || !editor.CanCreateContact)
            return;
        var services = AppBootstrapper.Services;
        // A fresh editor for a new customer, with a callback that does nothing.
        var draft = new CustomerEditorViewModel(
            services.GetRequiredService<ICustomersClientService>(),
            services.GetRequiredService<IJobsClientService>(),
            services.GetRequiredService<OrganizationSessionStore>(),
            () => Task.CompletedTask);
        editor.IsBusy = true;
        try
        {
            // closeAfterSave makes the nested window close as soon as the new customer is saved.
            var created = new CustomerEditorWindow(draft,
                services.GetRequiredService<IOrganizationAddressClientService>(), closeAfterSave: true,
                services.GetRequiredService<ServerEventsService>());
            await created.ShowRememberedDialogAsync(this);
        }
        finally
        {
            editor.IsBusy = false;
        }

        // SavedCustomer is read only after the dialog has closed; when it is set, the new customer
        // is linked as a contact.
        if (draft.SavedCustomer is { } saved)
            await editor.SetContactAsync(saved, true);
    }

    private async void OnRemoveContact(object? sender, RoutedEventArgs e)
    {
        // Removes the contact currently selected in the contacts list. Nothing happens when the
        // list is null or nothing is selected.
        if (DataContext is CustomerEditorViewModel editor && editor.Contacts?.Selected is { } contact)
            await editor.SetContactAsync(contact, false);
    }
}
