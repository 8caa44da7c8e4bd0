/*
 * Request command for one organization's QuoteListPreferencesDto; it holds only the organization
 * id.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Quotes;

namespace JobTracker.Shared.Commands.Requests.Quotes;

public sealed class GetQuoteListPreferencesRequest : IRequestCommand<CommandResponse<QuoteListPreferencesDto>>
{
  public Guid OrganizationId { get; init; }
}
