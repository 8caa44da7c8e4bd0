/*
 * Validates a registration form, submits it through the auth service, and passes the returned
 * continuation to the shared email verification view model. RegisterAsync returns true only when
 * the service asks for email verification and supplies a continuation. Every other outcome,
 * including a thrown exception, sets ErrorMessage and returns false. IsBusy blocks overlapping
 * submissions and is cleared in finally.
 */
using JobTracker.Client.Core.Services.Auth.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JobTracker.Client.Core.ViewModels.Auth;

public sealed partial class RegisterViewModel(IAuthSessionService auth, EmailVerificationViewModel emailVerification) : ObservableObject
{
    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _confirmPassword = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _requiresEmailVerification;

    public EmailVerificationViewModel EmailVerification { get; } = emailVerification;

    public async Task<bool> RegisterAsync()
    {
        if (IsBusy) { return false; }
        IsBusy = true;
        ErrorMessage = string.Empty;
        // Cleared up front so that a true value from an earlier attempt does not survive a failed
        // retry.
        RequiresEmailVerification = false;
        try
        {
            if (string.IsNullOrWhiteSpace(DisplayName)
                || string.IsNullOrWhiteSpace(Email)
                || string.IsNullOrWhiteSpace(Password))
            {
                ErrorMessage = "Please enter your display name, email, and password.";
                return false;
            }

            if (Password != ConfirmPassword)
            {
                ErrorMessage = "Passwords do not match.";
                return false;
            }

            var result = await auth.RegisterAsync(DisplayName, Email, Password);

            if (result.RequiresEmailVerification && result.Continuation is not null)
            {
                // The verification view model is prepared before the flag turns true, so anything
                // reacting to the flag finds it ready.
                EmailVerification.BeginFrom(result.Continuation);
                RequiresEmailVerification = true;
                return true;
            }

            // Uses fixed text when the service gives a blank or missing message.
            ErrorMessage = string.IsNullOrWhiteSpace(result.Message) ? "Registration failed." : result.Message;
            return false;
        }
        catch
        {
            // Any exception becomes this generic message and is not rethrown to the caller.
            ErrorMessage = "An unexpected error occurred. Please try again.";
            return false;
        }
        finally { IsBusy = false; }
    }
}
