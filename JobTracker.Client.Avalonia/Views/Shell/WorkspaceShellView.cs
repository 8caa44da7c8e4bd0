using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CyvaTia.UI.Avalonia.ImageCropper;
using CyvaTia.UI.Avalonia.TitleBar;
using JobTracker.Client.Avalonia.Navigation;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Views.Accounts;
using JobTracker.Client.Avalonia.Views.Customers;
using JobTracker.Client.Avalonia.Views.Dashboard;
using JobTracker.Client.Avalonia.Views.Inventory;
using JobTracker.Client.Avalonia.Views.Invoices;
using JobTracker.Client.Avalonia.Views.Jobs;
using JobTracker.Client.Avalonia.Views.Organizations;
using JobTracker.Client.Avalonia.Views.Quotes;
using JobTracker.Client.Avalonia.Windows;
using JobTracker.Client.Core.Enums.Jobs;
using JobTracker.Client.Core.Services.Accounts.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Organizations;
using JobTracker.Client.Core.ViewModels.Customers;
using JobTracker.Client.Core.ViewModels.Inventory;
using JobTracker.Client.Core.ViewModels.Invoices;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Quotes;
using JobTracker.Client.Core.ViewModels.Workspace;
using Microsoft.Extensions.DependencyInjection;
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Enums.Inventory;
using System;
using System.ComponentModel;

namespace JobTracker.Client.Avalonia.Views.Shell;
/// <summary>
/// Hosts the switchable organization‑scoped views the signed‑in user may open.
/// </summary>
public partial class WorkspaceShellView : UserControl, Navigation.IHeaderNavigationHost
{
    private readonly WorkspaceViewModel _viewModel;
    private readonly DashboardView? _dashboardView;
    private readonly DirectoryDashboardViewModel? _dashboardDirectories;
    private readonly JobDashboardViewModel? _dashboardJobs;
    private readonly InventoryDashboardViewModel? _dashboardInventory;
    private readonly IAccountImageClientService? _accountImages;
    private readonly AvaloniaAccountImageCache? _accountImageCache;
    private readonly AvaloniaOrganizationImageCache _organizationImageCache;
    private AccountSettingsView? _accountSettingsView;
    private readonly DirectoryGridSettings _directoryLayouts;
    private OrganizationMembersView? _organizationMembersView;
    private OrganizationAccessView? _organizationAccessView;
    private OrganizationActivityView? _organizationActivityView;
    private OrganizationSettingsView? _organizationSettingsView;
    private JobsView? _jobsView;
    private CustomersView? _customersView;
    private InventoryView? _inventoryView;
    private QuotesView? _quotesView;
    private InvoicesView? _invoicesView;
    // Models are resolved lazily so a section's service is created only when its
    // tab is opened, never for users who cannot use it.
    private JobsViewModel? _jobsModel;

    /// <summary>Shared jobs model, resolved lazily.</summary>
    private JobsViewModel JobsModel => _jobsModel ??= AppBootstrapper.Services.GetRequiredService<JobsViewModel>();
    private readonly Guid? _workspaceOrganizationId;
    private ServerEventsService _events;
    private readonly ConnectionAccessState _connectionAccess;
    private bool? _connectionReadOnly;

    /// <summary>Raised when the signed‑in user chooses another organization.</summary>
    public event Action<Guid>? OrganizationSelectedRequested;

    /// <summary>Raised when the signed‑in user creates a new organization.</summary>
    public event Action? CreateOrganizationRequested;

    /// <summary>Raised when the signed‑in user joins an organization.</summary>
    public event Action? JoinOrganizationRequested;

    /// <summary>Raised when the user chooses to sign out.</summary>
    public event Action? SignOutRequested;

    /// <summary>Raised when the server context must be rebuilt, for example after the
    /// signed‑in account's rank changes.</summary>
    public event Action? OrganizationContextReloadRequested;

    public event Action? NavigationStateChanged;
    /// <summary>Updates the clock and calendar display.</summary>
    private readonly DispatcherTimer _calendarTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private readonly NavigationJournal<WorkspaceNavigationEntry, WorkspaceRoute> _navigationJournal =
        new(entry => entry.Route, 32, null);

    /// <summary>
    /// Exposed for the header navigation host, which is notified through NavigationStateChanged.
    /// </summary>
    public bool CanGoBack => _navigationJournal.CanGoBack;
    public bool CanGoForward => _navigationJournal.CanGoForward;

    /// <summary>
    /// Parameterless constructor for the designer.
    /// </summary>
    public WorkspaceShellView() : this((AvaloniaOrganizationImageCache?)null)
    {
    }

