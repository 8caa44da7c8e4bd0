/*
 * Loads a single invoice by organization and invoice id, and the response wraps it as an
 * InvoiceDto.
 */
using JobTracker.Shared.DTOs.Invoices;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Invoices;

public sealed class GetInvoiceRequest : IRequestCommand<CommandResponse<InvoiceDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid InvoiceId { get; init; }
}
