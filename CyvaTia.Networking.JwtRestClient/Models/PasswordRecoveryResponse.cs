/*
 * JSON reply for any password recovery step. The optional fields are nullable, so an omitted
 * ticket or time stays null instead of becoming DateTime.MinValue.
 */
using System.Text.Json.Serialization;
using CyvaTia.Networking.JwtRestClient.Enums;

namespace CyvaTia.Networking.JwtRestClient.Models;

public sealed class PasswordRecoveryResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>
    /// A missing kind reads as Rejected.
    /// </summary>
    [JsonPropertyName("kind")]
    public PasswordRecoveryOutcomeKind Kind { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("reset_ticket")]
    public string? ResetTicket { get; set; }

    [JsonPropertyName("expires_utc")]
    public DateTime? ExpiresUtc { get; set; }

    [JsonPropertyName("resend_available_utc")]
    public DateTime? ResendAvailableUtc { get; set; }
}
