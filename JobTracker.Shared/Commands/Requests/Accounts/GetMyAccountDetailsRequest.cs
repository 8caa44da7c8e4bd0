/*
 * Parameterless request whose response wraps a single AccountDto.
 */
namespace JobTracker.Shared.Commands.Requests.Accounts;

public class GetMyAccountDetailsRequest : IRequestCommand<CommandResponse<DTOs.Accounts.AccountDto>>
{
}
