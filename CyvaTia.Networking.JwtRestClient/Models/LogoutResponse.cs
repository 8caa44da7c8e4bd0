/*
 * JSON reply to logout, carrying only a success flag and a message.
 */
using System.Text.Json.Serialization;

namespace CyvaTia.Networking.JwtRestClient.Models;

public sealed class LogoutResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}
