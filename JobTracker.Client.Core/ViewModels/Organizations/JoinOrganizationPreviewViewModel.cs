/*
 * View model for entering an invitation code and previewing the organization it belongs to, with
 * the results exposed as bindable properties. PreviewAsync clears the earlier result, checks the
 * code and asks the preview service about it. Only a successful answer fills the organization
 * name, masked email and expiry and sets IsPreviewed. ConfirmAndContinue passes the current Code
 * to the shared pending-invite state, so a later step can pick it up.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.State;

namespace JobTracker.Client.Core.ViewModels.Organizations;

/// <summary>
/// Enter an invitation code and preview the organization before accepting.
/// </summary>
public sealed partial class JoinOrganizationPreviewViewModel : ObservableObject
{
    private readonly IOrganizationInvitePreviewService _preview;
    private readonly PendingInviteState _pendingInvite;

    [ObservableProperty]
    private string _code;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private string _organizationName;

    [ObservableProperty]
    private string _maskedEmail;

    [ObservableProperty]
    private DateTime _expiresUtc;

    [ObservableProperty]
    private bool _isPreviewed;

    public JoinOrganizationPreviewViewModel(
        IOrganizationInvitePreviewService preview,
        PendingInviteState pendingInvite)
    {
        _preview = preview;
        _pendingInvite = pendingInvite;

        // The string fields start empty rather than null, so bindings and the Length check in
        // PreviewAsync see a value from the start.
        _code = string.Empty;
        _errorMessage = string.Empty;
        _organizationName = string.Empty;
        _maskedEmail = string.Empty;
    }

    public async Task<bool> PreviewAsync()
    {
        // Re-entrancy guard: a call made while a preview is running returns false and changes no
        // state.
        if (IsBusy)
            return false;

        IsBusy = true;
        ErrorMessage = string.Empty;
        // The name and email from an earlier preview are cleared before validation, so a failed
        // attempt never shows stale organization details.
        IsPreviewed = false;
        OrganizationName = string.Empty;
        MaskedEmail = string.Empty;

        try
        {
            if (string.IsNullOrWhiteSpace(Code))
            {
                ErrorMessage = "Enter the invitation code from your email.";
                return false;
            }

            var outcome = await _preview.PreviewCodeAsync(Code);
            if (!outcome.Success)
            {
                // The service's own message is used when it has one, and an empty message falls
                // back to the generic text.
                ErrorMessage = outcome.ErrorMessage.Length > 0
                    ? outcome.ErrorMessage
                    : "That invitation is invalid or expired.";
                return false;
            }

            OrganizationName = outcome.OrganizationName;
            MaskedEmail = outcome.MaskedEmail;
            ExpiresUtc = outcome.ExpiresUtc;
            IsPreviewed = true;
            return true;
        }
        catch
        {
            // Any exception, including one from the service call, is shown to the user as a
            // connection problem.
            ErrorMessage = "JobTracker could not reach the server. Check the connection and try again.";
            return false;
        }
        finally
        {
            // Runs on every path, including the early empty-code return, so IsBusy never stays set
            // and the guard can't block later previews.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Stores the entered code as the pending invitation.
    /// </summary>
    public void ConfirmAndContinue()
    {
        _pendingInvite.SetCode(Code);
    }
}
