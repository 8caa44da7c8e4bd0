/*
 * Request command with no fields, answered with a list of OrganizationDto inside a
 * CommandResponse.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class GetMyOrganizationsRequest : IRequestCommand<CommandResponse<List<OrganizationDto>>>
{
}
