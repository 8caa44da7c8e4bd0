/*
 * Hosts the signed-in and signed-out flows of the client in one window by swapping one view at a
 * time into MainContent. The swap runs through SetContent, which records the view in a navigation
 * journal, and DisplayContent, which shows it and wires header navigation. Back and forward first
 * move inside the current view when it is an IHeaderNavigationHost, then fall back to the
 * window-level journal. Events for a finished login, verification or invite redemption, for
 * session end and for organization context changes lead to the login, organization picker or
 * workspace view. Closing is held back while the workspace has unsaved work or a pending
 * operation.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using JobTracker.Client.Core.Enums.Theming;
using JobTracker.Client.Core.Services.Auth.Interfaces;
using JobTracker.Client.Core.Services.Organizations;
using JobTracker.Client.Core.Services.Theming.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Auth;
using JobTracker.Client.Core.ViewModels.Organizations;
using JobTracker.Client.Core.ViewModels.Releases;
using JobTracker.Client.Avalonia.Navigation;
using JobTracker.Client.Avalonia.Views.Auth;
using JobTracker.Client.Avalonia.Views.Organizations;
using NavigationJournal = JobTracker.Client.Avalonia.Navigation.NavigationJournal<Avalonia.Controls.UserControl, System.Type>;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.ViewModels.Workspace;
using JobTracker.Client.Avalonia.Views.Shell;
using JobTracker.Client.Avalonia.Windows.Releases;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JobTracker.Client.Avalonia.Windows;

public partial class MainWindow : Window
{
    private readonly IThemeService _theme;
    private readonly IAuthSessionService _auth;
    private readonly OrganizationContextSubscriptionService _organizationContextEvents;
    /// <summary>
    /// The journal is given a selector that maps each view to its runtime type, which serves as the
    /// journal's key type.
    /// </summary>
    private readonly NavigationJournal _navigationJournal = new(view => view.GetType());
    private UserControl? _currentView;
    /// <summary>
    /// True only while GoBack or GoForward drives the current view's own history, so
    /// OnLocalNavigationStateChanged does not clear the window journal's forward entries during
    /// that move.
    /// </summary>
    private bool _restoringHeaderHistory;
    /// <summary>
    /// Set by OnSessionEnded and used once by the next ShowLoginView, which shows it as the login
    /// error and then clears it.
    /// </summary>
    private string? _sessionEndedMessage;
    /// <summary>
    /// Once the user agrees to discard workspace work, this lets the repeated Close call pass
    /// through OnClosingWithJobDraft without asking again.
    /// </summary>
    private bool _jobCloseConfirmed;
    /// <summary>
    /// Guards against a second confirmation prompt while the first is still awaited.
    /// </summary>
    private bool _checkingJobClose;

    public MainWindow()
    {
        _theme = AppBootstrapper.Services.GetRequiredService<IThemeService>();
        _auth = AppBootstrapper.Services.GetRequiredService<IAuthSessionService>();
        _organizationContextEvents = AppBootstrapper.Services.GetRequiredService<OrganizationContextSubscriptionService>();
        InitializeComponent();
        // Tunnel routing lets the window see pointer presses before child controls do, so the
        // mouse back and forward buttons work over any view.
        AddHandler(
            InputElement.PointerPressedEvent,
            OnHistoryPointerPressed,
            RoutingStrategies.Tunnel
        );

        var userSession = AppBootstrapper.Services.GetRequiredService<UserSessionStore>();
        // The admin menu is visible only while the session store reports an administrator;
        // OnReleaseAdminClicked checks the same flag again before opening the window.
        ReleaseAdminMenu.Bind(
            IsVisibleProperty,
            new global::Avalonia.Data.Binding(nameof(UserSessionStore.IsAdministrator))
            {
                Source = userSession
            });
        var updates = AppBootstrapper.Services.GetRequiredService<ReleaseUpdatesViewModel>();
        UpdatesMenu.Bind(MenuItem.HeaderProperty, new global::Avalonia.Data.Binding(nameof(ReleaseUpdatesViewModel.MenuLabel)) { Source = updates });
        // Both Opened handlers remove themselves on their first call, so the update check and any
        // pending invite redemption run once, after the window is shown.
        Opened += OnCheckUpdates;
        UpdateThemeToggleGlyph();
        _auth.SessionEnded += OnSessionEnded;
        _organizationContextEvents.ContextChanged += OnOrganizationContextChanged;
        Closed += OnClosed;
        Closing += OnClosingWithJobDraft;

        var authGate = AppBootstrapper.Services.GetRequiredService<AuthGateViewModel>();
        // A signed-in start shows the post-auth view at once; a pending invite is redeemed later
        // on Opened, and that redemption replaces the view.
        if (authGate.IsAuthenticated)
        {
            ShowPostAuthView(resetHistory: true);
            var pendingInvite = AppBootstrapper.Services.GetRequiredService<PendingInviteState>();
            if (pendingInvite.HasPending)
            {
                Opened += OnOpenedWithPendingInvite;
            }
        }
        else
        {
            ShowLoginView(resetHistory: true);
        }
    }

    private async void OnOpenedWithPendingInvite(object? sender, EventArgs e)
    {
        Opened -= OnOpenedWithPendingInvite;
        await CompletePostAuthAsync();
    }

    private void OnThemeToggleClicked(object? sender, RoutedEventArgs e)
    {
        _theme.CycleMode();
        UpdateThemeToggleGlyph();
    }

    private void OnHistoryPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // XButton1 and XButton2 are the mouse back and forward side buttons. The press is marked
        // handled only when the matching header button is enabled, so otherwise it still reaches
        // the views.
        var updateKind = e.GetCurrentPoint(this).Properties.PointerUpdateKind;

        switch (updateKind)
        {
            case PointerUpdateKind.XButton1Pressed when BackNavigationButton.IsEffectivelyEnabled:
                e.Handled = true;
                GoBack();
                break;

            case PointerUpdateKind.XButton2Pressed when ForwardNavigationButton.IsEffectivelyEnabled:
                e.Handled = true;
                GoForward();
                break;
        }
    }

    private void OnBackNavigationClicked(object? sender, RoutedEventArgs e)
    {
        GoBack();
    }

    private void OnForwardNavigationClicked(object? sender, RoutedEventArgs e)
    {
        GoForward();
    }

    private void UpdateThemeToggleGlyph()
    {
        // Picks a glyph for the Light and Dark modes and a shared fallback glyph for every other
        // mode.
        ThemeToggleButton.Content = _theme.Mode switch
        {
            ThemeMode.Light => "\u2600",
            ThemeMode.Dark => "\u263D",
            _ => "\u25D0"
        };
    }

    private void OnExitClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnAboutClicked(object? sender, RoutedEventArgs e)
    {
        new AboutWindow().ShowDialog(this);
    }

    private async void OnCheckUpdates(object? sender, EventArgs e)
    {
        Opened -= OnCheckUpdates;
        // The update check is cancelled through this token if it takes longer than 15 seconds; the
        // source is disposed when the handler returns.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await AppBootstrapper.Services.GetRequiredService<ReleaseUpdatesViewModel>().CheckAsync(timeout.Token);
    }

    private void OnUpdatesClicked(object? sender, RoutedEventArgs e)
    {
        // Only one updates window is kept per owner: an open one is brought forward instead of
        // opening a second.
        var existing = OwnedWindows.OfType<UpdatesWindow>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }

        new UpdatesWindow(
            AppBootstrapper.Services.GetRequiredService<ReleaseUpdatesViewModel>(),
            AppBootstrapper.Services.GetRequiredService<JobTracker.Client.Core.Services.Releases.ReleaseClient>(),
            AppBootstrapper.Services.GetRequiredService<JobTracker.Client.Avalonia.Services.AvaloniaApplicationPaths>())
            .Show(this);
    }

    private void OnSupportLogClicked(object? sender, RoutedEventArgs e)
    {
        var existing = OwnedWindows.OfType<SupportLogWindow>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }

        new SupportLogWindow(
            AppBootstrapper.Services.GetRequiredService<JobTracker.Client.Core.Services.Diagnostics.SupportLog>())
            .Show(this);
    }

    private void OnReleaseAdminClicked(object? sender, RoutedEventArgs e)
    {
        var session = AppBootstrapper.Services.GetRequiredService<UserSessionStore>();
        if (!session.IsAdministrator)
        {
            return;
        }

        new ReleaseAdminWindow(
            AppBootstrapper.Services.GetRequiredService<ReleaseAdminViewModel>(),
            session,
            AppBootstrapper.Services.GetRequiredService<ServerEventsService>())
        .ShowDialog(this);
    }

    /// <summary>
    /// The parameterless overloads of ShowLoginView, ShowPostAuthView and ShowWorkspaceView let
    /// these methods be passed as Action delegates, as ShowPendingInviteFailure and the view
    /// callbacks do.
    /// </summary>
    private void ShowLoginView() => ShowLoginView(resetHistory: false);

    private void ShowLoginView(bool resetHistory)
    {
        var viewModel = AppBootstrapper.Services.GetRequiredService<LoginViewModel>();
        // A message stored by OnSessionEnded is shown once with a sign-in prompt, then cleared so
        // later visits to the login view do not repeat it.
        if (!string.IsNullOrWhiteSpace(_sessionEndedMessage))
        {
            viewModel.ErrorMessage = $"{_sessionEndedMessage} Please sign in again.";
            _sessionEndedMessage = null;
        }

        var view = new LoginView(viewModel);
        // The task is discarded because the event is a plain callback; CompletePostAuthAsync
        // handles failed redemption itself.
        view.LoginSucceeded += () => _ = CompletePostAuthAsync();
        view.EmailVerificationRequired += verification =>
            ShowEmailVerificationView(verification, () => ShowLoginView(resetHistory: true));
        view.RegisterRequested += () => ShowRegisterView();
        view.ForgotPasswordRequested += ShowForgotPasswordView;
        view.JoinOrganizationRequested += ShowJoinOrganizationPreviewView;
        SetContent(view, resetHistory);
    }

    private void ShowJoinOrganizationPreviewView()
    {
        var view = new JoinOrganizationPreviewView(
            AppBootstrapper.Services.GetRequiredService<JoinOrganizationPreviewViewModel>());

        view.Cancelled += () => ShowLoginView();
        view.SignInRequested += () => ShowLoginView();
        view.RegisterRequested += () => ShowRegisterView();
        SetContent(view, resetHistory: false);
    }

    private void ShowRegisterView(string? prefillEmail = null)
    {
        var viewModel = AppBootstrapper.Services.GetRequiredService<RegisterViewModel>();
        if (prefillEmail is not null)
        {
            viewModel.Email = prefillEmail;
        }

        var view = new RegisterView(viewModel);
        view.BackRequested += () => ShowLoginView();
        view.EmailVerificationRequired += verification =>
            ShowEmailVerificationView(verification, () => ShowLoginView(resetHistory: true));
        SetContent(view, resetHistory: false);
    }

    private void ShowEmailVerificationView(
        EmailVerificationViewModel viewModel,
        Action onCancelled)
    {
        var view = new EmailVerificationView(viewModel);
        view.Verified += () => _ = CompletePostAuthAsync();
        view.Cancelled += onCancelled;
        SetContent(view, resetHistory: false);
    }

    /// <summary>
    /// Finishes sign-in. With no pending invite it goes straight to ShowPostAuthView. Otherwise it
    /// redeems the invite, by code when Code is non-empty and by reference and token when it is
    /// empty. It then loads the organization session, selects the joined organization and opens the
    /// workspace with fresh history.
    /// </summary>
    private async Task CompletePostAuthAsync()
    {
        var pendingInvite = AppBootstrapper.Services.GetRequiredService<PendingInviteState>();
        if (!pendingInvite.HasPending)
        {
            ShowPostAuthView(resetHistory: true);
            return;
        }

        var organizationsClient = AppBootstrapper.Services.GetRequiredService<JobTracker.Client.Core.Services.Organizations.Interfaces.IOrganizationsClientService>();
        var organizationSession = AppBootstrapper.Services.GetRequiredService<OrganizationSessionStore>();

        TELRATRONet.Base.Shared.Commands.Responses.CommandResponse<JobTracker.Shared.DTOs.Organizations.OrganizationDto> result;
        try
        {
            result = pendingInvite.Code.Length > 0
                ? await organizationsClient.RedeemInviteAsync(pendingInvite.Code)
                : await organizationsClient.RedeemInviteLinkAsync(pendingInvite.Reference, pendingInvite.Token);
        }
        catch
        {
            pendingInvite.Clear();
            ShowPendingInviteFailure("JobTracker could not check that invitation. Confirm the server connection and try again.");
            return;
        }

        pendingInvite.Clear();
        if (result.Success && result.Data is not null)
        {
            // If the organization session cannot be loaded, the joined organization is not
            // selected and the usual post-auth routing decides the next view.
            if (!await organizationSession.InitializeAsync())
            {
                ShowPostAuthView(resetHistory: true);
                return;
            }

            organizationSession.Select(result.Data.OrganizationId);
            ShowWorkspaceView(resetHistory: true);
        }
        else
        {
            ShowPendingInviteFailure("That invitation could not be accepted. It may have expired, been used, or belong to another email address.");
        }
    }

    private void ShowPendingInviteFailure(string message)
    {
        var organizationSession = AppBootstrapper.Services.GetRequiredService<OrganizationSessionStore>();
        // The redeem view's cancel target depends on the user's organizations: with none it goes
        // to the workspace, otherwise to post-auth routing, which may show the organization
        // picker.
        ShowRedeemInviteView(organizationSession.HasNoOrganizations ? ShowWorkspaceView : ShowPostAuthView, message);
    }

    private void ShowForgotPasswordView()
    {
        var viewModel = AppBootstrapper.Services.GetRequiredService<PasswordRecoveryViewModel>();
        var view = new ForgotPasswordView(viewModel);
        view.BackRequested += () => ShowLoginView(resetHistory: true);
        SetContent(view, resetHistory: false);
    }

    private void ShowPostAuthView() => ShowPostAuthView(resetHistory: false);

    private void ShowPostAuthView(bool resetHistory)
    {
        var sessionStore = AppBootstrapper.Services.GetRequiredService<OrganizationSessionStore>();
        // Shows the picker only when the session store says a choice is needed; every other case
        // goes to the workspace.
        if (sessionStore.RequiresSelection)
        {
            ShowOrganizationPickerView(resetHistory);
        }
        else
        {
            ShowWorkspaceView(resetHistory);
        }
    }

    private void ShowRedeemInviteView(Action onCancelled, string? errorMessage = null)
    {
        var viewModel = AppBootstrapper.Services.GetRequiredService<RedeemInviteViewModel>();
        // Blank or whitespace messages leave the view model's existing ErrorMessage unchanged.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            viewModel.ErrorMessage = errorMessage;
        }

        var view = new RedeemInviteView(viewModel);

        view.Redeemed += () => ShowWorkspaceView(resetHistory: true);
        view.Cancelled += onCancelled;
        // The same onCancelled action is passed on, so cancelling the create view leads where
        // cancelling this redeem view would.
        view.CreateInsteadRequested += () => ShowCreateOrganizationView(onCancelled);
        view.AccountSettingsRequested += ShowAccountSettingsView;

        SetContent(view, resetHistory: false);
    }

    private void ShowAccountSettingsView()
    {
        ShowWorkspaceView();
        // The type check covers the case where SetContent did not display the new workspace
        // because the journal's Navigate returned false.
        if (_currentView is WorkspaceShellView workspace)
        {
            workspace.OpenAccountSettings();
        }
    }

    private void ShowCreateOrganizationView(Action onCancelled)
    {
        var viewModel = AppBootstrapper.Services.GetRequiredService<CreateOrganizationViewModel>();
        var view = new CreateOrganizationView(viewModel);

        view.Created += () => ShowWorkspaceView(resetHistory: true);
        view.Cancelled += onCancelled;
        view.JoinInsteadRequested += () => ShowRedeemInviteView(onCancelled);

        SetContent(view, resetHistory: false);
    }

    private void ShowOrganizationPickerView(bool resetHistory = false)
    {
        var viewModel = AppBootstrapper.Services.GetRequiredService<OrganizationPickerViewModel>();
        var view = new OrganizationPickerView(viewModel);

        view.Selected += () => ShowWorkspaceView(resetHistory: true);

        SetContent(view, resetHistory);
    }

    private void ShowWorkspaceView() => ShowWorkspaceView(resetHistory: false);

    private void ShowWorkspaceView(bool resetHistory)
    {
        var viewModel = AppBootstrapper.Services.GetRequiredService<WorkspaceViewModel>();
        var view = new WorkspaceShellView(viewModel);

        // Each workspace request leads to a new view; create and join flows return to the
        // workspace without resetting history when cancelled.
        view.OrganizationSelectedRequested += SelectOrganization;
        view.CreateOrganizationRequested += () => ShowCreateOrganizationView(
            () => ShowWorkspaceView());
        view.JoinOrganizationRequested += () => ShowRedeemInviteView(
            () => ShowWorkspaceView());
        // Login is shown in a finally block, so a failed sign-out still returns the user to the
        // login view.
        view.SignOutRequested += () => _ = SignOutAndShowLoginAsync();
        view.OrganizationContextReloadRequested += () => ShowPostAuthView(resetHistory: true);

        SetContent(view, resetHistory);
    }

    private void SelectOrganization(Guid organizationId)
    {
        var sessionStore = AppBootstrapper.Services.GetRequiredService<OrganizationSessionStore>();
        sessionStore.Select(organizationId);
        ShowWorkspaceView(resetHistory: true);
    }

    private async Task SignOutAndShowLoginAsync()
    {
        try
        {
            await _auth.SignOutAsync();
        }
        finally
        {
            ShowLoginView(resetHistory: true);
        }
    }

    /// <summary>
    /// With resetHistory the view is passed to the journal's Reset and always shown. Otherwise it
    /// goes through Navigate, and when Navigate returns false the view is not shown at all.
    /// </summary>
    private void SetContent(UserControl view, bool resetHistory = false)
    {
        if (resetHistory)
        {
            _navigationJournal.Reset(view);
        }
        else if (!_navigationJournal.Navigate(view))
        {
            return;
        }

        DisplayContent(view);
    }

    private void DisplayContent(UserControl view)
    {
        // Detaching from the outgoing host stops its history changes from altering this window's
        // buttons or journal after it is replaced.
        if (_currentView is IHeaderNavigationHost previousHost)
        {
            previousHost.NavigationStateChanged -= OnLocalNavigationStateChanged;
        }

        _currentView = view;
        if (_currentView is IHeaderNavigationHost host)
        {
            host.NavigationStateChanged += OnLocalNavigationStateChanged;
        }

        MainContent.Children.Clear();
        MainContent.Children.Add(view);
        UpdateHeaderNavigationState();
    }

    /// <summary>
    /// The current view's own history takes priority; only when it cannot go back does the window
    /// journal step back to an earlier view. The flag is reset in finally so an exception inside
    /// the host cannot leave forward-clearing switched off.
    /// </summary>
    private void GoBack()
    {
        if (_currentView is IHeaderNavigationHost host && host.CanGoBack)
        {
            _restoringHeaderHistory = true;
            try
            {
                host.GoBack();
            }
            finally
            {
                _restoringHeaderHistory = false;
            }

            UpdateHeaderNavigationState();
            return;
        }

        if (!_navigationJournal.TryGoBack(out var view))
        {
            return;
        }

        // DisplayContent is called directly here so the journal itself is not recorded again,
        // which SetContent would do.
        DisplayContent(view!);
    }

    private void GoForward()
    {
        if (_currentView is IHeaderNavigationHost host && host.CanGoForward)
        {
            _restoringHeaderHistory = true;
            try
            {
                host.GoForward();
            }
            finally
            {
                _restoringHeaderHistory = false;
            }

            UpdateHeaderNavigationState();
            return;
        }

        if (!_navigationJournal.TryGoForward(out var view))
        {
            return;
        }

        DisplayContent(view!);
    }

    /// <summary>
    /// A navigation inside the current view that the user started starts a new branch, so forward
    /// entries in the window journal are dropped; moves started by GoBack or GoForward keep them.
    /// </summary>
    private void OnLocalNavigationStateChanged()
    {
        if (!_restoringHeaderHistory)
        {
            _navigationJournal.ClearForward();
        }

        UpdateHeaderNavigationState();
    }

    private void UpdateHeaderNavigationState()
    {
        var host = _currentView as IHeaderNavigationHost;
        // Each button is enabled when either the window journal or the current view's own history
        // can move that way, matching the order GoBack and GoForward try them.
        BackNavigationButton.IsEnabled = _navigationJournal.CanGoBack || (host?.CanGoBack == true);
        ForwardNavigationButton.IsEnabled = _navigationJournal.CanGoForward || (host?.CanGoForward == true);
    }

    private void OnSessionEnded(string message)
    {
        // Posting runs the teardown on the UI thread whichever thread raised SessionEnded.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_currentView is WorkspaceShellView workspace)
            {
                workspace.CloseEditorWindows();
            }

            // ToArray takes a snapshot, so closing windows does not change the sequence being
            // walked.
            foreach (var window in OwnedWindows.ToArray())
            {
                window.Close();
            }

            _sessionEndedMessage = message;
            ShowLoginView(resetHistory: true);
        });
    }

    private void OnOrganizationContextChanged()
    {
        // Calls from other threads are re-posted to the UI thread, where the method runs again
        // from the top.
        if (!global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            global::Avalonia.Threading.Dispatcher.UIThread.Post(OnOrganizationContextChanged);
            return;
        }

        var session = AppBootstrapper.Services.GetRequiredService<UserSessionStore>();
        // When signed in, the workspace may apply the new context itself; only if it cannot, or
        // another view is showing, are editors closed and the post-auth views rebuilt.
        if (session.AccountId != Guid.Empty
            && _currentView is WorkspaceShellView workspace
            && workspace.TryRefreshOrganizationContext())
        {
            return;
        }

        if (_currentView is WorkspaceShellView shell)
        {
            shell.CloseEditorWindows();
        }

        // With no account signed in, nothing is rebuilt after the editors are closed.
        if (session.AccountId != Guid.Empty)
        {
            ShowPostAuthView(resetHistory: true);
        }
    }

    /// <summary>
    /// The close is cancelled before the first await because the window reads e.Cancel when the
    /// handler yields. After the user confirms, _jobCloseConfirmed is set and Close is called
    /// again; that second pass skips the check and the window closes.
    /// </summary>
    private async void OnClosingWithJobDraft(object? sender, WindowClosingEventArgs e)
    {
        if (!_jobCloseConfirmed
            && _currentView is WorkspaceShellView workspace
            && (workspace.HasUnsavedChanges || workspace.HasPendingOperation))
        {
            e.Cancel = true;
            // A close request during an open confirmation is cancelled without a second prompt.
            if (_checkingJobClose)
            {
                return;
            }

            _checkingJobClose = true;
            try
            {
                if (!await workspace.ConfirmDetachAsync())
                {
                    return;
                }

                _jobCloseConfirmed = true;
                Close();
            }
            finally
            {
                _checkingJobClose = false;
            }
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Removing these handlers stops the services' events from keeping a reference to this
        // window or reaching it after it has closed.
        _auth.SessionEnded -= OnSessionEnded;
        _organizationContextEvents.ContextChanged -= OnOrganizationContextChanged;
        if (_currentView is IHeaderNavigationHost host)
        {
            host.NavigationStateChanged -= OnLocalNavigationStateChanged;
        }

        Closed -= OnClosed;
        Closing -= OnClosingWithJobDraft;
    }
}
