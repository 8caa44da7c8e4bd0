/*
 * Performs a customer merge by reusing the preview request as its selection, together with an
 * operation id and a preview token.
 */
using JobTracker.Shared.DTOs.Customers;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Customers;

public sealed class MergeCustomersAction : IRequestCommand<CommandResponse<CustomerDto>>
{
	public Guid OperationId { get; init; }
	/// <summary>
	/// Starts as a new, empty selection, so it is not null unless a caller sets it to null.
	/// </summary>
	public PreviewCustomerMergeRequest Selection { get; init; } = new();
	public string PreviewToken { get; init; } = string.Empty;
}
