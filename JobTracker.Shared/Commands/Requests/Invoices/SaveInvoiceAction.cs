/*
 * Saves an invoice's details, customer, contact, due date and references, and can tie the invoice
 * to a source origin with its fingerprint.
 */
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.DTOs.Quotes;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Invoices;

public sealed class SaveInvoiceAction : IRequestCommand<CommandResponse<InvoiceDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid InvoiceId { get; init; }
	public Guid OperationId { get; init; }
	public long ExpectedRevision { get; init; }
	public InvoiceOriginDto? Source { get; init; }
	/// <summary>
	/// The null! default means this stays null when unset, even though its type is not nullable.
	/// </summary>
	public string SourceFingerprint { get; init; } = null!;
	public bool AcceptSourceQuote { get; init; }
	public Guid? CustomerId { get; init; }
	public Guid? ContactCustomerId { get; init; }
	public DateOnly? DueDate { get; init; }
	public SalesDocumentDetailsDto Details { get; init; } = new();
	/// <summary>
	/// Defaults to the string UTC when the caller gives no time zone.
	/// </summary>
	public string TimeZoneId { get; init; } = "UTC";
	public IReadOnlyList<InvoiceLinkDto> References { get; init; } = [];
}
