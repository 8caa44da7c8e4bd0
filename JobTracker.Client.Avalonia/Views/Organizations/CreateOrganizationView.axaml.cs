/*
 * Avalonia control for creating an organization: it hands the Create click to the view model and
 * tells its host the outcome through three events, leaving navigation to the subscriber.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Client.Core.ViewModels.Organizations;

namespace JobTracker.Client.Avalonia.Views.Organizations;

public partial class CreateOrganizationView : UserControl
{
    private readonly CreateOrganizationViewModel? _vm;

    public event Action? Created;
    public event Action? Cancelled;
    public event Action? JoinInsteadRequested;

    /// <summary>
    /// Without a view model, _vm stays null and the Create click does nothing.
    /// </summary>
    public CreateOrganizationView()
    {
        InitializeComponent();
    }

    public CreateOrganizationView(CreateOrganizationViewModel vm) : this()
    {
        _vm = vm;
        DataContext = vm;
    }

    private async void OnCreateClicked(object? sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        // Blocks a second CreateAsync while one is pending; the finally block re-enables the
        // button even if it throws.
        CreateButton.IsEnabled = false;
        try
        {
            bool ok = await _vm.CreateAsync();
            if (ok) Created?.Invoke();
        }
        finally
        {
            CreateButton.IsEnabled = true;
        }
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Cancelled?.Invoke();
    private void OnJoinInsteadClicked(object? sender, RoutedEventArgs e) => JoinInsteadRequested?.Invoke();
}
