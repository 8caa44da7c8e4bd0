/*
 * Action naming one device session by id; its response carries no payload.
 */
namespace JobTracker.Shared.Commands.Requests.Accounts;

public sealed class RevokeMyDeviceSessionAction : IRequestCommand<CommandResponse>
{
    public Guid DeviceSessionId { get; init; }
}
