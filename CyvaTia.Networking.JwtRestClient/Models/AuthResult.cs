/*
 * The outcome of an auth call as callers see it, built through static factories that set
 * IsSuccess, Kind and Message together. The computed flags combine success with kind, so a failed
 * result never reads as authenticated.
 */
using CyvaTia.Networking.JwtRestClient.Enums;

namespace CyvaTia.Networking.JwtRestClient.Models;

public class AuthResult
{
    public string Message { get; init; } = "";
    public bool IsSuccess { get; init; }
    public AuthOutcomeKind Kind { get; init; }
    public AuthContinuation? Continuation { get; init; }
    public bool IsAuthenticated => IsSuccess && Kind == AuthOutcomeKind.Authenticated;
    /// <summary>
    /// This also requires a Continuation. ContinueEmailVerification guarantees one by throwing
    /// ArgumentNullException when given null.
    /// </summary>
    public bool RequiresEmailVerification => IsSuccess && Kind == AuthOutcomeKind.EmailVerificationRequired && Continuation is not null;

    /// <summary>
    /// Ok reports a completed action that is not a sign-in, with Kind ActionCompleted.
    /// Authenticated is the only factory whose result sets IsAuthenticated.
    /// </summary>
    public static AuthResult Ok(string? message = null) => new() { IsSuccess = true, Kind = AuthOutcomeKind.ActionCompleted, Message = message ?? "Success" };
    public static AuthResult Authenticated(string? message = null) => new() { IsSuccess = true, Kind = AuthOutcomeKind.Authenticated, Message = message ?? "Success" };

    public static AuthResult ContinueEmailVerification(AuthContinuation continuation, string? message = null)
    {
        ArgumentNullException.ThrowIfNull(continuation);
        return new()
        {
            IsSuccess = true,
            Kind = AuthOutcomeKind.EmailVerificationRequired,
            Continuation = continuation,
            Message = message ?? "Email verification is required."
        };
    }

    public static AuthResult Fail(string message) => new() { IsSuccess = false, Kind = AuthOutcomeKind.Rejected, Message = message };
}
