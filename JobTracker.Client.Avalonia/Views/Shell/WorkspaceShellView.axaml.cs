/*
 * Routes the workspace's organization and account menu clicks to pages that are built on first
 * use, and keeps a back/forward journal of them. NavigateTo, GoBack and GoForward all end in
 * Render, which checks the route against the view model's permissions, sends a denied route to the
 * home page, switches onboarding on or off, updates the subscription banner and marks the matching
 * navigation button. Server change events and reconnects fan out to whichever pages and dashboard
 * models already exist, awaiting each refresh in turn. Identity-row images are loaded in the
 * background and dropped if the version changed during the await.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Navigation;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Views.Accounts;
using JobTracker.Client.Avalonia.Views.Customers;
using JobTracker.Client.Avalonia.Views.Inventory;
using JobTracker.Client.Avalonia.Views.Invoices;
using JobTracker.Client.Avalonia.Views.Jobs;
using JobTracker.Client.Avalonia.Views.Organizations;
using JobTracker.Client.Avalonia.Views.Quotes;
using JobTracker.Client.Core.Services.Customers.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Organizations;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Accounts;
using JobTracker.Client.Core.ViewModels.Customers;
using JobTracker.Client.Core.ViewModels.Inventory;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Organizations;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Client.Core.ViewModels.Workspace;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.DTOs.Organizations;
using JobTracker.Shared.Enums;
using JobTracker.Shared.Enums.Inventory;
using JobTracker.Shared.Validation;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace JobTracker.Client.Avalonia.Views.Shell;

public partial class WorkspaceShellView : UserControl, IHeaderNavigationHost
{
    private void OnAccessClicked(
        object? sender,
        RoutedEventArgs e)
    {
        // The check runs before the view is built, so a user without the permission gets no access
        // view and no journal entry.
        if (!_viewModel.CanManageAccess)
        {
            return;
        }

        NavigateTo(
            new WorkspaceNavigationEntry(
                WorkspaceRoute.OrganizationAccess,
                GetAccessView()));
    }

    /// <summary>
    /// Builds the access view once and caches it in the field, so the AccessChanged subscription
    /// below is attached only once however often this is called.
    /// </summary>
    private OrganizationAccessView GetAccessView()
    {
        if (_organizationAccessView == null)
        {
            var viewModel = AppBootstrapper.Services
                .GetRequiredService<OrganizationAccessViewModel>();

            viewModel.AccessChanged +=
                OnOrganizationAccessChanged;

            _organizationAccessView = new(
                viewModel,
                _directoryLayouts)
            {
                NavigateToMembers = () =>
                {
                    // Permission is read each time the callback runs, not when the view is built,
                    // because it can change later; false tells the access view that no navigation
                    // took place.
                    if (!_viewModel.CanViewMembers)
                    {
                        return false;
                    }

                    // Reuses the members click handler with the shell as sender and a fresh
                    // RoutedEventArgs.
                    OnMembersClicked(
                        this,
                        new RoutedEventArgs());

                    return true;
                },
            };
        }

        return _organizationAccessView;
    }

    private void OnActivityClicked(
        object? sender,
        RoutedEventArgs e)
    {
        if (!_viewModel.CanViewActivity)
        {
            return;
        }

        // Created on the first permitted click and reused afterwards, so the activity page keeps
        // its state across navigations.
        _organizationActivityView ??= new(
            AppBootstrapper.Services
                .GetRequiredService<OrganizationActivityViewModel>(),
            _directoryLayouts);

        NavigateTo(
            new WorkspaceNavigationEntry(
                WorkspaceRoute.OrganizationActivity,
                _organizationActivityView));
    }

    private void OnBillingBannerClicked(
        object? sender,
        RoutedEventArgs e)
    {
        // This may return early on the permission check; if the settings view was never created,
        // the null-conditional call below skips ShowBilling.
        OnOrganizationSettingsClicked(
            sender,
            e);

        _organizationSettingsView?.ShowBilling();
    }

    private void OnOrganizationSettingsClicked(
        object? sender,
        RoutedEventArgs e)
    {
        if (!_viewModel.CanOpenOrganizationSettings)
        {
            return;
        }

        // Everything in this block runs only when the view is first created, so each event below
        // gets one subscription and each Configure call happens once.
        if (_organizationSettingsView == null)
        {
            var settingsModel = AppBootstrapper.Services
                .GetRequiredService<OrganizationSettingsViewModel>();

            settingsModel.OrganizationChanged +=
                OnOrganizationChanged;

            _organizationSettingsView = new(
                settingsModel,
                AppBootstrapper.Services.GetRequiredService<
                    IOrganizationAddressClientService>(),
                AppBootstrapper.Services.GetRequiredService<
                    IOrganizationImageClientService>(),
                _organizationImageCache,
                AppBootstrapper.Services.GetRequiredService<
                    AvaloniaImagePicker>());

            _organizationSettingsView.ConfigureJobSettings(
                JobsModel);

            _organizationSettingsView.ConfigureBilling(
                AppBootstrapper.Services.GetRequiredService<
                    OrganizationBillingViewModel>());

            // ShowSubscriptionBannerFor reads IsBillingSelected, so the banner must be recomputed
            // whenever the billing tab selection changes.
            _organizationSettingsView.BillingSelectionChanged +=
                RefreshSubscriptionBanner;

            _organizationSettingsView.ConfigureInventory(
                AppBootstrapper.Services.GetRequiredService<
                    InventorySettingsViewModel>());

            // One session store and one server events service are resolved here and passed to all
            // four template configurations.
            var services = AppBootstrapper.Services;
            var session = services.GetRequiredService<OrganizationSessionStore>();
            var changes = services.GetRequiredService<ServerEventsService>();

            // The first template view model comes from the container; the next three are built
            // directly for the Quote, Invoice and Receipt kinds with their own template clients.
            _organizationSettingsView.ConfigureTemplate(
                services.GetRequiredService<DocumentTemplateSettingsViewModel>(),
                changes);

            _organizationSettingsView.ConfigureTemplate(
                new DocumentTemplateSettingsViewModel(
                    services.GetRequiredService<
                        JobTracker.Client.Core.Services.Quotes.Interfaces
                        .IQuoteTemplateClient>(),
                    session,
                    JobTracker.Shared.Printing.DocumentTemplateKind.Quote),
                changes);

            _organizationSettingsView.ConfigureTemplate(
                new DocumentTemplateSettingsViewModel(
                    services.GetRequiredService<
                        JobTracker.Client.Core.Services.Invoices.Interfaces
                        .IInvoiceTemplateClient>(),
                    session,
                    JobTracker.Shared.Printing.DocumentTemplateKind.Invoice),
                changes);

            _organizationSettingsView.ConfigureTemplate(
                new DocumentTemplateSettingsViewModel(
                    services.GetRequiredService<
                        JobTracker.Client.Core.Services.Invoices.Interfaces
                        .IReceiptTemplateClient>(),
                    session,
                    JobTracker.Shared.Printing.DocumentTemplateKind.Receipt),
                changes);
        }

        // Later clicks skip the setup block and navigate to the same cached instance.
        NavigateTo(
            new WorkspaceNavigationEntry(
                WorkspaceRoute.OrganizationSettings,
                _organizationSettingsView));
    }

    /// <summary>
    /// Not cached here: each call resolves a view model, subscribes OnAccountChanged to it and
    /// returns a separate view.
    /// </summary>
    private AccountSettingsView CreateAccountSettingsView()
    {
        var viewModel = AppBootstrapper.Services
            .GetRequiredService<AccountSettingsViewModel>();

        viewModel.AccountChanged +=
            OnAccountChanged;

        var view = new AccountSettingsView(
            viewModel,
            _accountImages,
            _accountImageCache,
            AppBootstrapper.Services.GetRequiredService<AvaloniaImagePicker>());

        // Preferences are attached after construction using a view model resolved from the
        // container.
        view.ConfigurePreferences(
            AppBootstrapper.Services.GetRequiredService<
                PersonalPreferencesViewModel>());

        return view;
    }

    private async void OnSignOutClicked(
        object? sender,
        RoutedEventArgs e)
    {
        // Menus close first; SignOutRequested is raised only when ConfirmDetachAsync returns true,
        // so declining leaves the session as it was.
        CloseWorkspaceMenus();

        if (await ConfirmDetachAsync())
        {
            SignOutRequested?.Invoke();
        }
    }

    public void GoBack()
    {
        // With nothing behind the current entry, this returns without rendering or raising
        // NavigationStateChanged.
        if (!_navigationJournal.TryGoBack(
                out var entry))
        {
            return;
        }

        // Render can still redirect home if the permission for this older entry has since been
        // removed.
        Render(entry);
        // Raised after every successful move so subscribers can re-read the journal's back and
        // forward state.
        NavigationStateChanged?.Invoke();
    }

    public void GoForward()
    {
        if (!_navigationJournal.TryGoForward(
                out var entry))
        {
            return;
        }

        Render(entry);
        NavigationStateChanged?.Invoke();
    }

    private void CloseWorkspaceMenus()
    {
        OrganizationIdentityRow.ActionFlyout?.Hide();
        AccountIdentityRow.PrimaryFlyout?.Hide();
    }

    /// <summary>
    /// With recordHistory true the entry is added to the journal; with false the journal is reset
    /// to this entry, which is how Render's redirect home avoids adding history.
    /// </summary>
    private void NavigateTo(
        WorkspaceNavigationEntry entry,
        bool recordHistory = true)
    {
        CloseWorkspaceMenus();

        if (recordHistory)
        {
            // A false return from Navigate ends the call with no render and no notification.
            if (!_navigationJournal.Navigate(entry))
            {
                return;
            }
        }
        else
        {
            _navigationJournal.Reset(entry);
        }

        Render(entry);
        NavigationStateChanged?.Invoke();
    }

    private void Render(
        WorkspaceNavigationEntry entry)
    {
        // Maps each guarded route to its permission flag; any route not listed, such as Dashboard,
        // falls to the default arm and is always allowed.
        var authorized = entry.Route switch
        {
            WorkspaceRoute.Jobs => _viewModel.CanViewJobs,
            WorkspaceRoute.Customers => _viewModel.CanViewCustomers,
            WorkspaceRoute.Inventory => _viewModel.CanViewInventory,
            WorkspaceRoute.Invoices => _viewModel.CanViewInvoices,
            WorkspaceRoute.Quotes => _viewModel.CanViewQuotes,
            WorkspaceRoute.OrganizationMembers =>
                _viewModel.CanViewMembers,
            WorkspaceRoute.OrganizationAccess =>
                _viewModel.CanManageAccess,
            WorkspaceRoute.OrganizationActivity =>
                _viewModel.CanViewActivity,
            WorkspaceRoute.OrganizationSettings =>
                _viewModel.CanOpenOrganizationSettings,
            _ => true
        };

        if (!authorized)
        {
            // The redirect happens before the page host is touched, so a denied page is never
            // shown.
            NavigateHome(false);
            return;
        }

        // An onboarding entry shows the onboarding host and clears the page host; any other entry
        // hides onboarding and shows its page.
        OrganizationOnboardingHost.IsVisible =
            entry.IsOnboarding;

        PageHost.Content = entry.IsOnboarding
            ? null
            : entry.Page;

        ShowSubscriptionBannerFor(entry.Route);

        // Each button is marked only when its route matches, so at most one is selected; routes
        // like OrganizationSettings leave all of them unmarked.
        SetSelected(
            DashboardNavigationButton,
            entry.Route == WorkspaceRoute.Dashboard);

        SetSelected(
            JobsNavigationButton,
            entry.Route == WorkspaceRoute.Jobs);

        SetSelected(
            CustomersNavigationButton,
            entry.Route == WorkspaceRoute.Customers);

        SetSelected(
            InventoryNavigationButton,
            entry.Route == WorkspaceRoute.Inventory);

        SetSelected(
            InvoicesNavigationButton,
            entry.Route == WorkspaceRoute.Invoices);

        SetSelected(
            QuotesNavigationButton,
            entry.Route == WorkspaceRoute.Quotes);

        SetSelected(
            MembersNavigationButton,
            entry.Route ==
            WorkspaceRoute.OrganizationMembers);

        SetSelected(
            AccessNavigationButton,
            entry.Route ==
            WorkspaceRoute.OrganizationAccess);

        SetSelected(
            ActivityNavigationButton,
            entry.Route ==
            WorkspaceRoute.OrganizationActivity);
    }

    private void RefreshSubscriptionBanner()
    {
        // With no current entry there is nothing to base the banner on, so it is left unchanged.
        var current = _navigationJournal.Current;

        if (current != null)
        {
            ShowSubscriptionBannerFor(
                current.Route);
        }
    }

    private void ShowSubscriptionBannerFor(
        WorkspaceRoute route)
    {
        // Only the five data routes produce a key, their lowercase name; for example
        // WorkspaceRoute.Quotes gives "quotes", and every other route passes null.
        var key = route is
            WorkspaceRoute.Jobs
            or WorkspaceRoute.Quotes
            or WorkspaceRoute.Invoices
            or WorkspaceRoute.Customers
            or WorkspaceRoute.Inventory
            ? route.ToString().ToLowerInvariant()
            : null;

        // The flag is true only on the settings route with the billing tab selected; a settings
        // view that was never created yields null == true, which is false.
        _viewModel.SetSubscriptionPage(
            key,
            route
                == WorkspaceRoute.OrganizationSettings
            && _organizationSettingsView
                ?.IsBillingSelected == true);
    }

    private static void SetSelected(
        Button button,
        bool isSelected)
    {
        // Removing first means repeated calls never leave more than one "selected" class.
        button.Classes.Remove("selected");

        if (isSelected)
        {
            button.Classes.Add("selected");
        }
    }

    private void OnAccountChanged()
    {
        _viewModel.RefreshAccountProjection();
        // The image load is started without awaiting, so the projection refresh is not held up by
        // it.
        _ = LoadAccountImageAsync();
    }

    private void OnOrganizationChanged()
    {
        _viewModel.RefreshOrganizationProjection();
        _ = LoadOrganizationImageAsync();
    }

    private async Task LoadAccountImageAsync()
    {
        if (_accountImageCache == null)
        {
            return;
        }

        // The version is captured before the await so the result can be checked against the
        // version current after it.
        var version =
            _viewModel.ProfileImageVersion;

        var image = await _accountImageCache
            .GetThumbnailAsync(version);

        // If the version changed meanwhile, for example "a" was requested and it is now "b", a
        // newer load owns the row and this result is dropped.
        if (!string.Equals(
                version,
                _viewModel.ProfileImageVersion,
                StringComparison.Ordinal))
        {
            return;
        }

        AccountIdentityRow.ImageSource = image;
    }

    private async Task LoadOrganizationImageAsync()
    {
        // Without a cache or logo version the row image is cleared at once; a missing organization
        // id below instead leaves the current image in place.
        if (_organizationImageCache == null ||
            _viewModel.OrganizationLogoImageVersion == null)
        {
            OrganizationIdentityRow.ImageSource = null;
            return;
        }

        if (_viewModel.OrganizationId is not
            { } organizationId)
        {
            return;
        }

        var version =
            _viewModel.OrganizationLogoImageVersion;

        var image = await _organizationImageCache
            .GetThumbnailAsync(
                organizationId,
                version,
                OrganizationImageKind.Identity);

        // Both organization and version must still match after the await, so a switch of
        // organization during the load discards the old logo.
        if (organizationId !=
                _viewModel.OrganizationId ||
            version !=
                _viewModel.OrganizationLogoImageVersion)
        {
            return;
        }

        OrganizationIdentityRow.ImageSource = image;
    }

    private async void OnMenuChoiceLoaded(
        object? sender,
        RoutedEventArgs e)
    {
        // Each choice row loads its own image from the shared organization cache when it loads.
        if (sender is OrganizationChoiceRow row)
        {
            await row.LoadImageAsync(
                _organizationImageCache);
        }
    }

    private void OnConnectionAccessChanged(
        object? sender,
        PropertyChangedEventArgs args)
    {
        // The event can be raised off the UI thread; the handler re-posts itself with the same
        // arguments and returns, so the code below always runs on the UI thread.
        if (!global::Avalonia.Threading.Dispatcher.UIThread
                .CheckAccess())
        {
            global::Avalonia.Threading.Dispatcher.UIThread.Post(
                () => OnConnectionAccessChanged(
                    sender,
                    args));

            return;
        }

        // _connectionReadOnly holds the last value seen, so only a real change of the read-only
        // flag on a loaded view triggers the access refresh.
        if (!IsLoaded ||
            _connectionAccess == null ||
            _connectionReadOnly
                == _connectionAccess.IsReadOnly)
        {
            return;
        }

        _connectionReadOnly =
            _connectionAccess.IsReadOnly;

        OnOrganizationAccessChanged();
    }

    private async void OnCalendarTick(
        object? sender,
        EventArgs e)
    {
        // Banner and billing countdown refresh on every tick, even before the view is loaded or
        // the dashboard exists.
        _viewModel.RefreshSubscriptionBanner();
        _organizationSettingsView?.RefreshBillingCountdown();

        if (_dashboardJobs == null || !IsLoaded)
        {
            return;
        }

        // The jobs calendar is refreshed with the current UTC time only when the dashboard reports
        // that its calendar refresh returned true.
        if (await _dashboardJobs.RefreshCalendarAsync())
        {
            _viewModel.RefreshCalendar();

            if (_jobsModel is { } jobs)
            {
                await jobs.RefreshCalendarAsync(
                    DateTimeOffset.UtcNow);
            }
        }
    }

    private async Task OnWorkspaceChangedAsync(
        WorkspaceChangedEvent change,
        CancellationToken ct)
    {
        if (!IsLoaded ||
            ct.IsCancellationRequested)
        {
            return;
        }

        // This runs before the organization filter below, so preferences are invalidated for
        // changes coming from any organization.
        if (change.Kind ==
            WorkspaceChangeKind.PersonalPreferences &&
            _accountSettingsView is { } account)
        {
            await account.InvalidatePreferencesAsync(
                change.OrganizationId);
        }

        // Every step after this handles only changes for the organization the workspace is bound
        // to.
        if (change.OrganizationId !=
            _workspaceOrganizationId)
        {
            return;
        }

        if (change.Kind ==
                WorkspaceChangeKind.PersonalPreferences &&
            _directoryLayouts != null)
        {
            await _directoryLayouts.RefreshAsync();
        }

        // Preferences are reloaded before live data so the refreshed list is shown with the
        // current preferences.
        if (change.Kind ==
                WorkspaceChangeKind.PersonalPreferences &&
            _inventoryView?.ViewModel is { } catalogue)
        {
            await catalogue.RefreshPreferencesAsync();
            await catalogue.RefreshLiveAsync();
        }

        if (change.Kind ==
                WorkspaceChangeKind.PersonalPreferences &&
            _quotesView?.ViewModel is { } quoteList)
        {
            await quoteList.RefreshPreferencesAsync();
            await quoteList.RefreshLiveAsync();
        }

        // The dashboard directories react only to customer and quote changes.
        if ((change.Kind is
                WorkspaceChangeKind.Customers or
                WorkspaceChangeKind.Quotes) &&
            _dashboardDirectories != null)
        {
            await _dashboardDirectories
                .RefreshLiveAsync();
        }

        if (change.Kind ==
            WorkspaceChangeKind.Inventory)
        {
            if (_dashboardInventory != null)
            {
                await _dashboardInventory
                    .RefreshLiveAsync();
            }

            if (_inventoryView?.ViewModel is { } inventory)
            {
                await inventory.RefreshLiveAsync();
            }

            if (_organizationSettingsView?.InventorySettings
                is { } inventorySettings)
            {
                await inventorySettings.RefreshAsync(
                    false);
            }
        }

        // The pattern groups as one condition: the quotes list refreshes on jobs, customers or
        // quotes changes, while preference changes were handled above.
        if (change.Kind is
                WorkspaceChangeKind.Jobs or
                WorkspaceChangeKind.Customers or
                WorkspaceChangeKind.Quotes &&
            _quotesView?.ViewModel is { } quotes)
        {
            await quotes.RefreshLiveAsync();
        }

        if ((change.Kind ==
                WorkspaceChangeKind.Jobs ||
            change.Kind ==
                WorkspaceChangeKind.Quotes) &&
            _dashboardInventory != null)
        {
            await _dashboardInventory.RefreshLiveAsync();
        }

        if (change.Kind ==
                WorkspaceChangeKind.Jobs &&
            _dashboardJobs != null)
        {
            await _dashboardJobs.RefreshLiveAsync();
        }

        // The jobs list gets every change for this organization along with the event, whatever its
        // kind.
        if (_jobsModel is { } jobsList)
        {
            await jobsList.RefreshLiveAsync(change);
        }

        if (change.Kind is
                WorkspaceChangeKind.Jobs or
                WorkspaceChangeKind.Customers or
                WorkspaceChangeKind.CustomerPreferences or
                WorkspaceChangeKind.OrganizationAdministration or
                WorkspaceChangeKind.PersonalPreferences)
        {
            if (_customersView?.ViewModel is { } directory)
            {
                await directory.RefreshLiveAsync(change);
            }
        }

        // Administration changes stop here after RefreshAdministrationAsync, which refreshes the
        // activity page itself when permitted.
        if (change.Kind ==
            WorkspaceChangeKind.OrganizationAdministration)
        {
            await RefreshAdministrationAsync();
            return;
        }

        // Activity refreshes only with permission and only if its view has been created and bound
        // to an OrganizationActivityViewModel.
        if (change.Kind ==
                WorkspaceChangeKind.OrganizationActivity &&
            _viewModel.CanViewActivity &&
            _organizationActivityView
                ?.DataContext
                is OrganizationActivityViewModel activity)
        {
            await activity.RefreshLiveAsync();
        }
    }
    private async Task OnConnectionRestoredAsync(
        bool restored,
        CancellationToken ct)
    {
        // Like the change handler, this does nothing on an unloaded view or a cancelled token.
        if (!IsLoaded ||
            ct.IsCancellationRequested)
        {
            return;
        }

        if (_directoryLayouts != null)
        {
            await _directoryLayouts.RefreshAsync();
        }

        if (_dashboardJobs != null)
        {
            await _dashboardJobs.RefreshLiveAsync();
        }

        if (_dashboardInventory != null)
        {
            await _dashboardInventory.RefreshLiveAsync();
        }

        if (_dashboardDirectories != null)
        {
            await _dashboardDirectories
                .RefreshLiveAsync();
        }

        if (_quotesView?.ViewModel is { } quoteList)
        {
            await quoteList.RefreshLiveAsync();
        }

        if (_inventoryView?.ViewModel is { } inventory)
        {
            await inventory.RefreshPreferencesAsync();
            await inventory.RefreshLiveAsync();
        }

        if (_organizationSettingsView?.InventorySettings
            is { } inventorySettings)
        {
            await inventorySettings.RefreshAsync(
                false);
        }

        if (_jobsModel is { } jobs)
        {
            // Passing null instead of a change event makes the jobs list and customer directory
            // refresh without a specific change to act on.
            await jobs.RefreshLiveAsync(null);
        }

        if (_customersView?.ViewModel is { } customers)
        {
            await customers.Directory.RefreshPreferencesAsync();
            await customers.RefreshLiveAsync(null);
        }

        if (_accountSettingsView?.DataContext
            is AccountSettingsViewModel accountSettings)
        {
            // Account and organization settings are re-initialized with true, and account
            // preferences are reloaded after that.
            await accountSettings.InitializeAsync(
                CancellationToken.None,
                true);
        }

        if (_accountSettingsView is { } accountView)
        {
            await accountView.RefreshPreferencesAsync();
        }

        if (_organizationSettingsView?.DataContext
            is OrganizationSettingsViewModel settings)
        {
            await settings.InitializeAsync(true);
        }

        if (_organizationMembersView?.DataContext
            is OrganizationMembersViewModel members)
        {
            // Members get the reconnect refresh and open details with true here;
            // RefreshAdministrationAsync at the end may refresh them again with false when
            // CanViewMembers holds.
            await members.RefreshAfterReconnectAsync();

            await _organizationMembersView
                .RefreshOpenDetailsAsync(true);
        }

        await RefreshAdministrationAsync();
    }

    /// <summary>
    /// Refreshes only administration pages that already exist; members, access and activity also
    /// need their permission, while billing is asked to refresh whenever a settings view exists.
    /// </summary>
    private async Task RefreshAdministrationAsync()
    {
        if (_organizationSettingsView is { } settings)
        {
            await settings.RefreshBillingIfVisibleAsync();
        }

        if (_viewModel.CanViewMembers &&
            _organizationMembersView?.DataContext
                is OrganizationMembersViewModel members)
        {
            await members.RefreshLiveAsync();
            await _organizationMembersView
                .RefreshOpenDetailsAsync(false);
        }

        if (_viewModel.CanManageAccess &&
            _organizationAccessView?.DataContext
                is OrganizationAccessViewModel access)
        {
            await access.RefreshLiveAsync();
        }

        if (_viewModel.CanViewActivity &&
            _organizationActivityView
                ?.DataContext
                is OrganizationActivityViewModel activity)
        {
            await activity.RefreshLiveAsync();
        }
    }
    /// <summary>
    /// Re-reads the access state of the organization the workspace is bound to.
    /// </summary>
    /// <returns>Whether a refresh was started.</returns>
    public bool TryRefreshOrganizationContext()
    {
        // Returns false, refreshing nothing, when the workspace is unbound or the view model now
        // points to a different organization.
        if (_workspaceOrganizationId == null ||
            _workspaceOrganizationId !=
                _viewModel.OrganizationId)
        {
            return false;
        }

        // Access state is re-read before the data refresh is started.
        OnOrganizationAccessChanged();

        // A null Access also passes this check, so the full refresh runs unless the connection is
        // known to be read-only; either way the method returns true.
        if (ConnectionGuard.Access?.IsReadOnly != true)
        {
            _ = OnConnectionRestoredAsync(
                true,
                CancellationToken.None);
        }

        return true;
    }

}
