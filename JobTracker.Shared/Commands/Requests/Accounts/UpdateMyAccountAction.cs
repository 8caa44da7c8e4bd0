/*
 * Request carrying a new display name, answered with an AccountDto.
 */
using JobTracker.Shared.DTOs.Accounts;

namespace JobTracker.Shared.Commands.Requests.Accounts;

public sealed class UpdateMyAccountAction : IRequestCommand<CommandResponse<AccountDto>>
{
    public string DisplayName { get; init; } = string.Empty;
}
