/*
 * Request saving one customer's details in an organization, answered with CustomerDto. It carries
 * an operation id, an expected revision, a preview token and a matching-jobs flag, plus nullable
 * source job and quote ids, each paired with a nullable expected revision.
 */
namespace JobTracker.Shared.Commands.Requests.Customers;

public sealed class SaveCustomerAction : IRequestCommand<CommandResponse<DTOs.Customers.CustomerDto>>
{
    public Guid OrganizationId { get; init; }
    public Guid CustomerId { get; init; }
    public Guid OperationId { get; init; }
    public long ExpectedRevision { get; init; }
    public DTOs.Customers.CustomerDetailsDto Details { get; init; } = new();
    public string PreviewToken { get; init; } = string.Empty;
    public bool UpdateMatchingJobs { get; init; }
    public Guid? SourceJobId { get; init; }
    public long? ExpectedJobRevision { get; init; }
    public Guid? SourceQuoteId { get; init; }
    public long? ExpectedQuoteRevision { get; init; }
}
