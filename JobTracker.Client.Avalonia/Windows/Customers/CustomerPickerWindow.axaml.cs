/*
 * Shows a customer search as a dialog that returns the chosen CustomerDto, or null when cancelled.
 * The search view model supplies the results and the current selection. A customer can be returned
 * from the "use" button or from the search view's open request. Both paths go through the same
 * eligibility check.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.ComponentModel;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.ViewModels.Customers;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.Enums.Accounts;

namespace JobTracker.Client.Avalonia.Windows.Customers;

public partial class CustomerPickerWindow : Window
{
    /// <summary>
    /// Customer id that may not be picked; null excludes none.
    /// </summary>
    private readonly Guid? _exclude;

    public CustomerPickerWindow()
    {
        InitializeComponent();
    }

    public CustomerPickerWindow(
        CustomerSearchViewModel model,
        string title = "Choose customer",
        Guid? exclude = null,
        ServerEventsService? events = null) : this()
    {
        DataContext = model;
        // Lets server customer events refresh the model's current page while the window is open.
        WindowLiveSubscription.ObserveCustomers(this, events, model.OrganizationId, model.RefreshCurrentPageAsync, false);
        _exclude = exclude;
        Title = title;
        // Sets the button's state for any selection the model already has, before change events
        // start arriving.
        UpdateSelection();
        model.PropertyChanged += OnSelectionChanged;
        // Unsubscribes on close so the model's event no longer reaches this window.
        Closed += (_, _) => model.PropertyChanged -= OnSelectionChanged;
        SearchView.OpenRequested += Use;
        Opened += async (_, _) => await model.RefreshAsync();
    }

    private void OnSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CustomerSearchViewModel.Selected) or nameof(CustomerSearchViewModel.CanView))
        {
            UpdateSelection();
        }
    }

    /// <summary>
    /// A customer is usable only if viewing is allowed, it is not the excluded id, and it is not
    /// archived.
    /// </summary>
    private bool CanUse(CustomerDto customer) => DataContext is CustomerSearchViewModel { CanView: true } &&
                                                 customer.CustomerId != _exclude &&
                                                 !customer.IsArchived;

    private void UpdateSelection() =>
        UseCustomer.IsEnabled = DataContext is CustomerSearchViewModel { Selected: { } selected } && CanUse(selected);

    private void Use(CustomerDto customer)
    {
        // An open request from the search view can bypass the disabled button, so ineligible picks
        // get a message here instead.
        if (!CanUse(customer))
        {
            if (DataContext is CustomerSearchViewModel model)
            {
                model.ErrorMessage = "Choose a different active customer.";
            }

            return;
        }

        // The customer becomes the dialog result; cancelling yields null.
        Close(customer);
    }

    private void OnUse(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CustomerSearchViewModel { Selected: { } selected })
        {
            Use(selected);
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);
}
