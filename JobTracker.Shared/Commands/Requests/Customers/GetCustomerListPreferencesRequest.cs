/*
 * Asks for one organization's customer list preferences; the organization id is the only input.
 */
using JobTracker.Shared.DTOs.Customers;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Customers;

public sealed class GetCustomerListPreferencesRequest : IRequestCommand<CommandResponse<CustomerListPreferencesDto>>
{
	public Guid OrganizationId { get; init; }
}
