/*
 * Request command that creates an organization from just a name, which is empty by default,
 * answered with an OrganizationDto.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class CreateOrganizationAction : IRequestCommand<CommandResponse<OrganizationDto>>
{
  public string OrganizationName { get; init; } = string.Empty;
}
