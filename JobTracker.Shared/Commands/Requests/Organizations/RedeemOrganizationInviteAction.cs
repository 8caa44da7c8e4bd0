/*
 * Request command that redeems an organization invite from three strings, Code, Reference and
 * Token, each empty by default, answered with an OrganizationDto.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class RedeemOrganizationInviteAction
  : IRequestCommand<CommandResponse<OrganizationDto>>
{
  public string Code { get; init; } = string.Empty;
  public string Reference { get; init; } = string.Empty;
  public string Token { get; init; } = string.Empty;
}
