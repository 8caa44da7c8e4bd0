/*
 * Forwards each quote request or action object over the shared connection service. It returns the
 * CommandResponse that comes back, typed by the DTO expected for that call. No method inspects,
 * validates or changes the request or the response, so failures and nulls are left to the
 * connection service and the caller. Reads (list preferences, document, page, single quote) and
 * changes (save preferences, save, change, set customer, set job) all follow the same path. Only
 * the request type and the response type differ between them.
 */
using System.Threading;
using System.Threading.Tasks;
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Quotes.Interfaces;
using JobTracker.Shared.Commands.Requests.Quotes;
using JobTracker.Shared.DTOs.Quotes;

namespace JobTracker.Client.Core.Services.Quotes;

/// <summary>
/// Sends quote requests and actions over the connection.
/// </summary>
public sealed class QuotesClientService : IQuotesClientService
{
    /// <summary>
    /// The only dependency: every method calls SendRequestAsync on it, passing just the request and
    /// the caller's cancellation token.
    /// </summary>
    private readonly IConnectionService _connection;

    public QuotesClientService(IConnectionService connection) => _connection = connection;

    public Task<CommandResponse<QuoteListPreferencesDto>> GetListPreferencesAsync(GetQuoteListPreferencesRequest request, CancellationToken cancellationToken = default)
        => _connection.SendRequestAsync<CommandResponse<QuoteListPreferencesDto>>(request, cancellationToken: cancellationToken);

    /// <summary>
    /// Saving preferences replies with the same DTO type as reading them.
    /// </summary>
    public Task<CommandResponse<QuoteListPreferencesDto>> SaveListPreferencesAsync(SaveQuoteListPreferencesAction request, CancellationToken cancellationToken = default)
        => _connection.SendRequestAsync<CommandResponse<QuoteListPreferencesDto>>(request, cancellationToken: cancellationToken);

    public Task<CommandResponse<QuoteDocumentDto>> GetDocumentAsync(GetQuoteDocumentRequest request, CancellationToken cancellationToken = default)
        => _connection.SendRequestAsync<CommandResponse<QuoteDocumentDto>>(request, cancellationToken: cancellationToken);

    public Task<CommandResponse<QuotePageDto>> GetPageAsync(GetQuotesRequest request, CancellationToken cancellationToken = default)
        => _connection.SendRequestAsync<CommandResponse<QuotePageDto>>(request, cancellationToken: cancellationToken);

    public Task<CommandResponse<QuoteDto>> GetAsync(GetQuoteRequest request, CancellationToken cancellationToken = default)
        => _connection.SendRequestAsync<CommandResponse<QuoteDto>>(request, cancellationToken: cancellationToken);

    /// <summary>
    /// Save, change, set customer and set job all reply with a QuoteDto, so a caller can take the
    /// quote from the reply without a separate GetAsync.
    /// </summary>
    public Task<CommandResponse<QuoteDto>> SaveAsync(SaveQuoteAction request, CancellationToken cancellationToken = default)
        => _connection.SendRequestAsync<CommandResponse<QuoteDto>>(request, cancellationToken: cancellationToken);

    public Task<CommandResponse<QuoteDto>> ChangeAsync(ChangeQuoteAction request, CancellationToken cancellationToken = default)
        => _connection.SendRequestAsync<CommandResponse<QuoteDto>>(request, cancellationToken: cancellationToken);

    public Task<CommandResponse<QuoteDto>> SetCustomerAsync(SetQuoteCustomerAction request, CancellationToken cancellationToken = default)
        => _connection.SendRequestAsync<CommandResponse<QuoteDto>>(request, cancellationToken: cancellationToken);

    public Task<CommandResponse<QuoteDto>> SetJobAsync(SetQuoteJobAction request, CancellationToken cancellationToken = default)
        => _connection.SendRequestAsync<CommandResponse<QuoteDto>>(request, cancellationToken: cancellationToken);
}
