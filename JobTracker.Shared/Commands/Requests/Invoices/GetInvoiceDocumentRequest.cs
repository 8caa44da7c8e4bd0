/*
 * Fetches an invoice by id as an InvoiceDto, with a Receipt flag that defaults to false.
 */
using JobTracker.Shared.DTOs.Invoices;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Invoices;

public sealed class GetInvoiceDocumentRequest : IRequestCommand<CommandResponse<InvoiceDto>>
{
	public Guid OrganizationId { get; init; }
	public bool Receipt { get; init; }
	public Guid InvoiceId { get; init; }
}
