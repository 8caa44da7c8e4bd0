/*
 * Sends account commands over the authenticated connection. Each method builds exactly one request
 * or action object and returns the connection's SendRequestAsync task unchanged, with no
 * client-side validation or caching. The methods cover reading and renaming the signed-in account,
 * listing its device sessions, and revoking one session or all other sessions.
 */
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Accounts.Interfaces;
using JobTracker.Shared.Commands.Requests.Accounts;
using JobTracker.Shared.DTOs.Accounts;

namespace JobTracker.Client.Core.Services.Accounts;

/// <summary>
/// Account profile and device sessions exchanged over the authenticated connection.
/// </summary>
public sealed class AccountsClientService(IConnectionService connection) : IAccountsClientService
{
    public Task<CommandResponse<AccountDto>> GetMyAccount(CancellationToken cancellationToken = default) => connection.SendRequestAsync(new GetMyAccountDetailsRequest(), cancellationToken: cancellationToken);

    /// <summary>
    /// A null display name is passed through as it is; this client does not decide what null means.
    /// </summary>
    public Task<CommandResponse<AccountDto>> UpdateMyAccountAsync(string? displayName, CancellationToken cancellationToken = default) =>
        connection.SendRequestAsync(new UpdateMyAccountAction { DisplayName = displayName }, cancellationToken: cancellationToken);

    public Task<CommandResponse<List<DeviceSessionDto>>> GetMyDeviceSessionsAsync(
        CancellationToken cancellationToken = default) =>
        connection.SendRequestAsync(
            new GetMyDeviceSessionsRequest(),
            cancellationToken: cancellationToken);

    /// <summary>
    /// The id is sent without any checks, so an empty or unknown Guid reaches the connection
    /// unchanged.
    /// </summary>
    public Task<CommandResponse> RevokeDeviceSessionAsync(
        Guid deviceSessionId,
        CancellationToken cancellationToken = default) =>
        connection.SendRequestAsync(
            new RevokeMyDeviceSessionAction
            {
                DeviceSessionId = deviceSessionId
            },
            cancellationToken: cancellationToken);

    /// <summary>
    /// The action carries no fields at all, so nothing on the client side selects which sessions
    /// count as other.
    /// </summary>
    public Task<CommandResponse> RevokeAllOtherDeviceSessionsAsync(
        CancellationToken cancellationToken = default) =>
        connection.SendRequestAsync(
            new RevokeAllOtherDeviceSessionsAction(),
            cancellationToken: cancellationToken);
}
