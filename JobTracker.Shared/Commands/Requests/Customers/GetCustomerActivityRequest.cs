/*
 * Identifies one customer in an organization and the page of that customer's activity to fetch.
 */
using JobTracker.Shared.DTOs.Customers;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Customers;

public sealed class GetCustomerActivityRequest : IRequestCommand<CommandResponse<CustomerActivityPageDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid CustomerId { get; init; }
	/// <summary>
	/// Defaults to 1, so an unset value requests the first page.
	/// </summary>
	public int PageNumber { get; init; } = 1;
}
