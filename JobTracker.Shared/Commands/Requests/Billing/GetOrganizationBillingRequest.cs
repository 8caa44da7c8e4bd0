/*
 * Request keyed by organization id, answered with that organization's OrganizationBillingDto.
 */
using JobTracker.Shared.DTOs.Billing;

namespace JobTracker.Shared.Commands.Requests.Billing;

public sealed class GetOrganizationBillingRequest : IRequestCommand<CommandResponse<OrganizationBillingDto>>
{
    public Guid OrganizationId { get; init; }
}
