/*
 * Applies one InvoiceAction to an invoice, with an optional issue due date and payment details, an
 * amount, a note, an operation id and an expected revision.
 */
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.Enums.Invoices;
using System.Text.Json.Serialization;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Invoices;

public sealed class ChangeInvoiceAction : IRequestCommand<CommandResponse<InvoiceDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid InvoiceId { get; init; }
	public Guid OperationId { get; init; }
	public long ExpectedRevision { get; init; }
	public DateOnly? IssueDueDate { get; init; }
	public InvoiceAction Action { get; init; }
	public Guid? PaymentId { get; init; }
	public DateOnly? PaymentDate { get; init; }
	/// <summary>
	/// Not nullable, so an action without an amount sends 0.
	/// </summary>
	public decimal Amount { get; init; }
	public string Note { get; init; } = string.Empty;

	/// <summary>
	/// WhenWritingNull leaves the property out of serialized JSON when it is null, rather than
	/// writing it as null.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? CorrectionReason { get; init; }
}
