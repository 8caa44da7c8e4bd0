/*
 * Redeems an invitation code for the signed-in user, then reloads the organization session and
 * selects the organization just joined. RedeemAsync returns true only after all three steps
 * succeed. Every failure, including any exception, puts a message in ErrorMessage and returns
 * false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.State;

namespace JobTracker.Client.Core.ViewModels.Organizations;

public sealed partial class RedeemInviteViewModel : ObservableObject
{
    private readonly IOrganizationsClientService _organizations;
    private readonly OrganizationSessionStore _organizationSession;

    [ObservableProperty] private string _code;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage;

    public RedeemInviteViewModel(
        IOrganizationsClientService organizations,
        OrganizationSessionStore organizationSession)
    {
        _organizations = organizations;
        _organizationSession = organizationSession;
        _code = string.Empty;
        _errorMessage = string.Empty;
    }

    public async Task<bool> RedeemAsync()
    {
        // A second call while one is running returns false at once and leaves the message
        // unchanged.
        if (IsBusy)
        {
            return false;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            if (string.IsNullOrWhiteSpace(Code))
            {
                ErrorMessage = "Enter the invitation code from your email.";
                return false;
            }

            var result = await _organizations.RedeemInviteAsync(Code);
            if (!result.Success || result.Data is null)
            {
                // Uses the server's message when it is non-empty and a generic one otherwise, then
                // adds a hint about the signed-in email address.
                var message = result.ErrorMessage.Length > 0
                    ? result.ErrorMessage
                    : "That invitation is invalid or expired.";
                ErrorMessage = $"{message} Check that you are signed in with the email address that received it.";
                return false;
            }

            // The session is reloaded after joining and before selecting. If the reload fails, the
            // user is still a member, so the message asks them to sign in again.
            if (!await _organizationSession.InitializeAsync())
            {
                ErrorMessage = "You joined the organisation, but it could not be loaded. Sign in again.";
                return false;
            }

            _organizationSession.Select(result.Data.OrganizationId);
            return true;
        }
        catch
        {
            // Any exception from the service calls is reported as a connection problem.
            ErrorMessage = "JobTracker could not reach the server. Check the connection and try again.";
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
