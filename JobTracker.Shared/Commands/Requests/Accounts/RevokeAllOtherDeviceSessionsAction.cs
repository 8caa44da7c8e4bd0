/*
 * Parameterless action whose response is a CommandResponse with no payload.
 */
namespace JobTracker.Shared.Commands.Requests.Accounts;

public sealed class RevokeAllOtherDeviceSessionsAction : IRequestCommand<CommandResponse>
{
}
