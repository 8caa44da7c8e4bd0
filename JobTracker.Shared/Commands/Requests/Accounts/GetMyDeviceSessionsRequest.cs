/*
 * Parameterless request whose response wraps a list of DeviceSessionDto entries.
 */
namespace JobTracker.Shared.Commands.Requests.Accounts;

public sealed class GetMyDeviceSessionsRequest : IRequestCommand<CommandResponse<List<DTOs.Accounts.DeviceSessionDto>>>
{
}
