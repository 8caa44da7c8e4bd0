/*
 * Backs the account settings page with a display copy of the account held in UserSessionStore,
 * writing every confirmed server reply back into the store and raising AccountChanged.
 * InitializeAsync loads the account and the device list together once, and force loads them again.
 * Profile save, password change and device sign-out all share IsBusy and either return early or
 * cannot run while it is set; loading devices has its own IsLoadingDevices flag. A profile save
 * that fails without a reply sets NeedsReview, which blocks further saves until UseSavedProfile
 * reloads the server copy. Profile, password and devices each report through their own error and
 * status messages.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JobTracker.Client.Core.Services.Accounts.Interfaces;
using JobTracker.Client.Core.Services.Auth.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Workspace;
using JobTracker.Shared.DTOs.Accounts;

namespace JobTracker.Client.Core.ViewModels.Accounts;

/// <summary>
/// The signed-in account's profile (display name and picture version), password change and
/// device sessions.
/// </summary>
public sealed partial class AccountSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Applies to the trimmed name.
    /// </summary>
    private const int DisplayNameLimit = 120;
    private readonly IAccountsClientService _accounts;
    private readonly IAuthSessionService _auth;
    private readonly UserSessionStore _session;
    /// <summary>
    /// Set before loading starts, so a second InitializeAsync, even while the first runs or after
    /// it failed, does nothing unless force is passed.
    /// </summary>
    private bool _loaded;

    public AccountSettingsViewModel(IAccountsClientService accounts, IAuthSessionService auth, UserSessionStore session)
    {
        _accounts = accounts;
        _auth = auth;
        _session = session;
        // Fills the fields from the session copy at once, so the page shows cached values before
        // any server reply.
        Project();
    }

    /// <summary>
    /// A change to DisplayName also notifies AccountInitials, which is computed from it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AccountInitials))] private string _displayName = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string? _profileImageVersion;
    [ObservableProperty] private string _createdDisplay = string.Empty;
    [ObservableProperty] private string _lastLoginDisplay = string.Empty;
    [ObservableProperty] private string _currentPassword = string.Empty;
    [ObservableProperty] private string _newPassword = string.Empty;
    [ObservableProperty] private string _confirmPassword = string.Empty;
    [ObservableProperty] private string _generalErrorMessage = string.Empty;
    [ObservableProperty] private string _profileErrorMessage = string.Empty;
    [ObservableProperty] private string _profileStatusMessage = string.Empty;
    [ObservableProperty] private string _passwordErrorMessage = string.Empty;
    [ObservableProperty] private string _passwordStatusMessage = string.Empty;
    [ObservableProperty] private string _devicesErrorMessage = string.Empty;
    [ObservableProperty] private string _devicesStatusMessage = string.Empty;
    /// <summary>
    /// Any change re-queries whether both device commands can run.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RemoveDeviceCommand), nameof(SignOutOtherDevicesCommand))] private bool _isBusy;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RemoveDeviceCommand), nameof(SignOutOtherDevicesCommand))] private bool _isLoadingDevices;
    /// <summary>
    /// Set when a profile save could not be confirmed; the name stays read-only until the saved
    /// profile is reloaded.
    /// </summary>
    [ObservableProperty] private bool _needsReview;

    public string AccountInitials => WorkspaceOrganizationChoice.InitialsFor(DisplayName);
    public ObservableCollection<DeviceSessionViewModel> DeviceSessions { get; } = [];
    /// <summary>
    /// Computed from the collection; LoadDevicesAsync raises its change notice after each reload.
    /// </summary>
    public bool HasOtherDeviceSessions => DeviceSessions.Any(device => !device.IsCurrent);
    /// <summary>Raised after the session's account copy changed, so the shell can redraw it.</summary>
    public event Action? AccountChanged;

    public async Task InitializeAsync(CancellationToken cancellationToken = default, bool force = false)
    {
        if (_loaded && !force) return;
        _loaded = true;
        GeneralErrorMessage = string.Empty;
        // Both loads catch their own failures and set their own messages, so one failing does not
        // stop the other and WhenAll does not throw.
        await Task.WhenAll(LoadAccountAsync(keepEdits: true, cancellationToken), LoadDevicesAsync(cancellationToken));
    }

    /// <summary>Records the version the image service returned (null after a removal).</summary>
    public void ApplyProfileImageVersion(string? version)
    {
        ProfileImageVersion = version;
        // The session copy is updated too, so a later Project keeps the new version.
        _session.ProfileImageVersion = version;
        AccountChanged?.Invoke();
    }

    private void Project(bool keepName = false)
    {
        // keepName keeps a name the user has typed but not saved.
        if (!keepName) DisplayName = _session.DisplayName;
        Email = _session.Email;
        ProfileImageVersion = _session.ProfileImageVersion;
        // A default CreatedUtc shows as blank, and a missing LastLoginUtc shows as "Not recorded".
        CreatedDisplay = _session.CreatedUtc == default ? string.Empty : Local(_session.CreatedUtc, "d MMMM yyyy");
        LastLoginDisplay = _session.LastLoginUtc is { } last ? Local(last, "d MMM yyyy, h:mm tt") : "Not recorded";
    }

    private static string Local(DateTime utc, string format) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString(format, CultureInfo.CurrentCulture);

    private async Task<bool> LoadAccountAsync(bool keepEdits, CancellationToken cancellationToken = default)
    {
        // A name typed but not saved survives a background reload.
        var edited = keepEdits && DisplayName != _session.DisplayName;
        try
        {
            var response = await _accounts.GetMyAccount(cancellationToken);
            // On a failed or empty response the session copy is left unchanged, and false tells
            // UseSavedProfile that nothing was confirmed.
            if (response is not { Success: true, Data: { } account })
            {
                GeneralErrorMessage = response?.ErrorMessage ?? "Your account details could not be loaded.";
                return false;
            }
            _session.Apply(account);
            Project(edited);
            AccountChanged?.Invoke();
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch
        {
            // Cancellation returns false without a message; every other exception shows the
            // connection message.
            GeneralErrorMessage = "Your account details could not be loaded. Check your connection.";
            return false;
        }
    }

    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        // A save is refused while one is running or while the last save's outcome is unknown.
        if (IsBusy || NeedsReview) return;
        ProfileErrorMessage = ProfileStatusMessage = GeneralErrorMessage = string.Empty;
        // DisplayName may have been set to null through binding, so it is treated as empty.
        var name = DisplayName?.Trim() ?? string.Empty;
        // Example: "   " trims to length 0 and 121 characters exceeds the limit; both set the
        // error without calling the server.
        if (name.Length == 0 || name.Length > DisplayNameLimit)
        {
            ProfileErrorMessage = $"Enter a display name of up to {DisplayNameLimit} characters.";
            return;
        }
        IsBusy = true;
        try
        {
            var response = await _accounts.UpdateMyAccountAsync(name);
            if (response is not { Success: true, Data: { } account })
            {
                ProfileErrorMessage = response?.ErrorMessage ?? "The profile could not be saved.";
                return;
            }
            _session.Apply(account);
            // Project without keepName replaces the typed text with the name the server accepted.
            Project();
            ProfileStatusMessage = "Profile saved.";
            AccountChanged?.Invoke();
        }
        catch
        {
            // The server may have stored the name without replying, so the saved copy must be
            // reviewed before another save.
            NeedsReview = true;
            // NeedsReview stays set until UseSavedProfile reloads successfully.
            GeneralErrorMessage = "The profile change could not be confirmed. Use the saved profile to check it before trying again.";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task UseSavedProfileAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        GeneralErrorMessage = ProfileErrorMessage = ProfileStatusMessage = string.Empty;
        try
        {
            // keepEdits false discards the typed name; NeedsReview is cleared only when the reload
            // succeeds.
            if (await LoadAccountAsync(keepEdits: false)) NeedsReview = false;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        if (IsBusy) return;
        PasswordErrorMessage = PasswordStatusMessage = string.Empty;
        // The current password only has to be non-empty, while the new one must contain a
        // non-whitespace character.
        if (string.IsNullOrEmpty(CurrentPassword) || string.IsNullOrWhiteSpace(NewPassword))
        {
            PasswordErrorMessage = "Enter your current password and a new password.";
            return;
        }
        // An exact, case-sensitive comparison; a mismatch never reaches the server.
        if (NewPassword != ConfirmPassword)
        {
            PasswordErrorMessage = "Passwords do not match.";
            return;
        }
        IsBusy = true;
        try
        {
            var result = await _auth.ChangePasswordAsync(CurrentPassword, NewPassword);
            if (!result.IsSuccess)
            {
                PasswordErrorMessage = string.IsNullOrWhiteSpace(result.Reason) ? "The password could not be changed." : result.Reason;
                return;
            }
            // The fields are cleared only on success; a refused change keeps them for another try.
            CurrentPassword = NewPassword = ConfirmPassword = string.Empty;
            PasswordStatusMessage = "Password changed.";
        }
        catch
        {
            // An exception leaves it unknown whether the change was applied, so the message does
            // not claim either outcome.
            PasswordErrorMessage = "The password change could not be confirmed. Check your connection and sign in with the password that works.";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private Task RefreshDevicesAsync() => LoadDevicesAsync();

    private async Task LoadDevicesAsync(CancellationToken cancellationToken = default)
    {
        // A refresh requested while one runs is dropped rather than queued.
        if (IsLoadingDevices) return;
        IsLoadingDevices = true;
        DevicesErrorMessage = string.Empty;
        try
        {
            var response = await _accounts.GetMyDeviceSessionsAsync(cancellationToken);
            if (response is not { Success: true, Data: { } sessions })
            {
                DevicesErrorMessage = response?.ErrorMessage ?? "Your devices could not be loaded.";
                return;
            }
            // Cleared only after a successful reply, so a failed refresh keeps the old list.
            DeviceSessions.Clear();
            // The current device is listed first.
            foreach (var session in sessions.OrderByDescending(session => session.IsCurrent))
                DeviceSessions.Add(new DeviceSessionViewModel(session));
        }
        catch (OperationCanceledException) { }
        catch { DevicesErrorMessage = "Your devices could not be loaded. Check your connection."; }
        finally
        {
            // Runs on every outcome; collection changes do not raise these notifications
            // themselves, so they are raised here.
            IsLoadingDevices = false;
            OnPropertyChanged(nameof(HasOtherDeviceSessions));
            SignOutOtherDevicesCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// The device's own CanRemove flag must allow it, and neither busy flag may be set.
    /// </summary>
    private bool CanRemoveDevice(DeviceSessionViewModel? device) => device is { CanRemove: true } && !IsBusy && !IsLoadingDevices;

    [RelayCommand(CanExecute = nameof(CanRemoveDevice))]
    private Task RemoveDeviceAsync(DeviceSessionViewModel? device) => device is null || !CanRemoveDevice(device)
        ? Task.CompletedTask
        : RevokeAsync(() => _accounts.RevokeDeviceSessionAsync(device.DeviceSessionId), $"{device.DeviceName} was signed out.");

    private bool CanSignOutOtherDevices => HasOtherDeviceSessions && !IsBusy && !IsLoadingDevices;

    [RelayCommand(CanExecute = nameof(CanSignOutOtherDevices))]
    private Task SignOutOtherDevicesAsync() => CanSignOutOtherDevices
        ? RevokeAsync(() => _accounts.RevokeAllOtherDeviceSessionsAsync(), "Your other devices were signed out.")
        : Task.CompletedTask;

    private async Task RevokeAsync(Func<Task<TELRATRONet.Base.Shared.Commands.Responses.CommandResponse>> revoke, string done)
    {
        // Setting IsBusy disables both device commands until the request ends.
        IsBusy = true;
        DevicesErrorMessage = DevicesStatusMessage = string.Empty;
        try
        {
            var response = await revoke();
            // A null response, or one without Success, counts as a failure.
            if (response?.Success != true)
                DevicesErrorMessage = response?.ErrorMessage ?? "The device could not be signed out.";
            else DevicesStatusMessage = done;
        }
        catch { DevicesErrorMessage = "The sign-out could not be confirmed. Refresh the device list to check it."; }
        finally { IsBusy = false; }
        // The list is read again either way, so it shows what the server now holds.
        await LoadDevicesAsync();
    }
}
