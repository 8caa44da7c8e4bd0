/*
 * Two requests, each with an organization id and expected revision: one links or unlinks a contact
 * customer on a customer, answered with CustomerDto; the other sets a job's nullable customer and
 * contact, optionally copying details, answered with JobDto.
 */
namespace JobTracker.Shared.Commands.Requests.Customers;

public sealed class SetCustomerContactAction : IRequestCommand<CommandResponse<DTOs.Customers.CustomerDto>>
{
    public Guid OrganizationId { get; init; }
    public Guid CustomerId { get; init; }
    public Guid ContactCustomerId { get; init; }
    public long ExpectedRevision { get; init; }
    public bool Linked { get; init; }
}

public sealed class SetJobCustomerAction : IRequestCommand<CommandResponse<DTOs.Jobs.JobDto>>
{
    public Guid OrganizationId { get; init; }
    public Guid JobId { get; init; }
    public long ExpectedRevision { get; init; }
    public Guid? CustomerId { get; init; }
    public Guid? ContactCustomerId { get; init; }
    public bool CopyDetails { get; init; }
}
