/*
 * Carries proposed customer details and the revision the caller expects, in order to preview an
 * update to one customer.
 */
using JobTracker.Shared.DTOs.Customers;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Customers;

public sealed class PreviewCustomerUpdateRequest : IRequestCommand<CommandResponse<CustomerUpdatePreviewDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid CustomerId { get; init; }
	public long ExpectedRevision { get; init; }
	/// <summary>
	/// Starts as a new empty details object, so it is not null by default.
	/// </summary>
	public CustomerDetailsDto Details { get; init; } = new();
}
