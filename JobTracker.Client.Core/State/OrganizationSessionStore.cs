using CommunityToolkit.Mvvm.ComponentModel;
using CyvaTia.Security.Permissions.Snapshots;
using JobTracker.Client.Core.Services.Abstractions;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Client.Core.State;

/// <summary>
/// Caches the signed-in user's organization memberships and active selection.
/// </summary>
/// <param name="organizationsService">Transport for memberships and organization read models.</param>
/// <param name="preferences">Durable client preference store for the selected organization.</param>
public partial class OrganizationSessionStore(IOrganizationsClientService organizationsService, IPreferencesService preferences) : ObservableObject, IAsyncDisposable
{
    private const string SelectedOrganizationKey = "organizations.last_selected";
    private readonly SemaphoreSlim _initializeGate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private int _generation;
    private int _disposed;

    /// <summary>
    /// Gets the organizations loaded for the active user.
    /// </summary>
    public IReadOnlyList<OrganizationDto> Organizations { get; private set; } = [];
    
    /// <summary>
    /// Gets the currently selected organization, when the user belongs to one or more organizations.
    /// </summary>
    [ObservableProperty]
    private OrganizationDto? _selected;

    /// <summary>
    /// Loads organizations for the authenticated user and restores the durable current selection.
    /// </summary>
    public async Task<bool> InitializeAsync()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // The generation is read before any awaiting. If Reset runs while the request is in
        // flight, the counter moves on and the stale result is discarded without overwriting the
        // cleared state.
        int generation = Volatile.Read(ref _generation);
        CancellationToken lifetime = _lifetime.Token;
        // Only one initialization runs at a time. Waiting on the lifetime token lets DisposeAsync
        // cancel callers that are still queued.
        await _initializeGate.WaitAsync(lifetime);
        try
        {
            lifetime.ThrowIfCancellationRequested();
            var result = await organizationsService.GetMyOrganizationsAsync();
            // Returns false without touching Organizations or Selected, so a failed, cancelled or
            // superseded load leaves the current state as it was.
            if (lifetime.IsCancellationRequested || generation != Volatile.Read(ref _generation) || !result.Success || result.Data is null)
                return false;

            Organizations = result.Data;
            // A missing or unparsable stored value falls back to an empty string, which fails to
            // parse. In that case no saved selection is applied.
            bool hasSavedId = Guid.TryParse(preferences.Get(SelectedOrganizationKey, string.Empty), out Guid savedId);
            Selected = hasSavedId ? Organizations.FirstOrDefault(organization => organization.OrganizationId == savedId) : null;
            // A saved id that is no longer a membership leaves Selected null. A lone membership is
            // then auto-selected, while two or more leave RequiresSelection true. An
            // auto-selection is not persisted.
            Selected ??= Organizations.Count == 1 ? Organizations[0] : null;
            return true;
        }
        finally
        {
            _initializeGate.Release();
        }
    }

    /// <summary>
    /// Gets whether more than one organization membership exists but no organization is selected.
    /// </summary>
    public bool RequiresSelection => Selected is null && Organizations.Count > 1;

    /// <summary>
    /// Gets whether the signed-in user does not belong to any organization.
    /// </summary>
    public bool HasNoOrganizations => Organizations.Count == 0;

    /// <summary>
    /// Selects a membership and persists it for the next launch.
    /// </summary>
    /// <param name="organizationId">Known membership identifier.</param>
    /// <remarks>Clears the selection and persists nothing unless the identifier matches one of <see cref="Organizations"/>.</remarks>
    public void Select(Guid organizationId)
    {
        // An unknown id clears the selection. Only a matching id is written to preferences, so a
        // bad id never overwrites the stored choice.
        Selected = Organizations.FirstOrDefault(organization => organization.OrganizationId == organizationId);
        if (Selected is not null)
            preferences.Set(SelectedOrganizationKey, Selected.OrganizationId.ToString("D"));
    }

    /// <summary>
    /// Replaces only the selected organization's permission snapshot and preserves identity state.
    /// </summary>
    /// <param name="permissionSnapshot">Effective rights computed for the current membership.</param>
    public void UpdateSelectedPermissionSnapshot(EffectivePermissionSnapshot permissionSnapshot)
    {
        ArgumentNullException.ThrowIfNull(permissionSnapshot);
        if (Selected is null)
            return;

        ReplaceSelected(new OrganizationDto
        {
            OrganizationId = Selected.OrganizationId,
            Name = Selected.Name,
            LogoImageVersion = Selected.LogoImageVersion,
            IsOwner = Selected.IsOwner,
            CreatedUtc = Selected.CreatedUtc,
            PermissionSnapshot = permissionSnapshot,
            Subscription = Selected.Subscription
        });
    }

    /// <summary>
    /// Applies the committed profile returned by an authorized update.
    /// </summary>
    /// <param name="profile">Updated values for the currently selected organization.</param>
    public void UpdateSelectedProfile(OrganizationProfileDto profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // A profile for a different organization is ignored, which prevents values committed
        // elsewhere from being applied to the current selection.
        if (Selected is null || Selected.OrganizationId != profile.OrganizationId)
            return;
        ReplaceSelected(new OrganizationDto
        {
            OrganizationId = Selected.OrganizationId,
            Name = profile.Name,
            LogoImageVersion = profile.LogoImageVersion,
            IsOwner = Selected.IsOwner,
            CreatedUtc = Selected.CreatedUtc,
            PermissionSnapshot = Selected.PermissionSnapshot,
            Subscription = Selected.Subscription
        });
    }

    /// <summary>
    /// Applies the committed server logo version after an authorized upload.
    /// </summary>
    /// <param name="logoImageVersion">Server-computed version for the stored image.</param>
    public void UpdateSelectedLogoVersion(string logoImageVersion)
    {
        if (Selected is null)
            return;
        ReplaceSelected(new OrganizationDto
        {
            OrganizationId = Selected.OrganizationId,
            Name = Selected.Name,
            LogoImageVersion = logoImageVersion,
            IsOwner = Selected.IsOwner,
            CreatedUtc = Selected.CreatedUtc,
            PermissionSnapshot = Selected.PermissionSnapshot,
            Subscription = Selected.Subscription
        });
    }

    private void ReplaceSelected(OrganizationDto updated)
    {
        // The list is rebuilt with the new instance so that Organizations and Selected refer to
        // the same object. If the id is not in the list, only Selected changes.
        Organizations = [.. Organizations.Select(organization => organization.OrganizationId == updated.OrganizationId ? updated : organization)];
        // Setting Selected goes through the generated property, so change notification fires for
        // bound views.
        Selected = updated;
    }

    /// <summary>Invalidates loads whose authentication generation has ended.</summary>
    public void Reset()
    {
        // Bumping the generation makes any InitializeAsync already awaiting the server return
        // false instead of restoring the previous user's memberships.
        Interlocked.Increment(ref _generation);
        Organizations = [];
        Selected = null;
    }

    /// <summary>Stops retained session work and releases its synchronization primitives.</summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds, so repeated disposal is a no-op.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Cancelling first releases queued waiters on the gate.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        // Acquiring the gate waits for a running initialization to leave its critical section, so
        // the semaphore is never disposed while it is still held.
        await _initializeGate.WaitAsync().ConfigureAwait(false);
        _initializeGate.Dispose();
        _lifetime.Dispose();
        GC.SuppressFinalize(this);
    }
}
