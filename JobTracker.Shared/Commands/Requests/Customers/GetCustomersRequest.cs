/*
 * Carries search, related-customer, sort, archive and paging options for listing one page of an
 * organization's customers.
 */
using JobTracker.Shared.DTOs.Customers;
using JobTracker.Shared.Enums.Customers;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Customers;

public sealed class GetCustomersRequest : IRequestCommand<CommandResponse<CustomerPageDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid? RelatedToCustomerId { get; init; }
	public bool Incoming { get; init; }
	/// <summary>
	/// Empty rather than null by default, so readers of the request need no null check.
	/// </summary>
	public string Search { get; init; } = string.Empty;
	public CustomerListColumn SortBy { get; init; }
	public bool SortDescending { get; init; }
	/// <summary>
	/// Nullable, with false as the default; null is a third value distinct from both true and
	/// false.
	/// </summary>
	public bool? Archived { get; init; } = false;
	public int PageNumber { get; init; } = 1;
}
