/*
 * Names the password recovery steps, from entering an email to done.
 */
namespace JobTracker.Client.Core.Enums.Auth;

public enum PasswordRecoveryStage
{
    EnterEmail,
    EnterCode,
    EnterNewPassword,
    Done
}
