/*
 * Request command for a page of an organization's quotes, filtered by invoice link, a status list
 * or single status, search text, job and customer.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Quotes;

namespace JobTracker.Shared.Commands.Requests.Quotes;

public sealed class GetQuotesRequest : IRequestCommand<CommandResponse<QuotePageDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid? InvoiceId { get; init; }
  public bool ExcludeLinked { get; init; }
  public IReadOnlyList<QuoteStatus>? Statuses { get; init; }
  public string Search { get; init; } = string.Empty;
  public QuoteStatus? Status { get; init; }
  public Guid? JobId { get; init; }
  public Guid? CustomerId { get; init; }
  /// <summary>
  /// Unless set, it sorts by Updated with SortDescending true and starts on page 1.
  /// </summary>
  public QuoteListColumn SortBy { get; init; } = QuoteListColumn.Updated;
  public bool SortDescending { get; init; } = true;
  public int PageNumber { get; init; } = 1;
}
