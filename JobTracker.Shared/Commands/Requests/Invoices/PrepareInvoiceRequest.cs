/*
 * Asks for an invoice to be built from a source origin; the response wraps an InvoiceDto.
 */
using JobTracker.Shared.DTOs.Invoices;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Invoices;

public sealed class PrepareInvoiceRequest : IRequestCommand<CommandResponse<InvoiceDto>>
{
	public Guid OrganizationId { get; init; }
	/// <summary>
	/// The null! default leaves this null unless the caller sets it.
	/// </summary>
	public InvoiceOriginDto Source { get; init; } = null!;
}
