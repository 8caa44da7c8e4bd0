/*
 * Declares the quote calls a client can make: list preferences, paged lists, single quotes, quote
 * documents and edits to a quote. Each method takes one request or action object and an optional
 * cancellation token. Each returns a CommandResponse that wraps a DTO.
 */
using JobTracker.Shared.Commands.Requests.Quotes;
using JobTracker.Shared.DTOs.Quotes;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Client.Core.Services.Quotes.Interfaces;

public interface IQuotesClientService
{
    /// <summary>
    /// Reading and saving preferences both return the same QuoteListPreferencesDto type.
    /// </summary>
    Task<CommandResponse<QuoteListPreferencesDto>> GetListPreferencesAsync(
        GetQuoteListPreferencesRequest request,
        CancellationToken cancellationToken = default);

    Task<CommandResponse<QuoteListPreferencesDto>> SaveListPreferencesAsync(
        SaveQuoteListPreferencesAction request,
        CancellationToken cancellationToken = default);

    Task<CommandResponse<QuoteDocumentDto>> GetDocumentAsync(
        GetQuoteDocumentRequest request,
        CancellationToken cancellationToken = default);

    Task<CommandResponse<QuotePageDto>> GetPageAsync(
        GetQuotesRequest request,
        CancellationToken cancellationToken = default);

    Task<CommandResponse<QuoteDto>> GetAsync(
        GetQuoteRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Saving, changing, setting the customer and setting the job all return a QuoteDto, the same
    /// type GetAsync returns.
    /// </summary>
    Task<CommandResponse<QuoteDto>> SaveAsync(
        SaveQuoteAction request,
        CancellationToken cancellationToken = default);

    Task<CommandResponse<QuoteDto>> ChangeAsync(
        ChangeQuoteAction request,
        CancellationToken cancellationToken = default);

    Task<CommandResponse<QuoteDto>> SetCustomerAsync(
        SetQuoteCustomerAction request,
        CancellationToken cancellationToken = default);

    Task<CommandResponse<QuoteDto>> SetJobAsync(
        SetQuoteJobAction request,
        CancellationToken cancellationToken = default);
}
