using CyvaTia.Networking.JwtRestClient.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Core.Services.Auth.Interfaces;

namespace JobTracker.Client.Core.ViewModels.Auth;

/// <summary>
/// State for the email-verification step shown after registration and on login of an
/// account that hasn't confirmed their email yet.
/// </summary>
public sealed partial class EmailVerificationViewModel : ObservableObject
{
    private IAuthSessionService _auth;

    public EmailVerificationViewModel(IAuthSessionService auth)
    {
        _auth = auth;
        // Every string field starts empty rather than null, so bindings and the whitespace check
        // on Code never see null before BeginFrom runs.
        _ticket = string.Empty;
        _maskedDestination = string.Empty;
        _code = string.Empty;
        _errorMessage = string.Empty;
        _infoMessage = string.Empty;
    }

    [ObservableProperty]
    private string _ticket;

    [ObservableProperty]
    private string _maskedDestination;

    [ObservableProperty]
    private DateTime _expiresUtc;

    [ObservableProperty]
    private DateTime _resendAvailableUtc;

    [ObservableProperty]
    private string _code;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private string _infoMessage;

    /// <summary>Whether the resend cooldown has elapsed and a new code can be requested.</summary>
    public bool CanResend => DateTime.UtcNow >= ResendAvailableUtc;

    /// <summary>
    /// Seeds this step from an in-flight registration/login continuation (replacing any
    /// previous attempt's state), ready for the code-entry form.
    /// </summary>
    public void BeginFrom(AuthContinuation continuation)
    {
        Ticket = continuation.Ticket;
        MaskedDestination = continuation.MaskedDestination;
        ExpiresUtc = continuation.ExpiresUtc;
        ResendAvailableUtc = continuation.ResendAvailableUtc;
        Code = string.Empty;
        ErrorMessage = string.Empty;
        InfoMessage = string.Empty;
    }

    /// <summary>
    /// Submits <see cref="Code"/> against the current ticket. Returns true once the account
    /// is authenticated; otherwise the reason is shown in <see cref="ErrorMessage"/> and the
    /// step stays active.
    /// </summary>
    /// <returns>Whether verification succeeded.</returns>
    public async Task<bool> VerifyAsync()
    {
        // Re-entrancy guard: a second tap while a request is in flight is ignored and reported as
        // not verified.
        if (IsBusy)
        {
            return false;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Checked after IsBusy is set so the busy flag and cleared error stay consistent;
            // finally still resets IsBusy on this early return.
            if (string.IsNullOrWhiteSpace(Code))
            {
                ErrorMessage = "Enter the verification code.";
                return false;
            }

            var result = await _auth.VerifyEmailAsync(Ticket, Code);
            if (!result.IsAuthenticated)
            {
                // An unauthenticated result keeps the same ticket and code, so the user can
                // correct the code and submit again.
                ErrorMessage = result.Message;
                return false;
            }

            return true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Requests a fresh code. A successful resend reseeds this step from the new
    /// continuation (restarting the cooldown window); any failure is surfaced
    /// in <see cref="ErrorMessage"/>.
    /// </summary>
    public async Task ResendAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        // InfoMessage is cleared here only, so a previous "code sent" notice doesn't linger next
        // to a new error.
        InfoMessage = string.Empty;
        try
        {
            var result = await _auth.ResendEmailVerificationAsync(Ticket);
            if (result.RequiresEmailVerification && result.Continuation is not null)
            {
                // BeginFrom wipes InfoMessage along with the code and error, so the new message
                // must be assigned after it, not before.
                BeginFrom(result.Continuation);
                InfoMessage = result.Message;
                return;
            }

            // Covers both a failed request and a result that asks for verification but carries no
            // continuation; the old ticket and cooldown are kept.
            ErrorMessage = result.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Abandons verification by cancelling the registration for the current ticket.
    /// A failure is surfaced in <see cref="ErrorMessage"/>.
    /// </summary>
    /// <returns>Whether cancellation was acknowledged by the server.</returns>
    public async Task<bool> CancelRegistrationAsync()
    {
        if (IsBusy)
        {
            return false;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Failure leaves the ticket in place, so the user can retry cancelling or keep
            // verifying.
            var result = await _auth.CancelRegistrationAsync(Ticket);
            if (!result.IsSuccess)
            {
                ErrorMessage = result.Message;
            }

            return result.IsSuccess;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