        public WorkspaceShellView(AvaloniaOrganizationImageCache? organizationImages)
        {
            // The designer passes null here. The null-forgiving operator leaves the cache null in
            // that case.
            _organizationImageCache = organizationImages!;
            InitializeComponent();

            // Placeholders for the designer path. The workspace constructor assigns these after
            // this constructor runs.
            _viewModel = null!;
            _dashboardView = null!;
        }

    /// <summary>
    /// Creates the shell for the given workspace.
    /// </summary>
    public WorkspaceShellView(WorkspaceViewModel viewModel) : this(AppBootstrapper.Services.GetRequiredService<AvaloniaOrganizationImageCache>())
    {
        _viewModel = viewModel;
        // Kept so record windows and their unsaved state are looked up for this organization only.
        _workspaceOrganizationId = viewModel.OrganizationId;
        _directoryLayouts = AppBootstrapper.Services.GetRequiredService<DirectoryGridSettings>();
        _dashboardView = new DashboardView(viewModel);
        _dashboardJobs = AppBootstrapper.Services.GetRequiredService<JobDashboardViewModel>();
        _dashboardView.ConfigureJobs(_dashboardJobs);
        _dashboardDirectories = AppBootstrapper.Services.GetRequiredService<DirectoryDashboardViewModel>();
        _dashboardView.ConfigureDirectories(_dashboardDirectories);
        _dashboardDirectories.DirectoryRequested += OnDashboardDirectoryRequested;
        _dashboardJobs.JobsRequested += OnDashboardJobsRequested;
        _dashboardJobs.CreateJobRequested += OnDashboardCreateJobRequested;
        _dashboardInventory = AppBootstrapper.Services.GetRequiredService<InventoryDashboardViewModel>();
        _dashboardView.ConfigureInventory(_dashboardInventory);
        _dashboardInventory.InventoryRequested += OnDashboardInventoryRequested;
        _calendarTimer.Tick += OnCalendarTick;
        _dashboardView.OrganizationSettingsRequested += OnOrganizationSettingsClicked;
        _dashboardView.MembersRequested += OnMembersClicked;
        _dashboardView.AccessRequested += OnAccessClicked;
        _dashboardView.ActivityRequested += OnActivityClicked;
        _dashboardView.AccountSettingsRequested += OnAccountSettingsClicked;
        _accountImages = AppBootstrapper.Services.GetRequiredService<IAccountImageClientService>();
        _accountImageCache = AppBootstrapper.Services.GetRequiredService<AvaloniaAccountImageCache>();
        DataContext = viewModel;
        _events = AppBootstrapper.Services.GetRequiredService<ServerEventsService>();
        _connectionAccess = AppBootstrapper.Services.GetRequiredService<ConnectionAccessState>();
        // Service subscriptions are added on Loaded and removed on Unloaded. The same shell can be
        // detached and reattached without its handlers running twice, and the services do not keep
        // an unloaded shell alive.
        Loaded += async (_, _) =>
        {
            _events.WorkspaceChanged += OnWorkspaceChangedAsync;
            _events.ConnectionRestored += OnConnectionRestoredAsync;
            _connectionAccess.PropertyChanged += OnConnectionAccessChanged;
            // Applies the current connection access once on load, so the view reflects read-only
            // state before any later change is raised.
            OnConnectionAccessChanged(this, new PropertyChangedEventArgs(string.Empty));
            _calendarTimer.Start();
            // The three dashboard refreshes run one after another. Each starts only when the
            // previous one has completed.
            await _dashboardJobs.RefreshLiveAsync();
            await _dashboardInventory.RefreshLiveAsync();
            await _dashboardDirectories.RefreshLiveAsync();
        };
        Unloaded += (_, _) =>
        {
            _events.WorkspaceChanged -= OnWorkspaceChangedAsync;
            _events.ConnectionRestored -= OnConnectionRestoredAsync;
            _connectionAccess.PropertyChanged -= OnConnectionAccessChanged;
            // Clears the cached read-only state so the next Loaded pass applies it again, even if
            // access did not change while unloaded.
            _connectionReadOnly = null;
            _calendarTimer.Stop();
        };

        // The first page is not recorded in history, so Back never leads to an empty state before
        // it.
        NavigateHome(recordHistory: false);
        LoadAccountImageAsync();
        LoadOrganizationImageAsync();
    }

    /// <summary>
    /// Opens the dashboard home surface.
    /// </summary>
    private void OnDashboardClicked(object? sender, RoutedEventArgs e) => NavigateToDashboard();

