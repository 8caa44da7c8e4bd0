/*
 * Attaches or detaches a linked record of a given kind on an invoice, with an operation id and an
 * expected revision.
 */
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.Enums.Invoices;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Invoices;

public sealed class SetInvoiceLinkAction : IRequestCommand<CommandResponse<InvoiceDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid InvoiceId { get; init; }
	public Guid OperationId { get; init; }
	public long ExpectedRevision { get; init; }
	public InvoiceLinkKind Kind { get; init; }
	public Guid RecordId { get; init; }
	/// <summary>
	/// Defaults to true, so Attach is true whenever the caller leaves it unset.
	/// </summary>
	public bool Attach { get; init; } = true;
}
