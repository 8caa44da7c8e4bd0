using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Workspace;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.ViewModels.Organizations;

/// <summary>
/// Shared state for choosing an active organisation.
/// </summary>
public sealed partial class OrganizationPickerViewModel : ObservableObject
{
    private readonly OrganizationSessionStore _organizationSession;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage;

    /// <summary>
    /// Creates the organisation picker.
    /// </summary>
    /// <param name="organizationSession">The organisation session.</param>
    public OrganizationPickerViewModel(OrganizationSessionStore organizationSession)
    {
        _organizationSession = organizationSession;
        _errorMessage = string.Empty;
    }

    /// <summary>
    /// Gets the organisations available to the user.
    /// </summary>
    public IReadOnlyList<WorkspaceOrganizationChoice> Organizations => WorkspaceOrganizationChoice.From(_organizationSession);

    /// <summary>
    /// Loads organisations for the user.
    /// </summary>
    /// <returns>True when organisations were loaded.</returns>
    public async Task<bool> LoadAsync()
    {
        // Overlapping loads return false without touching the error message. The caller cannot
        // tell this apart from a failed load.
        if (IsBusy) return false;

        IsBusy = true;
        // Clears the previous error before trying, so a successful retry never shows a stale
        // message.
        ErrorMessage = string.Empty;
        try
        {
            bool loaded = await _organizationSession.InitializeAsync();
            if (!loaded) ErrorMessage = "Could not load your organisations.";
            // Organizations is computed from the session on every read, so it must be signalled by
            // hand after initialisation. This runs on failure too, so the list reflects whatever
            // the session now holds.
            OnPropertyChanged(nameof(Organizations));
            return loaded;
        }
        finally
        {
            // Reset in finally so an exception from InitializeAsync propagates without leaving the
            // picker stuck busy.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Selects an active organisation.
    /// </summary>
    /// <param name="organizationId">The organisation identifier.</param>
    public void Select(Guid organizationId) => _organizationSession.Select(organizationId);
}
