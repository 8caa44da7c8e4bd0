/*
 * Code-behind for a dashboard control that gives the directory feedback, job summary and inventory
 * summary areas their own view models, rebuilds the directory section controls whenever the
 * directory model reports a new Sections value, and switches between one and two columns by width.
 * Button clicks are re-raised as public events for a host to handle. No sections appear until
 * ConfigureDirectories is called.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Client.Core.ViewModels.Inventory;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Workspace;
using System;
using System.ComponentModel;
using System.Linq;

namespace JobTracker.Client.Avalonia.Views.Dashboard;

public partial class DashboardView : UserControl
{
    private DirectoryDashboardViewModel? _directories;

    public event EventHandler<RoutedEventArgs>? OrganizationSettingsRequested;
    public event EventHandler<RoutedEventArgs>? MembersRequested;
    public event EventHandler<RoutedEventArgs>? AccessRequested;
    public event EventHandler<RoutedEventArgs>? ActivityRequested;
    public event EventHandler<RoutedEventArgs>? AccountSettingsRequested;

    public DashboardView()
    {
        InitializeComponent();
        // A local null here stops these areas inheriting this control's DataContext, such as the
        // WorkspaceViewModel, until their Configure method supplies their own model.
        DirectoryFeedback.DataContext = null;
        JobSummary.DataContext = null;
        InventorySummary.DataContext = null;
    }

    public void ConfigureDirectories(DirectoryDashboardViewModel model)
    {
        // Detaching the previous model stops it from rebuilding sections here after it has been
        // replaced.
        if (_directories is not null)
            _directories.PropertyChanged -= OnDirectoriesChanged;

        _directories = model;
        DirectoryFeedback.DataContext = model;
        model.PropertyChanged += OnDirectoriesChanged;
        UpdateDirectorySections();
    }

    private void OnDirectoriesChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DirectoryDashboardViewModel.Sections))
            UpdateDirectorySections();
    }

    private void UpdateDirectorySections()
    {
        // Only DashboardSection children are removed, so other children stay. ToArray takes a copy
        // so removing does not change the collection being looped over.
        foreach (var existing in OverviewSections.Children.OfType<DashboardSection>().ToArray())
            OverviewSections.Children.Remove(existing);
        if (_directories is null) return;
        foreach (var section in _directories.Sections)
            OverviewSections.Children.Add(new DashboardSection { Title = section.Title, Rows = section.Tiles });
    }

    public void ConfigureJobs(JobDashboardViewModel model)
        => JobSummary.DataContext = model;

    public void ConfigureInventory(InventoryDashboardViewModel model)
        => InventorySummary.DataContext = model;

    /// <summary>
    /// Chains to the parameterless constructor so the named controls exist before DataContext is
    /// set.
    /// </summary>
    public DashboardView(WorkspaceViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    private void OnDashboardSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // At width 699 there is one column and AccountCard moves below, to row 1. At 700 or more
        // there are two equal columns 20 apart and AccountCard sits at column 1, row 0.
        var twoColumns = e.NewSize.Width >= 700;
        DashboardLayout.ColumnDefinitions = new ColumnDefinitions(twoColumns ? "*,*" : "*");
        DashboardLayout.ColumnSpacing = twoColumns ? 20 : 0;
        Grid.SetColumn(AccountCard, twoColumns ? 1 : 0);
        Grid.SetRow(AccountCard, twoColumns ? 0 : 1);
    }

    /// <summary>
    /// Each click handler passes the original event args on, with this view as sender. Nothing
    /// happens when no one has subscribed.
    /// </summary>
    private void OnOrganizationSettingsClicked(object? sender, RoutedEventArgs e)
        => OrganizationSettingsRequested?.Invoke(this, e);

    private void OnMembersClicked(object? sender, RoutedEventArgs e)
        => MembersRequested?.Invoke(this, e);

    private void OnAccessClicked(object? sender, RoutedEventArgs e)
        => AccessRequested?.Invoke(this, e);

    private void OnActivityClicked(object? sender, RoutedEventArgs e)
        => ActivityRequested?.Invoke(this, e);

    private void OnAccountSettingsClicked(object? sender, RoutedEventArgs e)
        => AccountSettingsRequested?.Invoke(this, e);
}
