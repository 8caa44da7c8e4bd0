/*
 * Code-behind for a billing view that refreshes the bound view model when the control loads and
 * when the refresh button is pressed, and switches its grid between stacked and side-by-side
 * columns at a width of 800. The subscribe and manage buttons ask the view model for a URI and
 * open it with the top-level launcher. They then set a status message on the view model saying
 * whether the browser opened.
 */
using System;
using JobTracker.Client.Core.ViewModels.Organizations;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace JobTracker.Client.Avalonia.Views.Organizations;

public sealed partial class OrganizationBillingView : UserControl
{
    /// <summary>
    /// Last applied layout mode, so the grid is rebuilt only when the width crosses 800.
    /// </summary>
    private bool _sideBySide;

    public OrganizationBillingView()
    {
        InitializeComponent();
        Loaded += async (_, _) => await RefreshAsync();
    }

    private void OnLayoutSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        var sideBySide = e.NewSize.Width >= 800;
        // Skipping an unchanged mode avoids replacing the column definitions on every resize.
        if (sideBySide == _sideBySide)
        {
            return;
        }

        _sideBySide = sideBySide;
        // At width 1000 this gives "2*,3*", so the plan panel in column 1 gets three fifths of the
        // width; at width 600 there is one column and the plan panel moves to row 1.
        BillingLayout.ColumnDefinitions = new ColumnDefinitions(
            sideBySide ? "2*,3*" : "*");
        BillingLayout.ColumnSpacing = sideBySide ? 16 : 0;
        Grid.SetRow(PlanPanel, sideBySide ? 0 : 1);
        Grid.SetColumn(PlanPanel, sideBySide ? 1 : 0);
    }

    public System.Threading.Tasks.Task RefreshAsync()
    {
        // When no billing view model is bound, this returns a completed task, so callers can
        // always await it.
        return DataContext is OrganizationBillingViewModel model
            ? model.RefreshAsync()
            : System.Threading.Tasks.Task.CompletedTask;
    }

    private async void OnRefresh(object? sender, RoutedEventArgs args)
    {
        await RefreshAsync();
    }

    private async void OnSubscribe(object? sender, RoutedEventArgs args)
    {
        await OpenAsync(subscribe: true);
    }

    private async void OnManage(object? sender, RoutedEventArgs args)
    {
        await OpenAsync(subscribe: false);
    }

    private async System.Threading.Tasks.Task OpenAsync(bool subscribe)
    {
        if (DataContext is not OrganizationBillingViewModel model)
        {
            return;
        }

        var target = await model.OpenAsync(subscribe);
        // A null target means there is nothing to open, so no message is set.
        if (target is null)
        {
            return;
        }

        try
        {
            var top = TopLevel.GetTopLevel(this);
            if (top is not null && await top.Launcher.LaunchUriAsync(target))
            {
                model.Message = "After finishing in Stripe, refresh to see the updated subscription.";
                return;
            }
        }
        catch (Exception)
        {
            // launching the browser can fail on unusual hosts; report below
        }

        // Reached when there is no top level, when the launch returns false, or when launching
        // throws.
        model.Message = "Could not open the billing page in your browser.";
    }
}
