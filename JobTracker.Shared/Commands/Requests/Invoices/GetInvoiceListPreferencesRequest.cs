/*
 * Requests one organization's invoice list preferences; the organization id is its only input.
 */
using JobTracker.Shared.DTOs.Invoices;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Invoices;

public sealed class GetInvoiceListPreferencesRequest : IRequestCommand<CommandResponse<InvoiceListPreferencesDto>>
{
	public Guid OrganizationId { get; init; }
}
