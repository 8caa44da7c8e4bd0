/*
 * Shows a list of organizations to pick from. The constructor that takes a view model sets the
 * data context, starts loading when the control loads, and gets an image cache if the app's
 * services are built. Each row loads its image through that cache. Clicking a row selects that
 * organization in the view model and then raises Selected.
 */
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Core.ViewModels.Organizations;
using JobTracker.Client.Core.ViewModels.Workspace;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Client.Avalonia.Views.Organizations;

public partial class OrganizationPickerView : UserControl
{
    private readonly AvaloniaOrganizationImageCache? _images;

    public event Action? Selected;

    public OrganizationPickerView()
    {
        InitializeComponent();
    }

    public OrganizationPickerView(OrganizationPickerViewModel vm) : this()
    {
        // When the bootstrapper is not built, _images stays null, and that null is passed to every
        // row's image load.
        _images = AppBootstrapper.IsBuilt
            ? AppBootstrapper.Services.GetService<AvaloniaOrganizationImageCache>()
            : null;

        DataContext = vm;
        Loaded += async (_, _) => await vm.LoadAsync();
    }

    private async void OnChoiceLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is OrganizationChoiceRow choice) { await choice.LoadImageAsync(_images); }
    }

    private void OnOrganizationClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrganizationPickerViewModel vm) { return; }
        // The click is ignored unless the button's own data context is a
        // WorkspaceOrganizationChoice.
        if (sender is not Button { DataContext: WorkspaceOrganizationChoice choice }) { return; }
        vm.Select(choice.OrganizationId);
        // Selected is raised only after Select has run, so listeners see the new choice.
        Selected?.Invoke();
    }
}
