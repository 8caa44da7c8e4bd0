/*
 * Collects an organisation name, asks the organisations service to create it, and on success
 * reloads the organisation session and selects the new organisation. CreateAsync sets IsBusy so
 * overlapping calls are refused, reports each failure through ErrorMessage, and returns true only
 * once the new organisation has been selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Client.Core.State;

namespace JobTracker.Client.Core.ViewModels.Organizations;

/// <summary>View model for creating an owned organisation and selecting it.</summary>
public sealed partial class CreateOrganizationViewModel(
    IOrganizationsClientService organizations,
    OrganizationSessionStore organizationSession) : ObservableObject
{
    private readonly IOrganizationsClientService _organizations = organizations;
    private readonly OrganizationSessionStore _organizationSession = organizationSession;

    [ObservableProperty] private string _organizationName = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public async Task<bool> CreateAsync()
    {
        // A call made while another is still running returns false at once and leaves the error
        // text and busy flag untouched.
        if (IsBusy) return false;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            if (string.IsNullOrWhiteSpace(OrganizationName))
            {
                ErrorMessage = "Enter an organisation name.";
                return false;
            }
            var result = await _organizations.CreateOrganizationAsync(OrganizationName);
            if (!result.Success || result.Data is null)
            {
                // An empty error text from the service falls back to a generic message so the user
                // always sees something.
                ErrorMessage = result.ErrorMessage.Length > 0
                    ? result.ErrorMessage : "Could not create the organisation.";
                return false;
            }
            // The session is reinitialised first, and only then told to select the id returned by
            // the service.
            await _organizationSession.InitializeAsync();
            _organizationSession.Select(result.Data.OrganizationId);
            return true;
        }
        finally
        {
            // Clearing the flag in finally covers the validation return, the service-failure
            // return and any exception, so the guard cannot stay stuck.
            IsBusy = false;
        }
    }
}
