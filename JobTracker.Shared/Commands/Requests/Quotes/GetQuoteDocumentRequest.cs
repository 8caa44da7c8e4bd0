/*
 * Request command for a quote's document; Version is nullable, so a request may leave it out.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Quotes;

namespace JobTracker.Shared.Commands.Requests.Quotes;

public sealed class GetQuoteDocumentRequest : IRequestCommand<CommandResponse<QuoteDocumentDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid QuoteId { get; init; }
  public int? Version { get; init; }
}
