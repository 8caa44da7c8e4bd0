/*
 * Looks up a single customer by organization and customer id, and the response wraps it as a
 * CustomerDto.
 */
using JobTracker.Shared.DTOs.Customers;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Customers;

public sealed class GetCustomerRequest : IRequestCommand<CommandResponse<CustomerDto>>
{
	public Guid OrganizationId { get; init; }
	public Guid CustomerId { get; init; }
}
