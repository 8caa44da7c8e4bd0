/*
 * Request command for one page of an organization's jobs, answered with a JobPageDto. It bundles
 * filters on quote or invoice links, archive state, assignment, status, work setting, dates,
 * staff, customer and search text, plus sorting and paging. Archived starts as false, Search as
 * empty, TimeZoneId as "UTC" and PageNumber as 1. Every other field starts at its type default.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Jobs;
using JobTracker.Shared.Enums.Jobs;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class GetJobsRequest : IRequestCommand<CommandResponse<JobPageDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid? QuoteId { get; init; }
  public Guid? InvoiceId { get; init; }
  public bool ExcludeLinked { get; init; }
  public bool? Archived { get; init; } = false;
  public JobAssignmentFilter AssignmentFilter { get; init; }
  public Guid? AssignedToAccountId { get; init; }
  public bool OutstandingItemsOnly { get; init; }
  public string Search { get; init; } = string.Empty;
  public Guid? CustomerId { get; init; }
  /// <summary>
  /// Both this list and the single Status below can be set on one request.
  /// </summary>
  public IReadOnlyList<JobStatus>? Statuses { get; init; }
  public JobStatus? Status { get; init; }
  public JobWorkSetting? WorkSetting { get; init; }
  public bool IncludeOutstandingItems { get; init; }
  public IReadOnlyList<JobDateFilter>? Dates { get; init; }
  public IReadOnlyList<Guid>? StaffIds { get; init; }
  public bool IncludeUnassigned { get; init; }
  public bool IncludeMine { get; init; }
  public JobDateFilter DateFilter { get; init; }
  /// <summary>
  /// Kept as a string id, defaulting to "UTC" like the dashboard request.
  /// </summary>
  public string TimeZoneId { get; init; } = "UTC";
  public JobListColumn SortBy { get; init; }
  public bool SortDescending { get; init; }
  public int PageNumber { get; init; } = 1;
}
