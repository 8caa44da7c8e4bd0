/*
 * Request command that stores quote list preferences; the new Preferences start as a fresh object
 * and a nullable ExpectedPreferences travels beside them.
 */
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.DTOs.Quotes;

namespace JobTracker.Shared.Commands.Requests.Quotes;

public sealed class SaveQuoteListPreferencesAction : IRequestCommand<CommandResponse<QuoteListPreferencesDto>>
{
  public Guid OrganizationId { get; init; }
  public QuoteListPreferencesDto Preferences { get; init; } = new();
  public QuoteListPreferencesDto? ExpectedPreferences { get; init; }
}
