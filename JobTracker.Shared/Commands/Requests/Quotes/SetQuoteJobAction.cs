/*
 * Request command that pairs a quote with a job, carrying expected revisions for both; Attach is
 * true by default, so the other case needs it set to false.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Quotes;

namespace JobTracker.Shared.Commands.Requests.Quotes;

public sealed class SetQuoteJobAction : IRequestCommand<CommandResponse<QuoteDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid QuoteId { get; init; }
  public Guid JobId { get; init; }
  public long ExpectedQuoteRevision { get; init; }
  public long ExpectedJobRevision { get; init; }
  public bool Attach { get; init; } = true;
}
