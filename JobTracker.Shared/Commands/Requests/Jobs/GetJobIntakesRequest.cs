/*
 * Request command for a page of an organization's job intakes, filtered by archive flag and search
 * text.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class GetJobIntakesRequest : IRequestCommand<CommandResponse<JobIntakePageDto>>
{
  public Guid OrganizationId { get; init; }
  /// <summary>
  /// Nullable, so null can be sent, but it is false unless set.
  /// </summary>
  public bool? Archived { get; init; } = false;
  public string Search { get; init; } = string.Empty;
  public int PageNumber { get; init; } = 1;
}
