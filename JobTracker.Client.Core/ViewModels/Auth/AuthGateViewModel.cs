using JobTracker.Client.Core.Services.Auth.Interfaces;
using JobTracker.Client.Core.State;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JobTracker.Client.Core.ViewModels.Auth;

public sealed partial class AuthGateViewModel : ObservableObject
{
    private IAuthSessionService _auth;
    private readonly OrganizationSessionStore organizationSession;

    public AuthGateViewModel(IAuthSessionService auth, OrganizationSessionStore organizationSession)
    {
        _auth = auth;
        this.organizationSession = organizationSession;
    }

    public event Action? NavigateToLogin;

    [ObservableProperty]
    private bool _isAuthenticated;

    // True only once a session is authenticated AND the owner hasn't picked
    // an organization yet.
    public bool RequiresOrganizationSelection =>
        IsAuthenticated && organizationSession.RequiresSelection;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Runs the silent restore at start-up; raises NavigateToLogin only when no session could be
    /// restored, so subscribers must be attached before this is awaited.
    /// </summary>
    public async Task TryRestoreAsync()
    {
        IsBusy = true;
        try
        {
            // Any failure of a silent restore (bad/expired refresh token, a dead
            // session, a transient backend problem) falls through to "not
            // logged in", so the login screen is shown instead.
            try
            {
                // Setting IsAuthenticated also changes RequiresOrganizationSelection, which is
                // computed from it and from the organization store.
                IsAuthenticated = await _auth.TryRestoreSessionAsync();
            }
            catch
            {
                IsAuthenticated = false;
            }

            if (!IsAuthenticated)
            {
                NavigateToLogin?.Invoke();
            }
        }
        finally
        {
            // Cleared in finally so the busy indicator drops even when a NavigateToLogin handler
            // throws.
            IsBusy = false;
        }
    }
}
