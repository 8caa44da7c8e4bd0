/*
 * A REST client that also handles JWT authentication. It exposes the current session state as
 * nullable properties. It offers async operations for login, refresh, registration with email
 * verification, logout, revocation, password change and password recovery. Auth operations report
 * through AuthResult and recovery steps through PasswordRecoveryResult.
 */
using CyvaTia.Networking.JwtRestClient.Models;
using CyvaTia.Networking.RestClient.Interfaces;

namespace CyvaTia.Networking.JwtRestClient.Interfaces;

/// <summary>
/// It extends the plain REST client and is asynchronously disposable, so callers dispose it with
/// await using or DisposeAsync.
/// </summary>
public interface IJwtRestClient : IRestClient, IAsyncDisposable
{
    string? JwtToken { get; }
    string? RefreshToken { get; }
    string? Subject { get; }
    bool? RememberMe { get; }
    string? DeviceId { get; }
    string? DeviceName { get; }

    Task<AuthResult> LoginAsync(string subject, string password, bool rememberMe = false, CancellationToken cancellationToken = default);
    Task<AuthResult> RefreshAsync(CancellationToken cancellationToken = default);
    Task<AuthResult> RegisterAsync(string subject, string password, Dictionary<string, string>? fields = null, CancellationToken token = default);
    /// <summary>
    /// VerifyEmail, ResendEmailVerification and CancelRegistration take a ticket string, the value
    /// an AuthContinuation carries in its Ticket property.
    /// </summary>
    Task<AuthResult> VerifyEmailAsync(string ticket, string code, CancellationToken token = default);
    Task<AuthResult> ResendEmailVerificationAsync(string ticket, CancellationToken token = default);
    Task<AuthResult> CancelRegistrationAsync(string ticket, CancellationToken token = default);
    Task<AuthResult> LogoutAsync(CancellationToken token = default);
    Task<AuthResult> RevokeAsync(string subject, string refreshToken, CancellationToken token = default);
    Task<AuthResult> RevokeSelfAsync(CancellationToken token = default);
    Task<AuthResult> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken token = default);
    Task<PasswordRecoveryResult> RequestPasswordRecoveryAsync(string identity, CancellationToken token = default);
    Task<PasswordRecoveryResult> VerifyPasswordResetCodeAsync(string identity, string code, CancellationToken token = default);
    /// <summary>
    /// The resetTicket parameter takes the same kind of value that
    /// PasswordRecoveryResult.ResetTicket holds after the code has been verified.
    /// </summary>
    Task<PasswordRecoveryResult> ResetPasswordAsync(string resetTicket, string newPassword, CancellationToken token = default);
    Task ClearLocalAuthenticationAsync(CancellationToken token = default);

    bool IsJwtExpired(TimeSpan? skew = null);
    bool IsJwtExpiringSoon(TimeSpan skew);
}
