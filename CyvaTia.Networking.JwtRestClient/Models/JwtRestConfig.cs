/*
 * Endpoint paths and auth header settings for the JWT client, preset with /auth routes.
 */
namespace CyvaTia.Networking.JwtRestClient.Models;

public sealed class JwtRestConfig
{
    /// <summary>
    /// Returns a fresh instance on each access, so changing it never alters a shared default.
    /// </summary>
    public static JwtRestConfig Default => new();

    /// <summary>
    /// Every default endpoint shares the /auth prefix, so a server mounted under another prefix
    /// needs each path changed one by one.
    /// </summary>
    public string LoginEndpoint { get; set; } = "/auth/login";
    public string RefreshEndpoint { get; set; } = "/auth/refresh";
    public string RegisterEndpoint { get; set; } = "/auth/register";
    public string VerifyEmailEndpoint { get; set; } = "/auth/verify-email";
    public string ResendEmailVerificationEndpoint { get; set; } = "/auth/resend-email-verification";
    public string CancelRegistrationEndpoint { get; set; } = "/auth/cancel-registration";
    public string LogoutEndpoint { get; init; } = "/auth/logout";
    public string RevokeEndpoint { get; set; } = "/auth/revoke";
    public string ChangePasswordEndpoint { get; set; } = "/auth/change-password";
    public string ForgotPasswordEndpoint { get; set; } = "/auth/forgot-password";
    public string VerifyPasswordResetCodeEndpoint { get; set; } = "/auth/verify-password-reset-code";
    public string ResetPasswordEndpoint { get; set; } = "/auth/reset-password";
    public bool AutoRefreshOn401 { get; set; } = true;
    /// <summary>
    /// The header name and scheme prefix are kept apart from the token; the defaults give the
    /// Authorization header with the Bearer scheme.
    /// </summary>
    public string AuthHeaderKey { get; set; } = "Authorization";
    public string AuthHeaderPrefix { get; set; } = "Bearer";
}
