/*
 * Adds JWT session handling on top of an inner REST client. Login, registration and email
 * verification post to configured endpoints, and ApplyAuthenticationResponseAsync turns each
 * answer into an AuthResult: a failure, a pending email-verification continuation, or a session. A
 * session keeps the access token in memory and in the auth header, and saves the refresh token,
 * subject, remember-me flag and device identity through the token store. RefreshAsync rebuilds the
 * session from that stored record. The generic HTTP methods replay a request once after a refresh
 * when a 401 arrives. InitializeAsync restores only the stored fields, so the access token stays
 * empty until a refresh or login succeeds.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CyvaTia.Networking.JwtRestClient.Enums;
using CyvaTia.Networking.JwtRestClient.Interfaces;
using CyvaTia.Networking.JwtRestClient.Models;
using CyvaTia.Networking.JwtRestClient.Storage;
using CyvaTia.Networking.RestClient.Interfaces;
using CyvaTia.Networking.RestClient.Models;

namespace CyvaTia.Networking.JwtRestClient;

public sealed partial class JwtRestClient : IJwtRestClient
{
    /// <summary>
    /// Every HTTP call goes through this client. It also holds the auth header that SetAuthHeader
    /// writes and LogoutInternalAsync blanks.
    /// </summary>
    private readonly IRestClient _inner;
    /// <summary>
    /// RefreshAsync reads the session from here and not from the in-memory properties, so only what
    /// is saved here decides whether a refresh can run.
    /// </summary>
    private readonly ITokenStore _store;
    private readonly JwtRestConfig _config;
    /// <summary>
    /// Optional. When it is null, EnsureDeviceIdentityAsync does nothing, and DeviceId and
    /// DeviceName keep whatever was loaded, or stay null.
    /// </summary>
    private readonly IDeviceIdentityProvider? _deviceIdentity;

    /// <summary>
    /// Subject remembered when a login or registration answer asks for email verification.
    /// VerifyEmailAsync and ResendEmailVerificationAsync fail without a request while it is blank,
    /// and ClearContinuationState resets it.
    /// </summary>
    private string? _continuationSubject;
    /// <summary>
    /// The remember-me flag of the request that started verification. It is sent again with the
    /// code and used when the verified session is saved.
    /// </summary>
    private bool _continuationRememberMe;

    public JwtRestClient(
        CyvaTia.Networking.RestClient.Interfaces.IRestClient inner,
        JwtRestConfig? config = null,
        ITokenStore? store = null,
        IDeviceIdentityProvider? deviceIdentity = null)
    {
        _inner = inner;
        // Without arguments the client uses the default config and its own new MemoryTokenStore
        // instance.
        _config = config ?? JwtRestConfig.Default;
        _store = store ?? new MemoryTokenStore();
        _deviceIdentity = deviceIdentity;
    }

    /// <summary>
    /// Held in memory only and never written to the store. After InitializeAsync it stays null
    /// until a login, verification or refresh succeeds.
    /// </summary>
    public string? JwtToken { get; private set; }

    public string? RefreshToken { get; private set; }

    public Uri? BaseAddress => _inner.BaseAddress;

    public string? Subject { get; private set; }

    public bool IsInitialized => _inner.IsInitialized;

    /// <summary>
    /// Nullable so that no session (null) can be told apart from a session without remember-me
    /// (false).
    /// </summary>
    public bool? RememberMe { get; private set; }

    public string? DeviceId { get; private set; }

    public string? DeviceName { get; private set; }


    /// <summary>
    /// Restores state from the store without contacting the server. With nothing stored, it only
    /// obtains the device identity. A stored session that lacks a device id gets one from the
    /// provider, and the record is rewritten, so later refresh and logout bodies carry it.
    /// </summary>
    public async Task InitializeAsync(CancellationToken token = default)
    {
        var stored = await _store.LoadAsync(token).ConfigureAwait(false);

        if (stored == null)
        {
            await EnsureDeviceIdentityAsync(token).ConfigureAwait(false);
            return;
        }

        Subject = stored.Subject;
        RefreshToken = stored.RefreshToken;
        RememberMe = stored.RememberMe;
        DeviceId = stored.DeviceId;
        DeviceName = stored.DeviceName;

        if (_deviceIdentity != null && string.IsNullOrWhiteSpace(DeviceId))
        {
            await EnsureDeviceIdentityAsync(token).ConfigureAwait(false);

            // A null subject or refresh token is saved as an empty string, which RefreshAsync
            // later rejects as an invalid session.
            var repaired = new StoredToken
            {
                Subject = Subject ?? string.Empty,
                RefreshToken = RefreshToken ?? string.Empty,
                RefreshTokenExpiresAt = stored.RefreshTokenExpiresAt,
                RememberMe = RememberMe ?? false,
                DeviceId = DeviceId,
                DeviceName = DeviceName
            };

            await _store.SaveAsync(repaired, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fills DeviceId and DeviceName only when they are blank, so values loaded from the store win
    /// over the provider's.
    /// </summary>
    private async Task EnsureDeviceIdentityAsync(CancellationToken token)
    {
        if (_deviceIdentity == null)
            return;

        if (string.IsNullOrWhiteSpace(DeviceId))
            DeviceId = await _deviceIdentity.GetOrCreateDeviceIdAsync(token).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(DeviceName))
            DeviceName = await _deviceIdentity.GetDeviceNameAsync(token).ConfigureAwait(false);
    }

    public async Task<AuthResult> LoginAsync(
        string subject,
        string password,
        bool rememberMe = false,
        CancellationToken cancellationToken = default)
    {
        // A new login drops any pending verification, so a later VerifyEmailAsync cannot finish
        // under an earlier subject.
        ClearContinuationState();
        await EnsureDeviceIdentityAsync(cancellationToken).ConfigureAwait(false);

        // The device fields may be null when no provider is configured and none were loaded.
        var loginBody = new
        {
            subject,
            password,
            rememberMe,
            deviceId = DeviceId,
            deviceName = DeviceName
        };

        var resp = await _inner
            .PostAsync<LoginResponse>(_config.LoginEndpoint, loginBody, cancellationToken)
            .ConfigureAwait(false);

        // The same handling serves RegisterAsync and VerifyEmailAsync, so all three end in a
        // session, a continuation or a failure.
        return await ApplyAuthenticationResponseAsync(resp, subject, rememberMe, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<AuthResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var stored = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);

        if (stored == null)
            return AuthResult.Fail("Your session has expired. Please log in again.");

        // Expiry is checked only when the store recorded one; a null expiry skips this test. An
        // expiry equal to the current time already counts as expired.
        if (stored.RefreshTokenExpiresAt is { } expiresAt && expiresAt <= DateTime.UtcNow)
            return AuthResult.Fail("Your login session has expired. Please sign in again.");

        if (string.IsNullOrWhiteSpace(stored.Subject))
            return AuthResult.Fail("Your session is invalid. Please log in again.");

        if (string.IsNullOrWhiteSpace(stored.RefreshToken))
            return AuthResult.Fail("Your session is invalid. Please log in again.");

        // Device identity is taken from the stored record first; only the blank values are then
        // filled from the provider.
        DeviceId = stored.DeviceId;
        DeviceName = stored.DeviceName;

        await EnsureDeviceIdentityAsync(cancellationToken).ConfigureAwait(false);

        var body = new
        {
            subject = stored.Subject,
            refreshToken = stored.RefreshToken,
            rememberMe = stored.RememberMe,
            deviceId = DeviceId,
            deviceName = DeviceName
        };

        var res = await _inner.PostAsync<LoginResponse>(
            _config.RefreshEndpoint,
            body,
            cancellationToken).ConfigureAwait(false);

        // With no parsed body, the raw response text becomes the failure message as it is.
        if (res.Data == null)
            return AuthResult.Fail(res.RawContent);

        if (!res.IsSuccess)
            return AuthResult.Fail(res.Data.Message);

        // A refresh answer must carry both tokens. An answer holding a continuation instead of
        // tokens fails here, because this path does not go through
        // ApplyAuthenticationResponseAsync.
        if (string.IsNullOrWhiteSpace(res.Data.Jwt) || string.IsNullOrWhiteSpace(res.Data.Refresh))
            return AuthResult.Fail("The Server returned an invalid session.");

        JwtToken = res.Data.Jwt;
        RefreshToken = res.Data.Refresh;
        Subject = stored.Subject;
        RememberMe = stored.RememberMe;

        SetAuthHeader(JwtToken);

        // The record is rebuilt with the refresh token and expiry from this answer, replacing the
        // one loaded above.
        stored = new StoredToken
        {
            Subject = Subject,
            RefreshToken = RefreshToken,
            RefreshTokenExpiresAt = res.Data.RefreshExpiresAt,
            RememberMe = RememberMe ?? false,
            DeviceId = DeviceId,
            DeviceName = DeviceName
        };

        await _store.SaveAsync(stored, cancellationToken).ConfigureAwait(false);

        return AuthResult.Authenticated(res.Data.Message);
    }

    public async Task<AuthResult> RegisterAsync(
        string subject,
        string password,
        Dictionary<string, string> fields,
        CancellationToken token = default)
    {
        ClearContinuationState();
        await EnsureDeviceIdentityAsync(token).ConfigureAwait(false);

        // Copying leaves the caller's dictionary untouched, and a null dictionary becomes empty.
        fields = fields == null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(fields);

        // These keys overwrite any entries of the same name the caller supplied.
        fields["subject"] = subject;
        fields["password"] = password;

        // Device keys are added only when they are non-blank, so the server sees no empty device
        // fields.
        if (!string.IsNullOrWhiteSpace(DeviceId))
            fields["DeviceId"] = DeviceId!;

        if (!string.IsNullOrWhiteSpace(DeviceName))
            fields["DeviceName"] = DeviceName!;

        var response = await _inner
            .PostAsync<LoginResponse>(_config.RegisterEndpoint, fields, token)
            .ConfigureAwait(false);

        // Registration always passes remember-me as false, so its session, or a continuation that
        // starts from it, is saved without remember-me.
        return await ApplyAuthenticationResponseAsync(response, subject, false, token)
            .ConfigureAwait(false);
    }

    public async Task<AuthResult> VerifyEmailAsync(
        string ticket,
        string code,
        CancellationToken token = default)
    {
        // The continuation subject exists only if an earlier call on this instance received a
        // continuation. After a restart, a logout or a fresh login, the check fails without a
        // request.
        if (string.IsNullOrWhiteSpace(ticket) ||
            string.IsNullOrWhiteSpace(code) ||
            string.IsNullOrWhiteSpace(_continuationSubject))
        {
            return AuthResult.Fail("Email verification has expired. Please sign in again.");
        }

        await EnsureDeviceIdentityAsync(token).ConfigureAwait(false);

        var body = new
        {
            ticket,
            code,
            rememberMe = _continuationRememberMe,
            deviceId = DeviceId,
            deviceName = DeviceName
        };

        var response = await _inner.PostAsync<LoginResponse>(
                _config.VerifyEmailEndpoint,
                body,
                token)
            .ConfigureAwait(false);

        // If this succeeds, the continuation is cleared and the session is saved under the
        // remembered subject. The server may also answer with another continuation.
        return await ApplyAuthenticationResponseAsync(
                response,
                _continuationSubject!,
                _continuationRememberMe,
                token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Leaves the continuation state unchanged. It returns the continuation in the server's answer,
    /// whose ticket the caller uses for VerifyEmailAsync.
    /// </summary>
    public async Task<AuthResult> ResendEmailVerificationAsync(
        string ticket,
        CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(ticket) || string.IsNullOrWhiteSpace(_continuationSubject))
            return AuthResult.Fail("Email verification has expired. Please sign in again.");

        var response = await _inner.PostAsync<LoginResponse>(
                _config.ResendEmailVerificationEndpoint,
                new { ticket },
                token)
            .ConfigureAwait(false);

        if (response.Data == null)
            return AuthResult.Fail(SafeResponseMessage(response.RawContent));

        if (!response.IsSuccess)
            return AuthResult.Fail(SafeResponseMessage(response.Data.Message));

        // The null test is still needed because TryGetContinuation hands out the continuation even
        // when it returns false.
        if (!TryGetContinuation(response.Data, out var continuation) || continuation == null)
            return AuthResult.Fail("Email verification could not be continued.");

        return AuthResult.ContinueEmailVerification(continuation, response.Data.Message);
    }

    public async Task<AuthResult> CancelRegistrationAsync(
        string ticket,
        CancellationToken token = default)
    {
        // Unlike verification, cancelling needs only the ticket, not a remembered subject.
        if (string.IsNullOrWhiteSpace(ticket))
            return AuthResult.Fail("Email verification has expired. Please sign in again.");

        var response = await _inner.PostAsync<LogoutResponse>(
                _config.CancelRegistrationEndpoint,
                new { ticket },
                token)
            .ConfigureAwait(false);

        if (response.Data == null)
            return AuthResult.Fail(SafeResponseMessage(response.RawContent));

        // Both the HTTP status and the body's Success flag must report success.
        if (!response.IsSuccess || !response.Data.Success)
            return AuthResult.Fail(SafeResponseMessage(response.Data.Message));

        // A confirmed cancellation wipes every local session value, including the store.
        await LogoutInternalAsync().ConfigureAwait(false);
        return AuthResult.Ok(response.Data.Message);
    }

    public async Task<AuthResult> LogoutAsync(CancellationToken token = default)
    {
        // Both values are restored by InitializeAsync, so logout works after a restart even though
        // no access token is loaded yet.
        if (string.IsNullOrWhiteSpace(Subject))
            return AuthResult.Fail("Logout failed. Please try again.");


        if (string.IsNullOrWhiteSpace(RefreshToken))
            return AuthResult.Fail("Logout failed. Please try again.");

        await EnsureDeviceIdentityAsync(token).ConfigureAwait(false);

        var body = new
        {
            subject = Subject,
            refreshToken = RefreshToken,
            deviceId = DeviceId
        };

        var res = await _inner.PostAsync<LogoutResponse>(_config.LogoutEndpoint, body, token)
            .ConfigureAwait(false);

        if (res.Data == null)
            return AuthResult.Fail(res.RawContent);
        
        // If the server does not confirm, the local session, header and store are left as they
        // were.
        if (!res.IsSuccess || !res.Data.Success)
            return AuthResult.Fail(res.Data.Message);

        // Local state is cleared only after the server confirmed the logout.
        await LogoutInternalAsync().ConfigureAwait(false);

        return AuthResult.Ok(res.Data.Message);
    }

    /// <summary>
    /// Can end any session, given its subject and refresh token.
    /// </summary>
    public async Task<AuthResult> RevokeAsync(string subject, string refreshToken,
        CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(refreshToken))
            return AuthResult.Fail("Unable to revoke session.");

        await EnsureDeviceIdentityAsync(token).ConfigureAwait(false);

        var body = new
        {
            subject,
            refreshToken,
            deviceId = DeviceId
        };

        var res = await _inner.PostAsync<RevokeResponse>(_config.RevokeEndpoint, body, token)
            .ConfigureAwait(false);

        if (res.Data == null)
            return AuthResult.Fail(res.RawContent);
        
        if (!res.IsSuccess || !res.Data.Success)
            return AuthResult.Fail(res.Data.Message);
        
        // Local state is cleared only when the revoked pair equals this client's current pair;
        // revoking another device's token leaves this client signed in.
        if (Subject == subject && RefreshToken == refreshToken)
            await LogoutInternalAsync().ConfigureAwait(false);

        return AuthResult.Ok(res.Data.Message);
    }

    public async Task<AuthResult> RevokeSelfAsync(CancellationToken token = default)
    {
        // Checked here as well, so the non-null values passed on come from the current session.
        if (string.IsNullOrWhiteSpace(Subject) || string.IsNullOrWhiteSpace(RefreshToken))
            return AuthResult.Fail("Unable to revoke session.");

        return await RevokeAsync(Subject, RefreshToken, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Requires a subject, not an access token.
    /// </summary>
    public async Task<AuthResult> ChangePasswordAsync(string currentPassword, string newPassword,
        CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(Subject))
            return AuthResult.Fail("You must be logged in to change your password.");

        var payload = new
        {
            currentPassword,
            newPassword
        };

        var res = await _inner.PostAsync<LogoutResponse>(_config.ChangePasswordEndpoint, payload, token)
            .ConfigureAwait(false);

        // After a 401, and if auto-refresh is on, it refreshes and sends the same payload once
        // more. If the refresh fails, the original 401 response goes on to the checks below.
        if (res.StatusCode == HttpStatusCode.Unauthorized && _config.AutoRefreshOn401)
        {
            var refresh = await RefreshAsync(token).ConfigureAwait(false);

            if (refresh.IsSuccess)
                res = await _inner.PostAsync<LogoutResponse>(_config.ChangePasswordEndpoint, payload, token)
                    .ConfigureAwait(false);
        }

        // When there is no parsed body and no raw text either, a fixed message is returned.
        if (res.Data == null)
            return AuthResult.Fail(res.RawContent ?? "Unknown Error");

        if (!res.IsSuccess || !res.Data.Success)
            return AuthResult.Fail(res.Data.Message);

        return AuthResult.Ok(res.Data.Message);
    }

    /// <summary>
    /// The three recovery calls validate their input locally, post once, and share one mapper for
    /// the result. None of them reads or changes the session state.
    /// </summary>
    public async Task<PasswordRecoveryResult> RequestPasswordRecoveryAsync(
        string identity,
        CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(identity))
            return PasswordRecoveryResult.Rejected("Enter the email address for your account.");

        var response = await _inner.PostAsync<PasswordRecoveryResponse>(
            _config.ForgotPasswordEndpoint,
            new { identity },
            token).ConfigureAwait(false);

        return MapPasswordRecoveryResponse(response);
    }

    public async Task<PasswordRecoveryResult> VerifyPasswordResetCodeAsync(
        string identity,
        string code,
        CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(identity) || string.IsNullOrWhiteSpace(code))
            return PasswordRecoveryResult.Rejected("That recovery code is invalid or expired.");

        var response = await _inner.PostAsync<PasswordRecoveryResponse>(
            _config.VerifyPasswordResetCodeEndpoint,
            new { identity, code },
            token).ConfigureAwait(false);

        return MapPasswordRecoveryResponse(response);
    }

    public async Task<PasswordRecoveryResult> ResetPasswordAsync(
        string resetTicket,
        string newPassword,
        CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(resetTicket) || string.IsNullOrWhiteSpace(newPassword))
            return PasswordRecoveryResult.Rejected("Password recovery has expired. Start again.");

        var response = await _inner.PostAsync<PasswordRecoveryResponse>(
            _config.ResetPasswordEndpoint,
            new { resetTicket, newPassword },
            token).ConfigureAwait(false);

        return MapPasswordRecoveryResponse(response);
    }

    /// <summary>
    /// Wipes the local session without telling the server.
    /// </summary>
    public Task ClearLocalAuthenticationAsync(CancellationToken token = default) =>
        LogoutInternalAsync(token);

    /// <summary>
    /// Clears tokens, subject, remember-me and the continuation, blanks the auth header and clears
    /// the store. DeviceId and DeviceName are kept, so the next login reuses them.
    /// </summary>
    private async Task LogoutInternalAsync(CancellationToken token = default)
    {
        JwtToken = null;
        RefreshToken = null;
        Subject = null;
        RememberMe = null;
        ClearContinuationState();

        _inner.SetHeader(_config.AuthHeaderKey, string.Empty);

        await _store.ClearAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks run in order: no body, then an error status, then a continuation, then missing
    /// tokens. Only an answer that passes all of them becomes a saved session.
    /// </summary>
    private async Task<AuthResult> ApplyAuthenticationResponseAsync(
        RestResponse<LoginResponse> response,
        string subject,
        bool rememberMe,
        CancellationToken cancellationToken)
    {
        if (response.Data == null)
            return AuthResult.Fail(SafeResponseMessage(response.RawContent));

        if (!response.IsSuccess)
            return AuthResult.Fail(SafeResponseMessage(response.Data.Message));

        if (TryGetContinuation(response.Data, out var continuation) && continuation != null)
        {
            // This must run before the two assignments below. LogoutInternalAsync calls
            // ClearContinuationState, so reversing the order would erase the subject just
            // recorded. It also discards any earlier session and stored record.
            await LogoutInternalAsync().ConfigureAwait(false);

            _continuationSubject = subject;
            _continuationRememberMe = rememberMe;

            return AuthResult.ContinueEmailVerification(
                continuation,
                response.Data.Message);
        }

        if (string.IsNullOrWhiteSpace(response.Data.Jwt) ||
            string.IsNullOrWhiteSpace(response.Data.Refresh))
        {
            return AuthResult.Fail("The Server returned an invalid session.");
        }

        Subject = subject;
        JwtToken = response.Data.Jwt;
        RefreshToken = response.Data.Refresh;
        RememberMe = rememberMe;

        // A completed session ends any pending verification.
        ClearContinuationState();
        SetAuthHeader(JwtToken);

        // Uses the rememberMe argument. For verification, that is the flag from the request that
        // began it.
        var storedToken = new StoredToken
        {
            Subject = Subject,
            RefreshToken = RefreshToken,
            RefreshTokenExpiresAt = response.Data.RefreshExpiresAt,
            RememberMe = rememberMe,
            DeviceId = DeviceId,
            DeviceName = DeviceName
        };

        await _store.SaveAsync(storedToken, cancellationToken).ConfigureAwait(false);

        return AuthResult.Authenticated(response.Data.Message);
    }

    private void ClearContinuationState()
    {
        _continuationSubject = null;
        _continuationRememberMe = false;
    }

    /// <summary>
    /// All five conditions must hold: both kinds must be EmailVerificationRequired, and the ticket
    /// and masked destination must be non-empty. The continuation is assigned whatever the outcome.
    /// </summary>
    private static bool TryGetContinuation(
        LoginResponse response,
        out AuthContinuation? continuation)
    {
        continuation = response.Continuation;

        return
            response.Kind == AuthOutcomeKind.EmailVerificationRequired &&
            continuation != null &&
            continuation.Kind == AuthOutcomeKind.EmailVerificationRequired &&
            !string.IsNullOrEmpty(continuation.Ticket) &&
            !string.IsNullOrEmpty(continuation.MaskedDestination);
    }

    /// <summary>
    /// Replaces a null or blank server message with a generic one, so failures always carry text.
    /// </summary>
    private static string SafeResponseMessage(string? message)
    {
        return string.IsNullOrWhiteSpace(message)
            ? "The request could not be completed."
            : message;
    }

    /// <summary>
    /// A missing or unreadable token counts as expired. The skew moves the cutoff forward. Example:
    /// with exp 30 seconds ahead and a skew of 60 seconds, the comparison is exp &lt;= now + 60s,
    /// so it returns true.
    /// </summary>
    public bool IsJwtExpired(TimeSpan? skew = null)
    {
        var jwt = JwtToken;
        if (string.IsNullOrWhiteSpace(jwt))
            return true;

        var exp = TryGetJwtExpiryUtc(jwt);
        if (exp == null)
            return true;

        var effectiveSkew = skew ?? TimeSpan.Zero;
        return exp.Value <= DateTimeOffset.UtcNow.Add(effectiveSkew);
    }

    /// <summary>
    /// The same test as IsJwtExpired with a required skew. For example, a 120-second skew reports
    /// true for any token with under two minutes left.
    /// </summary>
    public bool IsJwtExpiringSoon(TimeSpan skew)
    {
        return IsJwtExpired(skew);
    }


    // ---------------------------
    // IRestClient pass-through
    // ---------------------------
    public void SetBaseAddress(Uri baseAddress) => _inner.SetBaseAddress(baseAddress);

    /// <summary>
    /// The generic verbs go through SendWithAutoRefresh; OptionsAsync alone calls the inner client
    /// directly, with no retry.
    /// </summary>
    public Task<RestResponse<T>> GetAsync<T>(string path, CancellationToken token = default) =>
        SendWithAutoRefresh<T>(() => _inner.GetAsync<T>(path, token));

    public Task<RestResponse<T>> PostAsync<T>(string path, object? body = null,
        CancellationToken token = default) =>
        SendWithAutoRefresh<T>(() => _inner.PostAsync<T>(path, body, token));

    public Task<RestResponse<T>> PutAsync<T>(string path, object? body = null,
        CancellationToken token = default) =>
        SendWithAutoRefresh<T>(() => _inner.PutAsync<T>(path, body, token));

    public Task<RestResponse<T>> PatchAsync<T>(string path, object? body = null,
        CancellationToken token = default) =>
        SendWithAutoRefresh<T>(() => _inner.PatchAsync<T>(path, body, token));

    public Task<RestResponse<T>> DeleteAsync<T>(string path, object? body = null,
        CancellationToken token = default) =>
        SendWithAutoRefresh<T>(() => _inner.DeleteAsync<T>(path, body, token));

    public Task<RestResponse<string>> OptionsAsync(string path, CancellationToken token = default) =>
        _inner.OptionsAsync(path, token);

    /// <summary>
    /// Sends once. After a 401 with auto-refresh on, it runs RefreshAsync and invokes the delegate
    /// a second time, which sends the request again with the new header. A second 401 is returned
    /// as it is, so it never loops. The refresh itself runs without the caller's cancellation
    /// token.
    /// </summary>
    private async Task<RestResponse<T>> SendWithAutoRefresh<T>(
        Func<Task<RestResponse<T>>> action)
    {
        var response = await action().ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.Unauthorized && _config.AutoRefreshOn401)
        {
            var refresh = await RefreshAsync().ConfigureAwait(false);

            if (refresh.IsSuccess)
                response = await action().ConfigureAwait(false);
        }

        return response;
    }

    // ---------------------------
    // Headers
    // ---------------------------
    public void SetHeader(string key, string value) => _inner.SetHeader(key, value);

    /// <summary>
    /// A blank token is ignored and the current header stays.
    /// </summary>
    private void SetAuthHeader(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return;

        // Trim handles an empty prefix. The prefix "Bearer" with token "abc" gives "Bearer abc",
        // while an empty prefix gives " abc", trimmed to "abc".
        var value = (_config.AuthHeaderPrefix + " " + token).Trim();
        _inner.SetHeader(_config.AuthHeaderKey, value);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the inner client is disposed; the store and the device provider are left to their
        // owners.
        await _inner.DisposeAsync().ConfigureAwait(false);
    }
    
    // =======================
    // JWT expiry inspection
    // =======================

    private static DateTimeOffset? TryGetJwtExpiryUtc(string jwt)
    {
        // Reads the payload without checking the signature. Any failure returns null, which
        // IsJwtExpired treats as expired.
        try
        {
            // The second dot-separated segment is the payload; fewer than two segments means there
            // is nothing to read.
            var parts = jwt.Split('.');
            if (parts.Length < 2)
                return null;

            var payloadBytes = Base64UrlDecode(parts[1]);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payloadBytes));

            if (!doc.RootElement.TryGetProperty("exp", out var expElement))
                return null;

            // A missing exp returns null above. A non-integer exp, such as a fraction, makes
            // GetInt64 throw, and the catch below turns that into null.
            var expSeconds = expElement.GetInt64();
            return DateTimeOffset.FromUnixTimeSeconds(expSeconds);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Converts the base64url alphabet to standard base64 and restores the padding. Length 6
    /// (remainder 2) gains "==" and length 7 (remainder 3) gains "=". A remainder of 1 gets no
    /// padding, and Convert throws, which the caller catches.
    /// </summary>
    private static byte[] Base64UrlDecode(string input)
    {
        input = input.Replace('-', '+').Replace('_', '/');

        switch (input.Length % 4)
        {
            case 2:
                input += "==";
                break;
            case 3:
                input += "=";
                break;
        }

        return Convert.FromBase64String(input);
    }
}
