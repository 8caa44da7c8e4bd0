/*
 * Client-side gateway for invoices. Each method hands its request object straight to the shared
 * connection service and returns the resulting task, and the request type fixes the response type.
 * Nothing is checked, cached or retried here.
 */
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Invoices.Interfaces;
using JobTracker.Shared.Commands.Requests.Invoices;
using JobTracker.Shared.DTOs.Invoices;

namespace JobTracker.Client.Core.Services.Invoices;

public sealed class InvoicesClientService : IInvoicesClientService {
	private readonly IConnectionService connection;
	/// <summary>
	/// The connection is the only dependency, and every method uses it.
	/// </summary>
	public InvoicesClientService(IConnectionService connection) { this.connection = connection; }
	public Task<CommandResponse<InvoiceListPreferencesDto>> GetListPreferencesAsync(GetInvoiceListPreferencesRequest request, CancellationToken cancellationToken = default) => connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	public Task<CommandResponse<InvoiceListPreferencesDto>> SaveListPreferencesAsync(SaveInvoiceListPreferencesAction request, CancellationToken cancellationToken = default) => connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	/// <summary>
	/// GetAsync and GetDocumentAsync send different requests, but both answer with an InvoiceDto.
	/// </summary>
	public Task<CommandResponse<InvoiceDto>> GetAsync(GetInvoiceRequest request, CancellationToken cancellationToken = default) => connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	public Task<CommandResponse<InvoiceDto>> GetDocumentAsync(GetInvoiceDocumentRequest request, CancellationToken cancellationToken = default) => connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	/// <summary>
	/// A page request answers with an InvoicePageDto rather than a plain list.
	/// </summary>
	public Task<CommandResponse<InvoicePageDto>> GetPageAsync(GetInvoicesRequest request, CancellationToken cancellationToken = default) => connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	/// <summary>
	/// Every write call, whether it saves, prepares, links or changes, answers with the resulting
	/// InvoiceDto rather than a bare status.
	/// </summary>
	public Task<CommandResponse<InvoiceDto>> SaveAsync(SaveInvoiceAction request, CancellationToken cancellationToken = default) => connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	public Task<CommandResponse<InvoiceDto>> PrepareAsync(PrepareInvoiceRequest request, CancellationToken cancellationToken = default) => connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	public Task<CommandResponse<InvoiceDto>> SetLinkAsync(SetInvoiceLinkAction request, CancellationToken cancellationToken = default) => connection.SendRequestAsync(request, cancellationToken: cancellationToken);
	public Task<CommandResponse<InvoiceDto>> ChangeAsync(ChangeInvoiceAction request, CancellationToken cancellationToken = default) => connection.SendRequestAsync(request, cancellationToken: cancellationToken);
}
