/*
 * Request command naming one quote by organization and quote id, answered with a CommandResponse
 * wrapping a QuoteDto.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Quotes;

namespace JobTracker.Shared.Commands.Requests.Quotes;

public sealed class GetQuoteRequest : IRequestCommand<CommandResponse<QuoteDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid QuoteId { get; init; }
}
