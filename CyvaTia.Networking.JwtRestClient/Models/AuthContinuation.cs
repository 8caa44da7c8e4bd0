/*
 * Server-sent details for a pending verification step, mapped from snake_case JSON: the ticket to
 * send back, a masked destination to show the user, and UTC times for expiry and for when a resend
 * is allowed.
 */
using CyvaTia.Networking.JwtRestClient.Enums;
using System.Text.Json.Serialization;

namespace CyvaTia.Networking.JwtRestClient.Models;

public sealed class AuthContinuation
{
    [JsonPropertyName("kind")]
    public AuthOutcomeKind Kind { get; init; }

    [JsonPropertyName("ticket")]
    public string Ticket { get; init; } = string.Empty;

    [JsonPropertyName("masked_destination")]
    public string MaskedDestination { get; init; } = string.Empty;

    [JsonPropertyName("expires_utc")]
    public DateTime ExpiresUtc { get; init; }

    [JsonPropertyName("resend_available_utc")]
    public DateTime ResendAvailableUtc { get; init; }
}
