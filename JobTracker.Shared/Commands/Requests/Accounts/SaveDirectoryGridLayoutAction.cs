/*
 * Request saving one directory grid's layout in an organization, sending the new and the expected
 * layout, answered with PersonalPreferencesDto.
 */
using JobTracker.Shared.DTOs.Accounts;

namespace JobTracker.Shared.Commands.Requests.Accounts;

public sealed class SaveDirectoryGridLayoutAction : IRequestCommand<CommandResponse<PersonalPreferencesDto>>
{
    public Guid OrganizationId { get; init; }
    public DirectoryGridKind Table { get; init; }
    public DirectoryGridLayoutDto Layout { get; init; } = new();
    public DirectoryGridLayoutDto ExpectedLayout { get; init; } = new();
}
