/*
 * Holds the fixed close-reason messages that mark an ended device session, and recognizes them by
 * their exact text.
 */
namespace JobTracker.Shared.Security;

/// <summary>Close reasons that mean the authenticated device session has ended.</summary>
public static class DeviceSessionCloseReasons
{
    public const string Expired = "Your session has expired.";
    public const string Revoked = "This device was signed out.";
    public const string PasswordChanged = "Your password changed on another device.";
    public const string PasswordReset = "Your password was reset.";

    /// <summary>
    /// Matches by exact, case-sensitive text, so null or any reworded message returns false.
    /// </summary>
    public static bool IsAuthenticationEnded(string? reason) =>
        reason is Expired or Revoked or PasswordChanged or PasswordReset;
}
