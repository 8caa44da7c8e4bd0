/*
 * Request saving one desktop window's placement in an organization, sending the new and the
 * expected placement, answered with PersonalPreferencesDto.
 */
using JobTracker.Shared.DTOs.Accounts;
using JobTracker.Shared.Enums.Accounts;

namespace JobTracker.Shared.Commands.Requests.Accounts;

public sealed class SaveWindowPlacementAction : IRequestCommand<CommandResponse<PersonalPreferencesDto>>
{
    public Guid OrganizationId { get; init; }
    public DesktopWindowKind Window { get; init; }
    public WindowPlacementDto Placement { get; init; } = new();
    public WindowPlacementDto ExpectedPlacement { get; init; }
}
