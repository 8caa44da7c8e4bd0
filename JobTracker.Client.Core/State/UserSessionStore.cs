using CommunityToolkit.Mvvm.ComponentModel;
using JobTracker.Client.Core.Logging;
using JobTracker.Client.Core.Services.Accounts.Interfaces;
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Shared.Enums.Accounts;
using Microsoft.Extensions.Logging;

namespace JobTracker.Client.Core.State;

/// <summary>Stores the connected user's current account information for a session.</summary>
public partial class UserSessionStore : ObservableObject
{
    /// <summary>Initializes how the connected user's current account information is retrieved.</summary>
    public UserSessionStore(IAccountsClientService accountsService, ILogger<UserSessionStore>? logger = null)
    {
        _accountsService = accountsService;
        _logger = logger;
        _displayName = string.Empty;
        _email = string.Empty;
    }

    /// <summary>Gets when the account was created.</summary>
    public DateTime CreatedUtc { get; set; }

    /// <summary>Gets the user's current account's email.</summary>
    [ObservableProperty]
    private string _email;

    [ObservableProperty]
    private Guid _accountId;

    /// <summary>Gets the user's current account's display name.</summary>
    [ObservableProperty]
    private string _displayName;

    /// <summary>Gets the user's current account's status.</summary>
    [ObservableProperty]
    private AccountStatus _status;

    /// <summary>Gets whether the user's current account has administrator privileges.</summary>
    [ObservableProperty]
    private bool _isAdministrator;

    /// <summary>Gets the user's current account's profile image version. Null when the account has a default image.</summary>
    [ObservableProperty]
    private string? _profileImageVersion;

    /// <summary>Gets the last successful login time for the user's current account.</summary>
    public DateTime? LastLoginUtc { get; set; }

    /// <summary>Initializes the account's current information from the server and returns whether it was loaded.</summary>
    public Task<bool> InitializeAsync() => LoadAccountAsync();

    /// <summary>Applies a server account snapshot to the user's current account.</summary>
    public void Apply(AccountDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        AccountId = dto.AccountId;
        DisplayName = dto.DisplayName;
        Email = dto.Email;
        Status = dto.Status;
        IsAdministrator = dto.IsAdministrator;
        ProfileImageVersion = dto.ProfileImageVersion;
        CreatedUtc = dto.CreatedUtc;
        LastLoginUtc = dto.LastLoginUtc;
    }

    /// <summary>Clears account information, including on sign-out, connection loss, or reconnect.</summary>
    public void Reset()
    {
        // Bumping the generation makes any account load begun before this reset drop its result.
        Interlocked.Increment(ref _generation);
        AccountId = Guid.Empty;
        DisplayName = string.Empty;
        Email = string.Empty;
        Status = default;
        IsAdministrator = false;
        ProfileImageVersion = null;
        CreatedUtc = default;
        LastLoginUtc = null;
    }

    private readonly IAccountsClientService _accountsService;
    private readonly ILogger<UserSessionStore>? _logger;

    // Reconnect resets the session, and a snapshot begun before it - whose
    // request the reconnect cannot cancel - must apply to nothing.
    private long _generation;

    private async Task<bool> LoadAccountAsync()
    {
        // The generation is read before the request, so a reset during it is detected afterward.
        var generation = Interlocked.Read(ref _generation);
        try
        {
            var response = await _accountsService.GetMyAccount();
            // A failed or empty response, or one that finished after a reset, applies nothing and
            // reports false.
            if (response is not { Success: true, Data: { } account } || generation != Interlocked.Read(ref _generation))
                return false;
            Apply(account);
            return true;
        }
        catch (Exception ex)
        {
            // The logger is optional; without it a failure is only reported as false.
            if (_logger is not null)
                JobTrackerLog.AccountSnapshotFailed(_logger, ex);
            return false;
        }
    }
}
