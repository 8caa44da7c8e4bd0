/*
 * Request command that applies a QuoteAction to one quote, with the expected revision and a
 * caller-supplied OperationId, answered with a QuoteDto.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Quotes;
using JobTracker.Shared.Enums.Quotes;

namespace JobTracker.Shared.Commands.Requests.Quotes;

public sealed class ChangeQuoteAction : IRequestCommand<CommandResponse<QuoteDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid QuoteId { get; init; }
  public long ExpectedRevision { get; init; }
  public Guid OperationId { get; init; }
  public QuoteAction Action { get; init; }
}
