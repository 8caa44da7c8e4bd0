/*
 * Decides whether the workspace may be left, builds the organization picker buttons for the rail
 * menu, and reapplies permissions after access changes. ConfirmDetachAsync checks in a fixed
 * order: running work first, which either blocks silently or opens the section holding it; then
 * unsaved changes, which need a confirmation dialog; only then does it close record windows and
 * discard every open editor. The route enum and navigation entry record describe what the
 * navigation journal stores and Render shows.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Navigation;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Client.Avalonia.Views.Shell;

public partial class WorkspaceShellView : UserControl, IHeaderNavigationHost
{
    /// <summary>
    /// Returns true only when leaving is allowed and cleanup has run; any false return leaves all
    /// state untouched.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> ConfirmDetachAsync()
    {
        if (HasPendingOperation)
        {
            // Busy record windows or quotes block leaving without moving the user to another page.
            if (RecordWindows.IsWorking(_workspaceOrganizationId)
                || (_quotesView?.ViewModel?.HasPendingOperation ?? false))
            {
                return false;
            }

            if ((_inventoryView?.ViewModel?.HasPendingOperation ?? false)
                || (_organizationSettingsView?.InventorySettings?.IsBusy ?? false))
            {
                return false;
            }

            // Pending account preferences open the account settings page so the user can see what
            // is outstanding.
            if (_accountSettingsView?.HasPendingPreferences ?? false)
            {
                OnAccountSettingsClicked(this, new RoutedEventArgs());
                return false;
            }

            // A busy item suggestions editor is shown through the organization settings page.
            if (_jobsModel?.ItemSuggestionsEditor?.IsBusy ?? false)
            {
                OnOrganizationSettingsClicked(this, new RoutedEventArgs());
                return false;
            }

            var customers = _customersView?.ViewModel;
            if (customers is not null && customers.HasPendingOperation)
            {
                customers.ErrorMessage = "Wait for the current customer operation to finish before leaving.";
                OnCustomersClicked(this, new RoutedEventArgs());
                return false;
            }

            // Any remaining pending work is reported on the jobs page, whether or not a jobs model
            // exists.
            if (_jobsModel is not null)
            {
                _jobsModel.ErrorMessage = "Wait for the current job operation to finish before leaving.";
            }

            OnJobsClicked(this, new RoutedEventArgs());
            return false;
        }

        if (HasUnsavedChanges)
        {
            // The dialog needs an owning Window; without one, leaving is refused instead of
            // discarding unconfirmed changes.
            var window = TopLevel.GetTopLevel(this) as Window;
            if (window is null
                || !await JobDraftConfirmation.ShowAsync(
                    window,
                    "Discard your unsaved changes before leaving this workspace?"))
            {
                return false;
            }
        }

        // Cleanup runs only after both checks pass, so nothing is discarded while work is running
        // or before the user confirms.
        RecordWindows.CloseFor(_workspaceOrganizationId);
        _jobsModel?.DiscardEditor(force: false);
        _customersView?.ViewModel?.DiscardEditors(force: false);
        _inventoryView?.ViewModel?.DiscardEditors(false);
        _quotesView?.ViewModel?.DiscardEditors(force: false);
        _organizationSettingsView?.InventorySettings?.Discard();
        _organizationSettingsView?.DiscardTemplate();
        return true;
    }

    private global::Avalonia.Controls.Control BuildOrganizationChoiceButton()
    {
        var button = new Button();
        button.Classes.Add("rail-menu-item");
        // Both bindings resolve against the button's DataContext, so each button follows the
        // organization item it is given.
        button.BindClass("current", new Binding("IsCurrent"), null);
        button.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
        button.Click += OnOrganizationSelectedClicked;

        var row = new OrganizationChoiceRow();
        button.Content = row;
        row.Loaded += OnMenuChoiceLoaded;
        return button;
    }

    /// <summary>
    /// Re-reads permissions after an access or connection change: the workspace's section flags,
    /// every page model already opened, and the page shown now, which Render checks again and
    /// leaves for home when it is no longer allowed.
    /// </summary>
    private void OnOrganizationAccessChanged()
    {
        // The shell's own section flags are refreshed first, then record windows, using the
        // session store taken from the app's service provider.
        _viewModel.RefreshOrganizationAccess();
        RecordWindows.RefreshAccess(AppBootstrapper.Services.GetRequiredService<JobTracker.Client.Core.State.OrganizationSessionStore>());
        _dashboardJobs?.RefreshAccess();
        _dashboardInventory?.RefreshAccess();
        _dashboardDirectories?.RefreshAccess();
        _jobsModel?.RefreshAccess();
        _customersView?.ViewModel?.RefreshAccess();
        _inventoryView?.ViewModel?.RefreshAccess();
        _quotesView?.ViewModel?.RefreshAccess();
        (_invoicesView?.DataContext as JobTracker.Client.Core.ViewModels.Invoices.InvoiceListViewModel)?.RefreshAccess();
        (_organizationSettingsView?.DataContext as JobTracker.Client.Core.ViewModels.Organizations.OrganizationSettingsViewModel)?.RefreshAccess();
        (_organizationMembersView?.DataContext as JobTracker.Client.Core.ViewModels.Organizations.OrganizationMembersViewModel)?.RefreshAccess();
        (_organizationActivityView?.DataContext as JobTracker.Client.Core.ViewModels.Organizations.OrganizationActivityViewModel)?.RefreshAccess();
        // Render runs again only when the journal has a current entry.
        if (_navigationJournal.Current is { } current)
        {
            Render(current);
        }
    }

    private enum WorkspaceRoute
    {
        OrganizationOnboarding,
        Dashboard,
        Jobs,
        Customers,
        Inventory,
        Quotes,
        Invoices,
        OrganizationMembers,
        OrganizationAccess,
        OrganizationActivity,
        OrganizationSettings,
        AccountSettings,
        Debug
    }

    /// <summary>
    /// Page may be null, and IsOnboarding is false unless it is set.
    /// </summary>
    private sealed record WorkspaceNavigationEntry(
        WorkspaceRoute Route,
        global::Avalonia.Controls.Control? Page,
        bool IsOnboarding = false);
}
