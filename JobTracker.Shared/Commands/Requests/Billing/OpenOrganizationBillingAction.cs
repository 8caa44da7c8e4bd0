/*
 * Action taking organization and price ids, answered with a string payload.
 */
namespace JobTracker.Shared.Commands.Requests.Billing;

public sealed class OpenOrganizationBillingAction : IRequestCommand<CommandResponse<string>>
{
    public Guid OrganizationId { get; init; }
    public string PriceId { get; init; }
}
