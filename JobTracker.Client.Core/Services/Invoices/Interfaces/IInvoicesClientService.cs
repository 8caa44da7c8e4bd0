/*
 * Declares the typed client gateway for invoice operations. These are list preferences, fetching
 * one invoice or its document, paging, and saving, preparing, linking and changing invoices. Each
 * takes one request or action plus an optional cancellation token and returns a CommandResponse.
 */
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.Commands.Requests.Invoices;
using JobTracker.Shared.DTOs.Invoices;

namespace JobTracker.Client.Core.Services.Invoices.Interfaces;

/// <summary>
/// Typed gateway over the invoices command area's <c>/invoices/*</c> fan
/// (one method per route).
/// </summary>
public interface IInvoicesClientService
{
	Task<CommandResponse<InvoiceListPreferencesDto>> GetListPreferencesAsync(GetInvoiceListPreferencesRequest request, CancellationToken cancellationToken = default);
	Task<CommandResponse<InvoiceListPreferencesDto>> SaveListPreferencesAsync(SaveInvoiceListPreferencesAction request, CancellationToken cancellationToken = default);
	Task<CommandResponse<InvoiceDto>> GetAsync(GetInvoiceRequest request, CancellationToken cancellationToken = default);
	/// <summary>
	/// Returns the same InvoiceDto type as GetAsync, not a separate document payload type.
	/// </summary>
	Task<CommandResponse<InvoiceDto>> GetDocumentAsync(GetInvoiceDocumentRequest request, CancellationToken cancellationToken = default);
	Task<CommandResponse<InvoicePageDto>> GetPageAsync(GetInvoicesRequest request, CancellationToken cancellationToken = default);
	Task<CommandResponse<InvoiceDto>> SaveAsync(SaveInvoiceAction request, CancellationToken cancellationToken = default);
	/// <summary>
	/// Uses a Request type, yet like SaveAsync, SetLinkAsync and ChangeAsync it returns an
	/// InvoiceDto.
	/// </summary>
	Task<CommandResponse<InvoiceDto>> PrepareAsync(PrepareInvoiceRequest request, CancellationToken cancellationToken = default);
	Task<CommandResponse<InvoiceDto>> SetLinkAsync(SetInvoiceLinkAction request, CancellationToken cancellationToken = default);
	Task<CommandResponse<InvoiceDto>> ChangeAsync(ChangeInvoiceAction request, CancellationToken cancellationToken = default);
}
