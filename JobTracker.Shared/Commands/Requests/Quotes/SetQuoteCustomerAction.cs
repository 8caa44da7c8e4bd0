/*
 * Request command that sets a quote's customer and contact customer, either of which may be null,
 * with the expected quote revision, answered with a QuoteDto.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Quotes;

namespace JobTracker.Shared.Commands.Requests.Quotes;

public sealed class SetQuoteCustomerAction : IRequestCommand<CommandResponse<QuoteDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid QuoteId { get; init; }
  public long ExpectedRevision { get; init; }
  public Guid? CustomerId { get; init; }
  public Guid? ContactCustomerId { get; init; }
}
