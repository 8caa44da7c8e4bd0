/*
 * Request copying personal preferences from SourceOrganizationId into OrganizationId with an
 * expected revision, answered with PersonalPreferencesDto.
 */
namespace JobTracker.Shared.Commands.Requests.Accounts;

public sealed class CopyPersonalPreferencesAction : IRequestCommand<CommandResponse<DTOs.Accounts.PersonalPreferencesDto>>
{
    public Guid OrganizationId { get; init; }
    public Guid SourceOrganizationId { get; init; }
    public long ExpectedRevision { get; init; }
}