    /// <summary>
    /// Selects a job queue from the dashboard count cards.
    /// </summary>
    private async void OnDashboardJobsRequested(JobDashboardSection section)
    {
        // Dashboard cards may raise requests even when jobs are not viewable. Those requests are
        // ignored here.
        if (!_viewModel.CanViewJobs)
        {
            return;
        }

        // The section load starts before the jobs view is shown, so the page switches at once and
        // the load finishes in the background. It is awaited only after navigation.
        var show = JobsModel.ShowDashboardSectionAsync(section);
        NavigateToJobs();
        await show;
    }

    /// <summary>
    /// Opens a blank job editor from the dashboard primary action.
    /// </summary>
    private void OnDashboardCreateJobRequested()
    {
        // OnJobsClicked returns early without permission, so the permission is checked again here.
        // The editor also may not exist if jobs were never opened.
        OnJobsClicked(this, new RoutedEventArgs());
        if (_viewModel.CanViewJobs)
        {
            // The owning window is null when the shell is not hosted in a Window.
            _jobsView?.CreateJob(TopLevel.GetTopLevel(this) as Window);
        }
    }

    /// <summary>
    /// Without an organization, the dashboard is replaced by onboarding.
    /// </summary>
    private void NavigateToDashboard()
    {
        if (!_viewModel.HasOrganization)
        {
            NavigateToOrganizationOnboarding();
            return;
        }

        NavigateTo(new(WorkspaceRoute.Dashboard, _dashboardView));
    }

    /// <summary>
    /// Like NavigateToDashboard, but the caller can keep the move out of history.
    /// </summary>
    private void NavigateHome(bool recordHistory = true)
    {
        if (_viewModel.HasOrganization)
        {
            NavigateTo(new(WorkspaceRoute.Dashboard, _dashboardView), recordHistory);
        }
        else
        {
            NavigateToOrganizationOnboarding(recordHistory);
        }
    }

    /// <summary>
    /// Onboarding has no view instance of its own.
    /// </summary>
    private void NavigateToOrganizationOnboarding(bool recordHistory = true) =>
        NavigateTo(new(WorkspaceRoute.OrganizationOnboarding, null, IsOnboarding: true), recordHistory);

    /// <summary>
    /// Chooses the clicked organization, or creates a new one, from the nav organization control.
    /// </summary>
    private async void OnOrganizationSelectedClicked(object? sender, RoutedEventArgs e)
    {
        // The choice is read before the menu closes: closing it detaches the row from its data.
        var choice = (sender as Button)?.DataContext;
        CloseWorkspaceMenus();
        // A switch is requested only for an organization other than the current one, and only
        // after the user agrees to leave pending edits.
        if (choice is JobTracker.Client.Core.ViewModels.Workspace.WorkspaceOrganizationChoice organization
            && !organization.IsCurrent
            && await ConfirmDetachAsync())
        {
            OrganizationSelectedRequested?.Invoke(organization.OrganizationId);
        }
    }

    /// <summary>
    /// Opens organization creation from the nav organization control.
    /// </summary>
    private async void OnCreateOrganizationClicked(object? sender, RoutedEventArgs e)
    {
        CloseWorkspaceMenus();
        if (await ConfirmDetachAsync())
        {
            CreateOrganizationRequested?.Invoke();
        }
    }

    /// <summary>
    /// Opens organization joining from the nav organization control.
    /// </summary>
    private async void OnJoinOrganizationClicked(object? sender, RoutedEventArgs e)
    {
        CloseWorkspaceMenus();
        if (await ConfirmDetachAsync())
        {
            JoinOrganizationRequested?.Invoke();
        }
    }

    /// <summary>
    /// Opens the jobs view.
    /// </summary>
    private void OnJobsClicked(object? sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanViewJobs)
        {
            return;
        }

