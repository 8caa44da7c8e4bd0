/*
 * Drives a three-step password recovery: request an emailed code, exchange that code for a reset
 * ticket, then send the ticket with a new password. Stage records the current step, and bound
 * views read the stage flags to decide which panel to show. The methods must run in order, because
 * the ticket saved by VerifyCodeAsync is what ResetPasswordAsync sends. All three share the IsBusy
 * guard, so only one call runs at a time.
 */
using JobTracker.Client.Core.Enums.Auth;
using JobTracker.Client.Core.Services.Auth.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JobTracker.Client.Core.ViewModels.Auth;

public sealed partial class PasswordRecoveryViewModel(IAuthSessionService auth) : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEnterEmailStage), nameof(IsEnterCodeStage), nameof(IsEnterNewPasswordStage), nameof(IsDoneStage), nameof(ShowBackLink))]
    private PasswordRecoveryStage _stage;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _code = string.Empty;

    [ObservableProperty]
    private string _newPassword = string.Empty;

    [ObservableProperty]
    private string _confirmNewPassword = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _infoMessage = string.Empty;

    private string _resetTicket = string.Empty;

    public bool IsEnterEmailStage => Stage == PasswordRecoveryStage.EnterEmail;
    public bool IsEnterCodeStage => Stage == PasswordRecoveryStage.EnterCode;
    public bool IsEnterNewPasswordStage => Stage == PasswordRecoveryStage.EnterNewPassword;
    public bool IsDoneStage => Stage == PasswordRecoveryStage.Done;
    public bool ShowBackLink => Stage != PasswordRecoveryStage.Done;

    public async Task RequestCodeAsync()
    {
        // While a call is in flight, repeated invocations return at once instead of starting a
        // second request.
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // This check sits inside the try, so the finally still clears IsBusy on this early
            // return.
            if (string.IsNullOrWhiteSpace(Email)) { ErrorMessage = "Enter your email address."; return; }
            var result = await auth.RequestPasswordRecoveryAsync(Email);
            InfoMessage = result.Message;
            // The stage advances with whatever message the service returns, because no success
            // flag is checked here.
            Stage = PasswordRecoveryStage.EnterCode;
        }
        finally { IsBusy = false; }
    }

    public async Task VerifyCodeAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            if (string.IsNullOrWhiteSpace(Code)) { ErrorMessage = "Enter the recovery code."; return; }
            var result = await auth.VerifyPasswordResetCodeAsync(Email, Code);
            // The call succeeds only with both the flag and a non-null ticket. Otherwise the user
            // stays on the code step and sees the service's message.
            if (!result.IsResetTicketIssued || result.ResetTicket is null) { ErrorMessage = result.Message; return; }
            _resetTicket = result.ResetTicket;
            Stage = PasswordRecoveryStage.EnterNewPassword;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Returns true only after the service confirms the reset. Service exceptions are not caught
    /// here, so they reach the caller after IsBusy is cleared.
    /// </summary>
    public async Task<bool> ResetPasswordAsync()
    {
        if (IsBusy) return false;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            if (string.IsNullOrWhiteSpace(NewPassword)) { ErrorMessage = "Enter a new password."; return false; }
            if (NewPassword != ConfirmNewPassword) { ErrorMessage = "Passwords do not match."; return false; }
            var result = await auth.ResetPasswordAsync(_resetTicket, NewPassword);
            if (!result.IsPasswordReset) { ErrorMessage = result.Message; return false; }
            Stage = PasswordRecoveryStage.Done;
            return true;
        }
        finally { IsBusy = false; }
    }
}
