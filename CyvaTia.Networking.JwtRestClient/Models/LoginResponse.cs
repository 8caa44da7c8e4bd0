/*
 * The JSON shape of an authentication reply, mapped from snake_case names. It carries the tokens
 * and their expiry times, or a continuation when more verification is needed.
 */
using CyvaTia.Networking.JwtRestClient.Enums;
using System.Text.Json.Serialization;

namespace CyvaTia.Networking.JwtRestClient.Models;

public sealed class LoginResponse
{
    /// <summary>
    /// A missing kind deserializes to Rejected, the enum's zero value.
    /// </summary>
    [JsonPropertyName("kind")]
    public AuthOutcomeKind Kind { get; set; }
    [JsonPropertyName("success")]
    public bool Success { get; set; }
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = string.Empty;
    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; } = string.Empty;
    [JsonPropertyName("continuation")]
    public AuthContinuation? Continuation { get; set; }
    [JsonPropertyName("access_expires_at")]
    public DateTime AccessExpiresAt { get; set; }
    [JsonPropertyName("refresh_expires_at")]
    public DateTime RefreshExpiresAt { get; set; }

    /// <summary>
    /// Read-only aliases that return the same strings as AccessToken and RefreshToken.
    /// </summary>
    public string Jwt => AccessToken;
    public string Refresh => RefreshToken;
}