        JobsModel.ShowPersonalViews();
        NavigateToJobs();
    }

    private void NavigateToJobs()
    {
        EnsureJobsView();
        NavigateTo(new(WorkspaceRoute.Jobs, _jobsView!));
    }

    /// <summary>
    /// Shared by the jobs tab and dashboard requests, so both open the same view and model.
    /// </summary>
    private void EnsureJobsView()
    {
        _jobsView ??= new JobsView(JobsModel, AppBootstrapper.Services.GetRequiredService<IOrganizationAddressClientService>());
    }

    /// <summary>
    /// Opens the customers view.
    /// </summary>
    private void OnCustomersClicked(object? sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanViewCustomers)
        {
            return;
        }

        // The view and its model are built once. Attaching the handlers here, rather than on each
        // visit, keeps them from being added more than once.
        if (_customersView == null)
        {
            var model = AppBootstrapper.Services.GetRequiredService<CustomersViewModel>();
            model.JobRequested += OnCustomerJobRequested;
            model.NewJobRequested += OnCustomerNewJobRequested;
            _customersView = new CustomersView(model, AppBootstrapper.Services.GetRequiredService<IOrganizationAddressClientService>());
        }

        NavigateTo(new(WorkspaceRoute.Customers, _customersView));
    }

    /// <summary>
    /// Opens the inventory view.
    /// </summary>

    private void OnInventoryClicked(object? sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanViewInventory)
        {
            return;
        }

        // Created on first open only. Later visits reuse the same view and its filters.
        _inventoryView ??= new InventoryView(AppBootstrapper.Services.GetRequiredService<InventoryViewModel>());
        NavigateTo(new(WorkspaceRoute.Inventory, _inventoryView));
    }

    private void OnInvoicesClicked(object? sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanViewInvoices)
        {
            return;
        }

        if (_invoicesView == null)
        {
            // ConfigureMain runs once, right after creation.
            _invoicesView = new InvoicesView();
            _invoicesView.ConfigureMain();
        }
        NavigateTo(new(WorkspaceRoute.Invoices, _invoicesView));
    }

    private void OnQuotesClicked(object? sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanViewQuotes)
        {
            return;
        }

        // Reused across visits, so a status filter set from the dashboard replaces the current
        // one.
        _quotesView ??= new QuotesView(AppBootstrapper.Services.GetRequiredService<QuoteListViewModel>());
        NavigateTo(new(WorkspaceRoute.Quotes, _quotesView));
    }

    /// <summary>
    /// Opens a saved job opened from a customer's history.
    /// </summary>
    private async void OnCustomerJobRequested(JobDto job)
    {
        // The jobs view exists only if the permission check inside OnJobsClicked passed, hence the
        // null check below.
        OnJobsClicked(this, new RoutedEventArgs());
        if (_jobsView != null)
        {
            await _jobsView.OpenLinkedJobAsync(job, TopLevel.GetTopLevel(this) as Window);
        }
    }

    /// <summary>
    /// Opens the destination from a count card, then applies the selected state
    /// facet to that list so the route matches the number the user clicked.
    /// Search is reset to its empty default at the same time.
    /// </summary>
    private void OnDashboardDirectoryRequested(DashboardDirectory directory, int filter)
    {
        switch (directory)
        {
            // Each case applies only when the user may view that directory. Otherwise the request
            // is ignored.
            case DashboardDirectory.Customers when _viewModel.CanViewCustomers:
                OnCustomersClicked(this, new RoutedEventArgs());
                // Search is cleared before the facet is applied, so the list shows the full count
                // that the card displayed.
                if (_customersView?.ViewModel?.Directory is { } customers)
                {
                    customers.Search = string.Empty;
                    customers.ShowArchiveFilter(filter);
                }
                break;
            case DashboardDirectory.Quotes when _viewModel.CanViewQuotes:
                OnQuotesClicked(this, new RoutedEventArgs());
                _quotesView?.ViewModel?.ShowStatus(filter);
                break;
            case DashboardDirectory.Invoices when _viewModel.CanViewInvoices:
                OnInvoicesClicked(this, new RoutedEventArgs());
                // The invoices view exposes its model only through DataContext.
                if (_invoicesView?.DataContext is InvoiceListViewModel invoices)
                {
                    invoices.ShowStatus(filter);
                }
                break;
        }
    }

    /// <summary>
    /// Opens an inventory section, a category row, or the Low Stock filter from the
    /// Low Stock Items card, having already applied the chosen facet to that page.
    /// </summary>
    private async void OnDashboardInventoryRequested(InventoryStockFilter filter)
    {
        // Checked before opening, so no inventory model is resolved for users without access.
        if (!_viewModel.CanViewInventory)
        {
            return;
        }

        OnInventoryClicked(this, new RoutedEventArgs());
        // The facet is applied only if the inventory view was created, which requires view
        // permission.
        if (_inventoryView?.ViewModel is { } inventory)
        {
            await inventory.ShowDashboardSectionAsync(filter);
        }
    }

    /// <summary>
    /// Opens a new job draft for a customer selected from the Customers directory.
    /// </summary>
    private void OnCustomerNewJobRequested(CustomerDto customer)
    {
        OnJobsClicked(this, new RoutedEventArgs());
        // Does nothing when jobs are not viewable, because the view is then never created.
        _jobsView?.CreateCustomerJob(customer, TopLevel.GetTopLevel(this) as Window);
    }

    /// <summary>
    /// True when any standalone editor shown by the current organization has changes.
    /// </summary>
    public bool HasUnsavedChanges
    {
        get
        {
            // Checks stop at the first true result. Record windows are counted per organization,
            // so editors from another workspace do not block this one.
            if (RecordWindows.HasEntries(_workspaceOrganizationId))
            {
                return true;
            }

            if (_organizationSettingsView?.HasPendingTemplate == true)
            {
                return true;
            }

            // Reads the backing field rather than JobsModel, so checking for unsaved edits never
            // resolves the jobs model for a user who has not opened jobs.
            if (_jobsModel?.HasUnsavedChanges == true)
            {
                return true;
            }

            if (_customersView?.ViewModel?.HasUnsavedChanges == true)
            {
                return true;
            }

            if (_inventoryView?.ViewModel?.HasUnsavedChanges == true)
            {
                return true;
            }

            if (_quotesView?.ViewModel?.HasUnsavedChanges == true)
            {
                return true;
            }

            return _organizationSettingsView?.InventorySettings?.IsDirty == true;
        }
    }

    /// <summary>
    /// True when one of those open editors is waiting for the server. Remote refreshes
    /// must not replace its form while that server round trip remains outstanding.
    /// </summary>
    public bool HasPendingOperation
    {
        get
        {
            if (RecordWindows.IsWorking(_workspaceOrganizationId))
            {
                return true;
            }

            if (_organizationSettingsView?.HasPendingTemplateOperation == true)
            {
                return true;
            }

            // Account preferences count as pending work here, but they are not part of the
            // unsaved-changes check above.
            if (_accountSettingsView?.HasPendingPreferences == true)
            {
                return true;
            }

            // Uses the field for the same reason as the unsaved check: it must not create the jobs
            // model.
            if (_jobsModel?.HasPendingOperation == true)
            {
                return true;
            }

            if (_customersView?.ViewModel?.HasPendingOperation == true)
            {
                return true;
            }

            if (_inventoryView?.ViewModel?.HasPendingOperation == true)
            {
                return true;
            }

            if (_quotesView?.ViewModel?.HasPendingOperation == true)
            {
                return true;
            }

            return _organizationSettingsView?.InventorySettings?.IsBusy == true;
        }
    }

    /// <summary>
    /// Discards every open editor after the caller has made its unsaved-data choice.
    /// </summary>
    public void CloseEditorWindows()
    {
        // Call this only after the user has chosen to discard. Every editor is dropped without
        // further prompts.
        RecordWindows.CloseFor(_workspaceOrganizationId);
        _jobsModel?.DiscardEditor(true);
        _customersView?.ViewModel?.DiscardEditors(true);
        _inventoryView?.ViewModel?.DiscardEditors(true);
        _quotesView?.ViewModel?.DiscardEditors(true);
        _organizationSettingsView?.InventorySettings?.Discard();
        _accountSettingsView?.ClosePreferences();
        _organizationSettingsView?.DiscardTemplate();
    }

    /// <summary>
    /// Opens the account settings view.
    /// </summary>
    private void OnAccountSettingsClicked(object? sender, RoutedEventArgs e)
    {
        OpenAccountSettings();
    }

    public void OpenAccountSettings()
    {
        // Created on first use and reused, so pending preferences survive leaving the page.
        _accountSettingsView ??= CreateAccountSettingsView();
        NavigateTo(new(WorkspaceRoute.AccountSettings, _accountSettingsView));
    }

    /// <summary>
    /// Opens the members view.
    /// </summary>
    private void OnMembersClicked(object? sender, RoutedEventArgs e)
    {
        // Without members permission, nothing is created or shown.
        if (!_viewModel.CanViewMembers)
        {
            return;
        }

        // Built once. Both the model and the view forward context changes, for example after a
        // rank change, as a request to reload the organization context.
        if (_organizationMembersView == null)
        {
            var model = AppBootstrapper.Services.GetRequiredService<OrganizationMembersViewModel>();
            model.OrganizationContextChanged += () => OrganizationContextReloadRequested?.Invoke();
            _organizationMembersView = new OrganizationMembersView(model, _directoryLayouts)
            {
                OpenPermissions = (owner, accountId) =>
                    GetAccessView().EditMemberAsync(owner, accountId)
            };
            _organizationMembersView.OrganizationContextChanged +=
                () => OrganizationContextReloadRequested?.Invoke();
        }

        NavigateTo(new(WorkspaceRoute.OrganizationMembers, _organizationMembersView));
    }
}
