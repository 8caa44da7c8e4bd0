/*
 * Declares calls on the caller's own account: read it, change its display name, list device
 * sessions, and revoke one session or all other sessions. Each returns a CommandResponse, and the
 * typed ones carry the account or session DTOs.
 */
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Accounts;

namespace JobTracker.Client.Core.Services.Accounts.Interfaces;

public interface IAccountsClientService
{
    Task<CommandResponse<AccountDto>> GetMyAccount(CancellationToken cancellationToken = default);

    Task<CommandResponse<AccountDto>> UpdateMyAccountAsync(string displayName, CancellationToken cancellationToken = default);

    Task<CommandResponse<List<DeviceSessionDto>>> GetMyDeviceSessionsAsync(CancellationToken cancellationToken = default);

    Task<CommandResponse> RevokeDeviceSessionAsync(Guid deviceSessionId, CancellationToken cancellationToken = default);

    Task<CommandResponse> RevokeAllOtherDeviceSessionsAsync(CancellationToken cancellationToken = default);
}
