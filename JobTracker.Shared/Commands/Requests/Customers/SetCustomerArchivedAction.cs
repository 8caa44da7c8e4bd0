/*
 * Request setting a customer's archived flag with the expected revision, answered with
 * CustomerDto.
 */
namespace JobTracker.Shared.Commands.Requests.Customers;

public sealed class SetCustomerArchivedAction : IRequestCommand<CommandResponse<DTOs.Customers.CustomerDto>>
{
    public Guid OrganizationId { get; init; }
    public Guid CustomerId { get; init; }
    public long ExpectedRevision { get; init; }
    public bool Archived { get; init; }
}
