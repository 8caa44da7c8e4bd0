/*
 * Carries search, status, link, outstanding, job and quote filters, along with sort and paging
 * options, for listing invoices.
 */
using JobTracker.Shared.DTOs.Invoices;
using JobTracker.Shared.Enums.Invoices;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Invoices;

public sealed class GetInvoicesRequest : IRequestCommand<CommandResponse<InvoicePageDto>>
{
	public Guid OrganizationId { get; init; }
	public string Search { get; init; } = string.Empty;
	public InvoiceStatus? Status { get; init; }
	/// <summary>
	/// Sits beside the single Status filter, and both are nullable.
	/// </summary>
	public IReadOnlyList<InvoiceStatus>? Statuses { get; init; }
	public bool ExcludeLinked { get; init; }
	public bool OutstandingOnly { get; init; }
	public Guid? JobId { get; init; }
	public Guid? QuoteId { get; init; }
	/// <summary>
	/// Unlike the other list requests here, this one defaults to sorting by Updated in descending
	/// order.
	/// </summary>
	public InvoiceListColumn SortBy { get; init; } = InvoiceListColumn.Updated;
	public bool SortDescending { get; init; } = true;
	/// <summary>
	/// Named Page rather than PageNumber, and defaults to 1.
	/// </summary>
	public int Page { get; init; } = 1;
}
