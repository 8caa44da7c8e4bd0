/*
 * JSON reply to token revocation, holding only a success flag and a message.
 */
using System.Text.Json.Serialization;

namespace CyvaTia.Networking.JwtRestClient.Models;

public sealed class RevokeResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;
}
