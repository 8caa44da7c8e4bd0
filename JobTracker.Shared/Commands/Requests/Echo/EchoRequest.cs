/*
 * Carries a single string; the response wraps a string, and Message defaults to empty.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Echo;

public sealed class EchoRequest : IRequestCommand<CommandResponse<string>>
{
	public string Message { get; init; } = string.Empty;
}
