/*
 * Drives the desktop client end to end against the test server. It covers sign-in, registration
 * and verification, password recovery, profile, device sessions, sign-out, per-organization
 * preferences, theme, support log and invitation links. Services come through Get, accounts from
 * SignUpAsync or SignUpWithOrganizationAsync, and mailed codes and links from TestServer. Windows
 * run headless and are inspected through the logical tree. OtherDevice stands for a second device:
 * it signs in over REST and keeps a WebSocket open so the server can close it with a reason, and
 * Until polls for asynchronous effects.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using JobTracker.Client.Avalonia;
using JobTracker.Client.Avalonia.Controls;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Avalonia.Views.Auth;
using JobTracker.Client.Avalonia.Windows;
using JobTracker.Client.Core.Enums.Theming;
using JobTracker.Client.Core.Models.Accounts;
using JobTracker.Client.Core.Services.Accounts.Interfaces;
using JobTracker.Client.Core.Services.Auth.Interfaces;
using JobTracker.Client.Core.Services.Diagnostics;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.Services.Theming.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Accounts;
using JobTracker.Client.Core.ViewModels.Auth;
using JobTracker.Client.Core.ViewModels.Jobs;
using JobTracker.Client.Core.ViewModels.Organizations;
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Shared.Enums.Accounts;
using JobTracker.Shared.Limits;
using JobTracker.Shared.Security;
using JobTracker.Tests.Client.Harness;
using TELRATRONet.Base.Client.Interfaces;
using static JobTracker.Tests.Client.Harness.Session;

namespace JobTracker.Tests.Client;

/// <summary>Sign-in, account, security, preferences, theme, support log and invitation links.</summary>
public class AccountJobsTests
{
    [AvaloniaFact]
    public async Task Signing_in_remembers_the_session_only_when_asked_and_restores_it_through_refresh()
    {
        var email = await SignUpAsync("Ada Lovelace");
        await Get<IAuthSessionService>().SignOutAsync();
        var login = Get<LoginViewModel>();
        login.Email = email;
        // With a password missing, the empty-field message is shown before any length check on the
        // email.
        Assert.False(await login.LoginAsync());
        Assert.Equal("Please enter both email and password.", login.ErrorMessage);
        // 250 letters plus "@x.io" make a 255-character address, which the view model refuses as
        // too long.
        login.Email = new string('a', 250) + "@x.io";
        login.Password = Password;
        Assert.False(await login.LoginAsync());
        Assert.Equal("Email is too long.", login.ErrorMessage);
        login.Email = email;
        login.Password = "Wrong-password-1";
        Assert.False(await login.LoginAsync());
        // A wrong password gets the same message as an unknown address, as the cancelled
        // registration later shows.
        Assert.Equal("Email or password is incorrect.", login.ErrorMessage);

        // The login screen offers "Remember me" only where the token can be kept securely.
        login.RememberMe = true;
        // Constructing the view is enough to reset RememberMe where no secure token store exists,
        // so the expected value follows the platform.
        _ = new LoginView(login);
        Assert.Equal(OperatingSystem.IsWindows() || LinuxSecretTokenStore.IsAvailable, login.RememberMe);

        // Signs in twice, first without and then with Remember me, and checks what survives a
        // simulated restart each time.
        foreach (var remember in new[] { false, true })
        {
            login = Get<LoginViewModel>();
            login.Email = email;
            login.Password = Password;
            login.RememberMe = remember;
            Assert.True(await login.LoginAsync(), login.ErrorMessage);
            // Kept to compare with the token after the restore.
            var refreshToken = Get<CyvaTia.Networking.JwtRestClient.Interfaces.IJwtRestClient>().RefreshToken;
            await RestartAsync();
            var gate = Get<AuthGateViewModel>();
            var toLogin = false;
            gate.NavigateToLogin += () => toLogin = true;
            // Restore succeeds only when the refresh token was remembered; otherwise the gate
            // raises NavigateToLogin instead.
            await gate.TryRestoreAsync();
            Assert.Equal(remember, gate.IsAuthenticated);
            Assert.Equal(!remember, toLogin);
            if (!remember) continue;
            Assert.Equal(email, Get<UserSessionStore>().Email);
            Assert.True(Get<ConnectionAccessState>().CanWrite);
            // The refresh rotated the token on the same device session.
            Assert.NotEqual(refreshToken, Get<CyvaTia.Networking.JwtRestClient.Interfaces.IJwtRestClient>().RefreshToken);
            Assert.Single((await Get<IAccountsClientService>().GetMyDeviceSessionsAsync()).Data!);
        }
        // Leaves the shared gate signed out, so later tests that build windows do not start
        // authenticated.
        Get<AuthGateViewModel>().IsAuthenticated = false;
    }

    [AvaloniaFact]
    public async Task A_new_account_is_verified_with_the_mailed_code_and_an_unverified_one_can_be_cancelled()
    {
        await Get<IAuthSessionService>().SignOutAsync();
        var email = NewEmail("ada.new");
        var register = Get<RegisterViewModel>();
        register.DisplayName = "Ada Lovelace";
        register.Email = email;
        register.Password = Password;
        register.ConfirmPassword = "Analytical-Engine-1844";
        Assert.False(await register.RegisterAsync());
        Assert.Equal("Passwords do not match.", register.ErrorMessage);
        register.ConfirmPassword = Password;
        Assert.True(await register.RegisterAsync(), register.ErrorMessage);

        var verification = register.EmailVerification;
        // Only the first letter of the local part survives masking; the domain is shown in full.
        Assert.Equal("a***@example.com", verification.MaskedDestination);
        Assert.False(await verification.VerifyAsync());
        Assert.Equal("Enter the verification code.", verification.ErrorMessage);
        // Chooses whichever of two six-digit codes the server did not mail, so this attempt is
        // certain to be wrong.
        verification.Code = TestServer.LatestCode(email) == "000000" ? "111111" : "000000";
        Assert.False(await verification.VerifyAsync());
        Assert.Equal("That code is not correct.", verification.ErrorMessage);
        // A new code may be asked for only after a minute.
        await verification.ResendAsync();
        Assert.StartsWith("Wait ", verification.ErrorMessage);
        // The refused resend leaves the first mailed code as the latest, and that code still
        // verifies after one wrong attempt.
        verification.Code = TestServer.LatestCode(email);
        Assert.True(await verification.VerifyAsync(), verification.ErrorMessage);
        // Verification signs the user in, so the session store holds the name given at
        // registration.
        Assert.Equal("Ada Lovelace", Get<UserSessionStore>().DisplayName);

        await Get<IAuthSessionService>().SignOutAsync();
        var abandoned = NewEmail("abandoned");
        register = Get<RegisterViewModel>();
        (register.DisplayName, register.Email, register.Password, register.ConfirmPassword) = ("Abandoned", abandoned, Password, Password);
        Assert.True(await register.RegisterAsync(), register.ErrorMessage);
        // Cancelling is possible while the address is unverified. Afterwards the login below fails
        // as it does for any unknown address.
        Assert.True(await register.EmailVerification.CancelRegistrationAsync(), register.EmailVerification.ErrorMessage);
        var login = Get<LoginViewModel>();
        (login.Email, login.Password) = (abandoned, Password);
        Assert.False(await login.LoginAsync());
        Assert.Equal("Email or password is incorrect.", login.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task A_forgotten_password_is_reset_with_the_mailed_code()
    {
        var email = await SignUpAsync("Ada Lovelace");
        await Get<IAuthSessionService>().SignOutAsync();
        var recovery = Get<PasswordRecoveryViewModel>();
        await recovery.RequestCodeAsync();
        // Requesting a code with no email stays on the first stage and shows a prompt.
        Assert.Equal("Enter your email address.", recovery.ErrorMessage);
        recovery.Email = email;
        await recovery.RequestCodeAsync();
        // Stages advance only on success: email, then code, then new password, then done. Each
        // check confirms the stage before the next step.
        Assert.True(recovery.IsEnterCodeStage);
        recovery.Code = TestServer.LatestCode(email);
        await recovery.VerifyCodeAsync();
        Assert.True(recovery.IsEnterNewPasswordStage, recovery.ErrorMessage);
        recovery.NewPassword = "Difference-Engine-1822";
        recovery.ConfirmNewPassword = "Difference-Engine-1823";
        Assert.False(await recovery.ResetPasswordAsync());
        Assert.Equal("Passwords do not match.", recovery.ErrorMessage);
        recovery.ConfirmNewPassword = recovery.NewPassword;
        Assert.True(await recovery.ResetPasswordAsync(), recovery.ErrorMessage);
        Assert.True(recovery.IsDoneStage);

        var login = Get<LoginViewModel>();
        (login.Email, login.Password) = (email, Password);
        // The old password no longer works after the reset; only the new one signs in.
        Assert.False(await login.LoginAsync());
        login.Password = "Difference-Engine-1822";
        Assert.True(await login.LoginAsync(), login.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task The_profile_name_and_picture_are_saved_and_shown_for_the_session()
    {
        await SignUpAsync("Ada Lovelace");
        var settings = Get<AccountSettingsViewModel>();
        await settings.InitializeAsync();
        // A name made only of whitespace is refused, and the message states the 120-character
        // limit.
        settings.DisplayName = " ";
        await settings.SaveProfileCommand.ExecuteAsync(null);
        Assert.Equal("Enter a display name of up to 120 characters.", settings.ProfileErrorMessage);
        settings.DisplayName = "Ada K. Lovelace";
        await settings.SaveProfileCommand.ExecuteAsync(null);
        Assert.Equal("Profile saved.", settings.ProfileStatusMessage);
        // A successful save updates both the in-memory session store and the account on the
        // server.
        Assert.Equal("Ada K. Lovelace", Get<UserSessionStore>().DisplayName);
        Assert.Equal("Ada K. Lovelace", (await Get<IAccountsClientService>().GetMyAccount()).Data!.DisplayName);

        var images = Get<IAccountImageClientService>();
        // The image is one byte over 12 MiB, which the upload refuses with a size message.
        var tooLarge = await images.UploadAsync(new AccountImageUpload(new byte[12 * 1024 * 1024 + 1], "image/png", 50, 50, 1));
        Assert.Equal("Choose an image smaller than 12 MB.", tooLarge.Message);
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");
        var uploaded = await images.UploadAsync(new AccountImageUpload(png, "image/png", 62.5, 40, 1.5));
        Assert.True(uploaded.Success, uploaded.Message);
        settings.ApplyProfileImageVersion(uploaded.Version);
        Assert.Equal(uploaded.Version, (await Get<IAccountsClientService>().GetMyAccount()).Data!.ProfileImageVersion);
        // The thumbnail download for the uploaded version returns exactly the uploaded bytes.
        Assert.Equal(png, (await images.DownloadAsync(uploaded.Version!, thumbnail: true)).Bytes);
        // Reset removes the picture, so the account reports no version afterwards.
        Assert.True((await images.ResetAsync()).Success);
        Assert.Null((await Get<IAccountsClientService>().GetMyAccount()).Data!.ProfileImageVersion);
    }

    [AvaloniaFact]
    public async Task Security_changes_the_password_and_signs_out_other_devices_which_are_told_why()
    {
        var email = await SignUpAsync("Ada Lovelace");
        var settings = Get<AccountSettingsViewModel>();
        // await using disposes each other device at the end of the test, which aborts its socket.
        await using var phone = await OtherDevice.SignInAsync(email, Password);
        await settings.InitializeAsync();
        // The list holds this device and the phone, with the current device first.
        Assert.Equal(2, settings.DeviceSessions.Count);
        Assert.True(settings.DeviceSessions[0].IsCurrent);
        await settings.RemoveDeviceCommand.ExecuteAsync(settings.DeviceSessions[1]);
        // Removing the phone's session makes the server close its socket with Revoked as the close
        // description. The 10-second wait fails the test if the socket never closes.
        Assert.Equal(DeviceSessionCloseReasons.Revoked, await phone.Closed.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Single(settings.DeviceSessions);

        await using var tablet = await OtherDevice.SignInAsync(email, Password);
        await using var laptop = await OtherDevice.SignInAsync(email, Password);
        await settings.RefreshDevicesCommand.ExecuteAsync(null);
        // Signing out other devices closes both new sockets with Revoked while this device keeps
        // its session.
        await settings.SignOutOtherDevicesCommand.ExecuteAsync(null);
        Assert.Equal("Your other devices were signed out.", settings.DevicesStatusMessage);
        Assert.Equal(DeviceSessionCloseReasons.Revoked, await laptop.Closed.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(DeviceSessionCloseReasons.Revoked, await tablet.Closed.WaitAsync(TimeSpan.FromSeconds(10)));

        await using var desk = await OtherDevice.SignInAsync(email, Password);
        (settings.CurrentPassword, settings.NewPassword, settings.ConfirmPassword) = (Password, "Countess-1815", "Countess-1816");
        await settings.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Equal("Passwords do not match.", settings.PasswordErrorMessage);
        settings.ConfirmPassword = "Countess-1815";
        await settings.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Equal("Password changed.", settings.PasswordStatusMessage);
        // Changing the password ends other device sessions with the PasswordChanged reason, while
        // this device keeps write access.
        Assert.Equal(DeviceSessionCloseReasons.PasswordChanged, await desk.Closed.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(Get<ConnectionAccessState>().CanWrite);

        // The program as the other device: the window falls back to sign-in with the server's reason.
        await using var other = await OtherDevice.SignInAsync(email, "Countess-1815");
        var window = OpenSignedOutWindow();
        // The other device changes the password back to Password, which ends this program's device
        // session. The window's login form then shows the server's reason.
        var changed = await other.ChangePasswordAsync("Countess-1815", Password);
        Assert.True(changed.IsSuccessStatusCode);
        await Until(() => LoginOf(window)?.ErrorMessage.Length > 0);
        // The notice is the close reason followed by a fixed request to sign in again.
        var notice = $"{DeviceSessionCloseReasons.PasswordChanged} Please sign in again.";
        Assert.Equal(notice, LoginOf(window)!.ErrorMessage);
        // Form messages show in the window's status bar.
        Assert.Single(window.GetLogicalDescendants().OfType<ConnectionStatusBar>());
        // The status bar shows the same notice, and the session store has been cleared to an empty
        // account id.
        await Until(() => WindowFeedback.For(window).Text == notice);
        Assert.Equal(Guid.Empty, Get<UserSessionStore>().AccountId);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Signing_out_ends_the_device_session_on_the_server_without_a_session_ended_notice()
    {
        var email = await SignUpAsync("Ada Lovelace");
        var jwt = Get<CyvaTia.Networking.JwtRestClient.Interfaces.IJwtRestClient>();
        // Kept so a refresh can be tried after sign-out.
        var (refreshToken, deviceId) = (jwt.RefreshToken, jwt.DeviceId);
        string? ended = null;
        // Declared as a local function so the same delegate can be removed again in finally.
        void OnEnded(string reason) => ended = reason;
        Get<IAuthSessionService>().SessionEnded += OnEnded;
        try
        {
            await Get<IAuthSessionService>().SignOutAsync();
            // Gives any late SessionEnded event half a second to arrive before asserting that none
            // did.
            await Task.Delay(500);
        }
        finally
        {
            // Removes the handler even if sign-out throws, so the shared service keeps no
            // reference into this test.
            Get<IAuthSessionService>().SessionEnded -= OnEnded;
        }
        // A sign-out the user asks for raises no session-ended notice.
        Assert.Null(ended);
        Assert.Equal(Guid.Empty, Get<UserSessionStore>().AccountId);
        Assert.False(Get<ConnectionAccessState>().HasSession);
        using var http = new HttpClient { BaseAddress = new Uri(TestServer.BaseUrl) };
        // Posts a refresh directly with the old refresh token and device id. The 401 shows the
        // server ended that device session, not only that the client forgot it.
        var refresh = await http.PostAsJsonAsync("auth/refresh", new { subject = email, refreshToken, deviceId, rememberMe = false });
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, refresh.StatusCode);
    }

    [AvaloniaFact]
    public async Task Personal_preferences_are_kept_per_organization_used_for_new_jobs_and_copied()
    {
        var session = await SignUpWithOrganizationAsync("Ada Lovelace", "Analytical Engines");
        var first = session.Selected!;
        var create = Get<CreateOrganizationViewModel>();
        create.OrganizationName = "Difference Engines";
        Assert.True(await create.CreateAsync(), create.ErrorMessage);
        // Selects the first organization again so that preferences open on it, as the next check
        // requires.
        session.Select(first.OrganizationId);

        var preferences = Get<PersonalPreferencesViewModel>();
        await preferences.InitializeAsync();
        Assert.Equal(first.OrganizationId, preferences.SelectedOrganization!.OrganizationId);
        preferences.DefaultDateOffsetDays = 400;
        // 400 is outside 0 to 365, so the view model reports an error.
        Assert.Equal("Enter a whole number from 0 to 365.", preferences.ErrorMessage);
        preferences.DefaultDateOffsetDays = 3;
        preferences.PrintJobCard = true;
        var colours = JobDateColours.Defaults with { Light = JobDateColours.Defaults.Light with { Overdue = "#D32F2F" } };
        preferences.SetDateColours(colours);
        // Saving runs in the background, so PendingSave must be awaited before Status reads Saved.
        await preferences.PendingSave;
        Assert.Equal("Saved", preferences.Status);

        // A new job in this organization starts from these defaults.
        var editor = new JobEditorViewModel(Get<IJobsClientService>(), session, () => Task.CompletedTask);
        await editor.InitializeCreationPreferencesAsync();
        Assert.Equal(DateTime.Today.AddDays(3), editor.Date);
        Assert.True(editor.PrintOnCreate);

        // Grid and window layouts are saved on their own; window layouts are cleared from here.
        var preferenceService = Get<IPersonalPreferencesClientService>();
        var grid = new DirectoryGridSettings(session, Get<UserSessionStore>(), preferenceService).Get(DirectoryGridKind.Members);
        await grid.LoadAsync();
        // Sorts by the second Members column, descending. Change starts a save by itself, so the
        // test waits until the save command stops running.
        grid.Change(grid.Value with { SortBy = DirectoryGridLayoutDto.Columns(DirectoryGridKind.Members)[1], SortDescending = true });
        await Until(() => !grid.SaveCommand.IsRunning);
        var placement = new WindowPlacementDto { Width = 1200, Height = 760, Left = 0.1, Top = 0.1, ScreenWidth = 1920, ScreenHeight = 1080 };
        Assert.True((await preferenceService.SaveWindowAsync(new() { OrganizationId = first.OrganizationId, Window = DesktopWindowKind.Workspace, Placement = placement })).Success);
        await preferences.LoadAsync();
        // Resetting window layouts clears the saved placement but leaves the grid layout and date
        // colours saved earlier, as the three checks below show.
        preferences.ResetWindowLayoutsCommand.Execute(null);
        await preferences.PendingSave;
        var saved = (await preferenceService.GetAsync(new() { OrganizationId = first.OrganizationId })).Data!;
        Assert.Empty(saved.WindowLayouts);
        Assert.True(saved.DirectoryGrids[DirectoryGridKind.Members].SortDescending);
        Assert.Equal("#D32F2F", saved.JobList.DateColours!.Light.Overdue);

        // Switching to the other organization loads its own preferences, which start from
        // JobLimits.DefaultDateOffsetDays.
        preferences.SelectedOrganization = session.Organizations.Single(o => o.OrganizationId != first.OrganizationId);
        await preferences.PendingLoad;
        Assert.Equal(JobLimits.DefaultDateOffsetDays, preferences.DefaultDateOffsetDays);
        // The only copy source is the first organization, so copying brings over its offset, print
        // setting and colours and saves them.
        preferences.CopySource = preferences.CopySources.Single();
        await preferences.CopyCommand.ExecuteAsync(null);
        Assert.Equal("Saved", preferences.Status);
        Assert.Equal(3, preferences.DefaultDateOffsetDays);
        Assert.True(preferences.PrintJobCard);
        Assert.Equal("#D32F2F", preferences.DateColours.Light.Overdue);
        preferences.Dispose();
    }

    [AvaloniaFact]
    public async Task Theme_cycles_and_persists_the_support_log_exports_and_reconnecting_restores_writing()
    {
        var theme = Get<IThemeService>();
        var original = theme.Mode;
        theme.SetMode(ThemeMode.Auto);
        // Cycling from Auto goes to Light, then Dark, and the mode is stored under "theme.mode".
        theme.CycleMode();
        Assert.Equal(ThemeVariant.Light, Application.Current!.RequestedThemeVariant);
        theme.CycleMode();
        Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
        Assert.Equal(ThemeMode.Dark, Get<JobTracker.Client.Core.Services.Abstractions.IPreferencesService>().Get("theme.mode", ThemeMode.Auto));
        // Puts back the mode found at the start, since the theme and the preference store are
        // shared.
        theme.SetMode(original);

        await SignUpAsync("Ada Lovelace");
        // The export starts with product, version and build, then lists commands with their
        // outcomes, such as the account details request made during sign-up.
        var report = Get<SupportLog>().Export(DesktopBuild.Version, DesktopBuild.Build);
        Assert.StartsWith($"JobTracker {DesktopBuild.Version} · build {DesktopBuild.Build}", report);
        Assert.Contains("Get My Account Details: Completed", report);
        var log = new SupportLogWindow(Get<SupportLog>());
        log.Show();
        // Its "Report saved." / "Could not save the report." feedback is shown in the window's status bar.
        Assert.Single(log.GetLogicalDescendants().OfType<ConnectionStatusBar>());
        log.Close();
        var about = new AboutWindow();
        about.Show();
        // The About window shows the build version in one of its text blocks.
        Assert.Contains(about.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text?.Contains(DesktopBuild.Version) == true);
        about.Close();

        var access = Get<ConnectionAccessState>();
        // Dropping the connection switches access to read-only.
        await Get<TELRATRONet.Base.Client.Services.ConnectionService>().DisconnectAsync();
        await Until(() => access.IsReadOnly);
        var settings = Get<AccountSettingsViewModel>();
        (settings.CurrentPassword, settings.NewPassword, settings.ConfirmPassword) = (Password, "Countess-1815", "Countess-1815");
        await settings.ChangePasswordCommand.ExecuteAsync(null);
        // While read-only, the password change is refused outright instead of being queued.
        Assert.Equal("Reconnect before changing your password. Nothing has been queued.", settings.PasswordErrorMessage);
        // Retrying reconnects and restores write access, and the same change then succeeds.
        await Get<SessionRecoveryService>().RetryAsync();
        await Until(() => access.CanWrite);
        await settings.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Equal("Password changed.", settings.PasswordStatusMessage);
    }

    [AvaloniaFact]
    public async Task An_invitation_link_given_at_start_is_joined_after_sign_in()
    {
        await SignUpWithOrganizationAsync("Ada Lovelace", "Analytical Engines");
        var organization = Get<OrganizationSessionStore>().Selected!;
        var invitee = NewEmail("charles");
        Assert.True((await Get<IOrganizationsClientService>().InviteMemberAsync(organization.OrganizationId, invitee, [])).Success);
        var link = Regex.Match(TestServer.Mail(invitee).Last(), @"jobtracker://invite\S+").Value;
        // The invitee needs an account to sign in with. Signing out leaves the link to be applied
        // at the next sign-in.
        await SignUpAsync("Charles Babbage", invitee);
        await Get<IAuthSessionService>().SignOutAsync();

        var pending = Get<PendingInviteState>();
        // The reference comes from the real link, so only the token differs in the refused
        // attempt.
        var reference = Regex.Match(link, "reference=([^&]+)").Groups[1].Value;
        // An over-long token (or a missing one) is ignored and the program starts normally.
        Activate("--verbose", $"jobtracker://invite?reference={reference}&token={new string('t', 129)}");
        Assert.False(pending.HasPending);
        // A well-formed link is kept as pending until a sign-in uses it.
        Activate(link);
        Assert.True(pending.HasPending);

        var window = OpenSignedOutWindow();
        var login = LoginOf(window)!;
        (login.Email, login.Password) = (invitee, Password);
        // Clicking the real Login button goes through the view's click handling rather than
        // calling the view model directly.
        window.GetLogicalDescendants().OfType<LoginView>().Single().FindControl<Button>("LoginButton")!
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // After sign-in the invitation is joined and its organization selected, and the pending
        // state is cleared.
        await Until(() => Get<OrganizationSessionStore>().Selected?.OrganizationId == organization.OrganizationId);
        Assert.False(pending.HasPending);
        Assert.Equal("Analytical Engines", Get<OrganizationSessionStore>().Selected!.Name);
        window.Close();
    }

    /// <summary>
    /// Calls the private static ApplyInvitationActivation by reflection. The arguments array is
    /// wrapped in [ ] so it reaches the method as its single string[] parameter instead of being
    /// spread into several arguments.
    /// </summary>
    private static void Activate(params string[] arguments) =>
        typeof(AppBootstrapper).GetMethod("ApplyInvitationActivation", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [arguments]);

    /// <summary>What a new process loses: the socket, the in-memory session and the stores (the token store and preferences stay).</summary>
    private static async Task RestartAsync()
    {
        Get<ConnectionAccessState>().EndSession();
        await Get<IConnectionService>().DisconnectAsync();
        Get<UserSessionStore>().Reset();
        Get<OrganizationSessionStore>().Reset();
    }

    private static MainWindow OpenSignedOutWindow()
    {
        // The gate is set signed out before the window is built, so the window starts on the
        // sign-in view.
        Get<AuthGateViewModel>().IsAuthenticated = false;
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Takes the last LoginView in the window's logical tree. It returns null while none exists or
    /// when its DataContext is not a LoginViewModel.
    /// </summary>
    private static LoginViewModel? LoginOf(Window window) =>
        window.GetLogicalDescendants().OfType<LoginView>().LastOrDefault()?.DataContext as LoginViewModel;

    private static async Task Until(Func<bool> condition)
    {
        // Checks the condition before each 50 ms pause and fails once 20000 ms of pauses have
        // passed, about 400 polls. Time spent inside the condition itself is not counted.
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 20000, "The condition was not met in time.");
            await Task.Delay(50);
        }
    }

    /// <summary>A second device of the same account: signed in over REST with its own socket open.</summary>
    private sealed class OtherDevice : IAsyncDisposable
    {
        private readonly ClientWebSocket _socket = new();
        private readonly HttpClient _http = new() { BaseAddress = new Uri(TestServer.BaseUrl) };

        /// <summary>
        /// Completed with null until SignInAsync replaces it with the receive loop.
        /// </summary>
        public Task<string?> Closed { get; private set; } = Task.FromResult<string?>(null);

        public static async Task<OtherDevice> SignInAsync(string email, string password)
        {
            var device = new OtherDevice();
            var reply = await device._http.PostAsJsonAsync("auth/login",
                new { subject = email, password, rememberMe = false, deviceId = Guid.NewGuid().ToString(), deviceName = "Second device" });
            var token = (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString();
            device._http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            device._socket.Options.SetRequestHeader("Authorization", $"Bearer {token}");
            await device._socket.ConnectAsync(new Uri(TestServer.BaseUrl.Replace("https://", "wss://") + "ws/"), default);
            device.Closed = device.ReceiveUntilClosedAsync();
            return device;
        }

        public Task<HttpResponseMessage> ChangePasswordAsync(string current, string next) =>
            _http.PostAsJsonAsync("auth/change-password", new { currentPassword = current, newPassword = next });

        private async Task<string?> ReceiveUntilClosedAsync()
        {
            var buffer = new byte[64 * 1024];
            // Discards every data message until a close frame arrives; messages larger than the 64
            // KiB buffer simply take several receives.
            while ((await _socket.ReceiveAsync(buffer, default)).MessageType != WebSocketMessageType.Close) { }
            // The close description holds the server's reason, which the tests compare with
            // DeviceSessionCloseReasons.
            return _socket.CloseStatusDescription;
        }

        public ValueTask DisposeAsync()
        {
            // Aborts without a close handshake, so disposal does not wait on the server.
            _socket.Abort();
            _socket.Dispose();
            _http.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
