/*
 * Session data handed to an ITokenStore: the refresh token with its expiry, the remember-me
 * choice, the subject and device details; it has no access token field.
 */
namespace CyvaTia.Networking.JwtRestClient.Models;

public sealed class StoredToken
{
    public string RefreshToken { get; init; } = string.Empty;
    public DateTime? RefreshTokenExpiresAt { get; init; }
    public bool RememberMe { get; init; }
    public string Subject { get; init; } = string.Empty;
    public string? DeviceId { get; init; }
    public string? DeviceName { get; init; }
}
