/*
 * Drives the sign-in form, with each outcome reported through observable properties. LoginAsync
 * checks the input, calls the auth session service, and returns true only on a full sign-in. If
 * the account still needs email confirmation, the shared EmailVerification step is seeded from the
 * returned continuation and RequiresEmailVerification is set, so the caller can switch screens.
 * IsBusy blocks overlapping attempts.
 */
using CyvaTia.Networking.JwtRestClient.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Core.Services.Auth.Interfaces;

namespace JobTracker.Client.Core.ViewModels.Auth;

public sealed partial class LoginViewModel : ObservableObject
{
    private readonly IAuthSessionService _auth;

    public EmailVerificationViewModel EmailVerification { get; }

    public LoginViewModel(IAuthSessionService auth, EmailVerificationViewModel emailVerification)
    {
        _auth = auth;
        EmailVerification = emailVerification;
        // Starts from the service's stored preference, so a returning user sees their earlier
        // choice.
        RememberMe = _auth.IsRememberMeEnabled;
    }

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _rememberMe;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _requiresEmailVerification;

    /// <summary>
    /// Returns true when login succeeds. When the account isn't email-confirmed yet,
    /// <see cref="RequiresEmailVerification"/> flips on (seeding
    /// <see cref="EmailVerification"/>) and false is returned, so the caller should show the
    /// verification step. On any other failure returns false, with the reason in
    /// <see cref="ErrorMessage"/>.
    /// </summary>
    public async Task<bool> LoginAsync()
    {
        // A call made while another is still running returns false and leaves all state untouched.
        if (IsBusy)
        {
            return false;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        // Cleared so an earlier attempt's verification flag doesn't carry over.
        RequiresEmailVerification = false;
        try
        {
            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
            {
                ErrorMessage = "Please enter both email and password.";
                return false;
            }

            var trimmedEmail = Email.Trim();
            if (trimmedEmail.Length > 254)
            {
                ErrorMessage = "Email is too long.";
                return false;
            }

            var result = await _auth.SignInAsync(trimmedEmail, Password, RememberMe);
            // Both the flag and a continuation are needed; a flag without a continuation falls
            // through to the failure branch below.
            if (result.RequiresEmailVerification && result.Continuation is not null)
            {
                EmailVerification.BeginFrom(result.Continuation);
                RequiresEmailVerification = true;
                return false;
            }

            if (!result.IsAuthenticated)
            {
                ErrorMessage = string.IsNullOrWhiteSpace(result.Message)
                    ? "Invalid credentials or connection failed."
                    : result.Message;
                return false;
            }

            return true;
        }
        catch
        {
            // Any exception becomes this generic message, and IsBusy is still reset in finally.
            ErrorMessage = "An unexpected error occurred. Please try again.";
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
