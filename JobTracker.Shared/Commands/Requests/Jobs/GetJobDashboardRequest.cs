/*
 * Request command for an organization's JobDashboardDto; TimeZoneId is a plain string that falls
 * back to "UTC" when left unset.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class GetJobDashboardRequest : IRequestCommand<CommandResponse<JobDashboardDto>>
{
  public Guid OrganizationId { get; init; }
  public string TimeZoneId { get; init; } = "UTC";
}
