/*
 * Request command that sets one member's permission rule, a Selector string paired with a
 * PermissionRuleState, plus the expected revision, answered with an OrganizationAccessDto.
 */
using CyvaTia.Security.Permissions;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Organizations;

namespace JobTracker.Shared.Commands.Requests.Organizations;

public sealed class SetOrganizationMemberPermissionRuleAction : IRequestCommand<CommandResponse<OrganizationAccessDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid AccountId { get; init; }
  public string Selector { get; init; } = string.Empty;
  public PermissionRuleState State { get; init; }
  public long ExpectedRevision { get; init; }
}
