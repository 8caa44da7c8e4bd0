/*
 * Password recovery outcomes; Rejected is zero, the default for unset values.
 */
namespace CyvaTia.Networking.JwtRestClient.Enums;

public enum PasswordRecoveryOutcomeKind
{
    Rejected,
    RequestAccepted,
    ResetTicketIssued,
    PasswordReset,
}
