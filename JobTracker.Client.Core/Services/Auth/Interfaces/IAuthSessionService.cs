/*
 * Declares the client's authentication session contract. It covers sign-in, session restore,
 * sign-out, password change, ticket-based registration with email verification, and password
 * recovery. SessionEnded passes a string to its subscribers.
 */
using CyvaTia.Networking.JwtRestClient.Models;

namespace JobTracker.Client.Core.Services.Auth.Interfaces;

/// <summary>
/// Client auth session orchestration and lifecycle events.
/// </summary>
public interface IAuthSessionService
{
	bool IsRememberMeEnabled { get; }
	event Action<string>? SessionEnded;

	Task<AuthResult> SignInAsync(string email, string password, bool rememberMe);
	Task<bool> TryRestoreSessionAsync();
	Task SignOutAsync();
	/// <summary>
	/// Returns a success flag and a reason string as a tuple instead of an AuthResult.
	/// </summary>
	Task<(bool IsSuccess, string Reason)> ChangePasswordAsync(string currentPassword, string newPassword);
	Task<AuthResult> RegisterAsync(string displayName, string email, string password);
	Task<AuthResult> VerifyEmailAsync(string ticket, string code);
	Task<AuthResult> ResendEmailVerificationAsync(string ticket);
	Task<AuthResult> CancelRegistrationAsync(string ticket);

	/// <summary>
	/// Recovery returns PasswordRecoveryResult, and the final reset step takes a ticket rather than
	/// the email.
	/// </summary>
	Task<PasswordRecoveryResult> RequestPasswordRecoveryAsync(string email);
	Task<PasswordRecoveryResult> VerifyPasswordResetCodeAsync(string email, string code);
	Task<PasswordRecoveryResult> ResetPasswordAsync(string resetTicket, string newPassword);
}
