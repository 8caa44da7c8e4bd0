/*
 * Auth call outcomes; Rejected is zero, the default for unset values.
 */
namespace CyvaTia.Networking.JwtRestClient.Enums;

public enum AuthOutcomeKind
{
    Rejected,
    Authenticated,
    EmailVerificationRequired,
    ActionCompleted
}
