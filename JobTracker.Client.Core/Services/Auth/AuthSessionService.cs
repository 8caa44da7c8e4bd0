/*
 * Ties JWT sign-in, refresh and logout to the authenticated connection and the local account and
 * organization session stores. After a successful login, email verification or restore, the
 * session setup connects, initializes both stores, marks subscriptions ready and starts
 * organization event listening. It then asks the access state to start the session for the
 * generation captured before initialization. Any failure runs a teardown that ends the session,
 * disconnects and clears the remembered identity. A connection handler, attached once, performs
 * the same local teardown when the server closes for an authentication-ended reason, then raises
 * SessionEnded. The class also hands the current token to the transport.
 */
using CyvaTia.Networking.JwtRestClient.Interfaces;
using CyvaTia.Networking.JwtRestClient.Models;
using TELRATRONet.Base.Client.Enums;
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Client.Models;
using JobTracker.Client.Core.Services.Abstractions;
using JobTracker.Client.Core.Services.Auth.Interfaces;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Organizations;
using JobTracker.Client.Core.Services.Subscriptions.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Security;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Client.Core.Services.Auth;

/// <summary>
/// Coordinates the JWT identity with the authenticated connection
/// and exposes the access token to the transport.
/// </summary>
public sealed class AuthSessionService(
    IJwtRestClient jwt,
    IServiceProvider services,
    IServerEndpointService endpoints,
    IPreferencesService preferences
) : IAuthSessionService, IAccessTokenProvider
{
    /// <summary>
    /// Preference key for the remember-me flag; TryRestoreSessionAsync only attempts a refresh when
    /// this flag is true.
    /// </summary>
    private const string RememberMeKey = "auth.remember_me";

    /// <summary>
    /// Stays 0 until the state handler is attached, then becomes 1; Interlocked keeps concurrent
    /// session setups from attaching the handler twice.
    /// </summary>
    private int _connectionMonitoringStarted;

    /// <summary>
    /// These properties resolve the service from the provider on each access rather than holding
    /// constructor-injected instances.
    /// </summary>
    private IConnectionService Connection => services.GetRequiredService<IConnectionService>();
    private ConnectionAccessState Access => services.GetRequiredService<ConnectionAccessState>();
    private UserSessionStore SessionStore => services.GetRequiredService<UserSessionStore>();
    private OrganizationSessionStore OrganizationSession => services.GetRequiredService<OrganizationSessionStore>();
    private ISubscriptionClientService Subscriptions => services.GetRequiredService<ISubscriptionClientService>();

    private OrganizationContextSubscriptionService OrganizationContextEvents =>
        services.GetRequiredService<OrganizationContextSubscriptionService>();

    public bool IsRememberMeEnabled =>
        preferences.Get(RememberMeKey, false);

    public event Action<string>? SessionEnded;

    public async Task<AuthResult> SignInAsync(string email, string password, bool rememberMe)
    {
        var result = await jwt.LoginAsync(email, password, rememberMe);

        if (!result.IsAuthenticated)
        {
            return result;
        }

        // The flag is stored only after authentication succeeds; if session setup then fails,
        // ClearFailedSessionAsync resets it to false.
        preferences.Set(RememberMeKey, rememberMe);

        if (!await EstablishSessionAsync())
        {
            await ClearFailedSessionAsync();
            return AuthResult.Fail("Signed in, but your workspace could not be loaded. Please try again.");
        }

        return result;
    }

    public async Task<bool> TryRestoreSessionAsync()
    {
        if (!IsRememberMeEnabled)
        {
            return false;
        }

        // A restore needs both a successful refresh and a non-null token; otherwise local
        // authentication is cleared so stale credentials are not kept.
        if (!(await jwt.RefreshAsync()).IsSuccess || jwt.JwtToken is null)
        {
            await jwt.ClearLocalAuthenticationAsync();
            return false;
        }

        var established = await EstablishSessionAsync();
        if (!established)
        {
            await ClearFailedSessionAsync();
        }

        return established;
    }

    public async Task SignOutAsync()
    {
        // The access state ends the session before the server logout and disconnect, so no later
        // work runs under the old session.
        await DeactivateLiveUpdatesAsync();

        try
        {
            await jwt.LogoutAsync();
        }
        catch
        {
            // Local session cleanup is authoritative even if the server could
            // not be reached for the HTTP logout ceremony.
        }

        try
        {
            await Connection.DisconnectAsync();
        }
        catch
        {
            // Disconnect failures should not keep the user locally signed in.
        }

        // Local state is reset whether or not the logout and disconnect above succeeded.
        preferences.Set(RememberMeKey, false);
        SessionStore.Reset();
        OrganizationSession.Reset();
    }

    /// <summary>
    /// Changes the signed-in account's password.
    /// </summary>
    public async Task<(bool IsSuccess, string Reason)> ChangePasswordAsync(
        string currentPassword,
        string newPassword)
    {
        // When the access state cannot write, the method returns without contacting the server.
        if (!Access.CanWrite)
        {
            return (false, "Reconnect before changing your password. Nothing has been queued.");
        }

        // The request scope is disposed when the method exits. If its token is cancelled during
        // the call, the next check throws OperationCanceledException instead of reporting the
        // result.
        using var request = Access.BeginRequest(true);
        var result = await jwt.ChangePasswordAsync(
            currentPassword,
            newPassword,
            request.Token);
        request.Token.ThrowIfCancellationRequested();

        return (result.IsSuccess, result.Message);
    }

    public Task<AuthResult> RegisterAsync(
        string displayName,
        string email,
        string password)
    {
        // The email is sent again inside the extra registration data, alongside the display name.
        var data = new Dictionary<string, string>
        {
            ["email"] = email,
            ["displayName"] = displayName
        };

        return jwt.RegisterAsync(email, password, data);
    }

    public async Task<AuthResult> VerifyEmailAsync(
        string ticket,
        string code)
    {
        var result = await jwt.VerifyEmailAsync(ticket, code);

        if (!result.IsAuthenticated)
        {
            return result;
        }

        // Verification always turns remember-me on, unlike sign-in, where the caller chooses.
        preferences.Set(RememberMeKey, true);

        if (!await EstablishSessionAsync())
        {
            await ClearFailedSessionAsync();
            return AuthResult.Fail("Verified, but your workspace could not be loaded. Please sign in again.");
        }

        return result;
    }

    public Task<AuthResult> ResendEmailVerificationAsync(
        string ticket)
    {
        return jwt.ResendEmailVerificationAsync(ticket);
    }

    public Task<AuthResult> CancelRegistrationAsync(
        string ticket)
    {
        return jwt.CancelRegistrationAsync(ticket);
    }

    public Task<PasswordRecoveryResult>
        RequestPasswordRecoveryAsync(
            string email
        )
    {
        return jwt.RequestPasswordRecoveryAsync(
            email
        );
    }

    public Task<PasswordRecoveryResult>
        VerifyPasswordResetCodeAsync(
            string email,
            string code
        )
    {
        return jwt.VerifyPasswordResetCodeAsync(
            email,
            code
        );
    }

    public Task<PasswordRecoveryResult>
        ResetPasswordAsync(
            string resetTicket,
            string newPassword
        )
    {
        return jwt.ResetPasswordAsync(
            resetTicket,
            newPassword
        );
    }

    /// <summary>
    /// With forceRefresh, a refresh is attempted and any exception is swallowed. The method then
    /// returns whatever token the JWT client holds, which may be the old token or null.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(
        bool forceRefresh,
        CancellationToken cancellationToken = default)
    {
        if (forceRefresh)
        {
            try
            {
                await jwt.RefreshAsync(cancellationToken);
            }
            catch
            {
                // The next request will surface unauthenticated through its own
                // response/error path; this provider is read-only and must not
                // throw into the transport's header construction path.
            }
        }

        return jwt.JwtToken;
    }

    private async Task<bool> EstablishSessionAsync()
    {
        // The handler is attached before connecting, so an authentication-ended close during setup
        // still triggers cleanup.
        EnsureConnectionMonitoring();

        await Connection.ConnectAsync(
            new Uri(endpoints.WsUrl));

        // ConnectAsync can return without a live connection, so the state is checked before any
        // store initialization.
        if (!Connection.IsConnected)
        {
            return false;
        }

        // The generation is read before the awaited initialization. StartSession receives that
        // earlier value, and its boolean becomes the overall result.
        var generation = Access.Generation;
        // Short-circuits, so organization initialization runs only after the account store
        // initializes successfully.
        if (!await SessionStore.InitializeAsync()
            ||
            !await OrganizationSession.InitializeAsync()
        )
        {
            return false;
        }

        await Subscriptions.SetSessionReadyAsync(true, false);
        // AccountId is read here because the account store has initialized by this point.
        await OrganizationContextEvents.StartAsync(SessionStore.AccountId);
        return Access.StartSession(generation);
    }

    /// <summary>
    /// Unlike sign-out, this teardown clears local authentication instead of calling the server
    /// logout.
    /// </summary>
    private async Task ClearFailedSessionAsync()
    {
        await DeactivateLiveUpdatesAsync();

        try
        {
            await Connection.DisconnectAsync();
        }
        catch
        {
            // A rejected account initialization should still leave the UI in a
            // clean unauthenticated state.
        }

        await jwt.ClearLocalAuthenticationAsync();
        preferences.Set(RememberMeKey, false);
        SessionStore.Reset();
        OrganizationSession.Reset();
    }

    private void EnsureConnectionMonitoring()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and attaches the
        // handler.
        if (Interlocked.Exchange(ref _connectionMonitoringStarted, 1) != 0)
        {
            return;
        }

        Connection.StateChanged += OnConnectionStateChangedAsync;
    }

    private async Task OnConnectionStateChangedAsync(
        ConnectionStateChanged change,
        CancellationToken cancellationToken)
    {
        // Only a disconnect whose reason counts as authentication-ended triggers cleanup; other
        // disconnects return immediately.
        if (change.Current != ConnectionState.Disconnected
            ||
            !DeviceSessionCloseReasons.IsAuthenticationEnded(change.Reason))
        {
            return;
        }

        try
        {
            // An explicit disconnect is issued even though the state is already Disconnected.
            await Connection.DisconnectAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // The close reason has already been observed; final local cleanup
            // remains authoritative if the transport disconnect also races.
        }

        await DeactivateLiveUpdatesAsync(cancellationToken)
            .ConfigureAwait(false);

        try
        {
            await jwt.ClearLocalAuthenticationAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Clearing remembered identity must not turn an authoritative
            // server-initiated end into a different exception path.
        }

        preferences.Set(RememberMeKey, false);
        SessionStore.Reset();
        OrganizationSession.Reset();
        // Raised last, after all local state has been reset, with the server's close reason.
        SessionEnded?.Invoke(change.Reason);
    }

    private async Task DeactivateLiveUpdatesAsync(
        CancellationToken cancellationToken = default)
    {
        // The session ends synchronously before any await, so it is already over even if the steps
        // below fail or are cancelled.
        Access.EndSession();

        try
        {
            await OrganizationContextEvents
                .StopAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // The local generation has already become unauthorized; stale
            // inbound events remain harmless after that transition.
        }

        try
        {
            // Uses the opposite flag values from the call made during session setup.
            await Subscriptions
                .SetSessionReadyAsync(
                    false,
                    true,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Sign-out/cancellation must still pass through this cleanup path.
        }
    }
}
