/*
 * Request, scoped by OrganizationId, answered with a PersonalPreferencesDto.
 */
namespace JobTracker.Shared.Commands.Requests.Accounts;

public sealed class GetPersonalPreferencesRequest : IRequestCommand<CommandResponse<DTOs.Accounts.PersonalPreferencesDto>>
{
    public Guid OrganizationId { get; init; }
}
