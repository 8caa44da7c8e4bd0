/*
 * The outcome of a password recovery step as callers see it; each flag requires IsSuccess as well
 * as the matching Kind.
 */
using CyvaTia.Networking.JwtRestClient.Enums;

namespace CyvaTia.Networking.JwtRestClient.Models;

public sealed class PasswordRecoveryResult
{
    public bool IsSuccess { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// This matches the enum default, so an unset result reads as rejected.
    /// </summary>
    public PasswordRecoveryOutcomeKind Kind { get; init; } = PasswordRecoveryOutcomeKind.Rejected;

    public string? ResetTicket { get; init; }
    public DateTime? ExpiresUtc { get; init; }
    public DateTime? ResendAvailableUtc { get; init; }

    public bool IsRequestAccepted => IsSuccess && Kind == PasswordRecoveryOutcomeKind.RequestAccepted;

    /// <summary>
    /// A blank ticket makes this false: a successful result with Kind ResetTicketIssued and a
    /// ResetTicket of only spaces still reads as not issued.
    /// </summary>
    public bool IsResetTicketIssued => IsSuccess
        && Kind == PasswordRecoveryOutcomeKind.ResetTicketIssued
        && !string.IsNullOrWhiteSpace(ResetTicket);

    public bool IsPasswordReset => IsSuccess && Kind == PasswordRecoveryOutcomeKind.PasswordReset;

    public static PasswordRecoveryResult Rejected(string message) => new()
    {
        Kind = PasswordRecoveryOutcomeKind.Rejected,
        Message = message
    };
}
