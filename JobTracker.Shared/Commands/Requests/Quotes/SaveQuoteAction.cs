/*
 * Request command that saves a quote's details with an operation id and expected revision. It has
 * an optional customer, contact and source job, the job with its own expected revision, and a flag
 * to issue on save.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Quotes;

namespace JobTracker.Shared.Commands.Requests.Quotes;

public sealed class SaveQuoteAction : IRequestCommand<CommandResponse<QuoteDto>>
{
  public Guid OrganizationId { get; init; }
  public Guid QuoteId { get; init; }
  public Guid OperationId { get; init; }
  public long ExpectedRevision { get; init; }
  public Guid? CustomerId { get; init; }
  public Guid? ContactCustomerId { get; init; }
  public Guid? SourceJobId { get; init; }
  public long? ExpectedJobRevision { get; init; }
  public QuoteDetailsDto Details { get; init; } = new();
  public bool IssueOnSave { get; init; }
  /// <summary>
  /// Nullable here, unlike the "UTC" default on the list requests.
  /// </summary>
  public string? TimeZoneId { get; init; }
}
