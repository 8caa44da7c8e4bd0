/*
 * Request sending a PersonalPreferencesDto for one organization, answered with a
 * PersonalPreferencesDto.
 */
namespace JobTracker.Shared.Commands.Requests.Accounts;

public sealed class SavePersonalPreferencesAction : IRequestCommand<CommandResponse<DTOs.Accounts.PersonalPreferencesDto>>
{
    public Guid OrganizationId { get; init; }
    public DTOs.Accounts.PersonalPreferencesDto Preferences { get; init; } = new();
}
