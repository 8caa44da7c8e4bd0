/*
 * Request sending new customer list preferences together with the preferences the caller expected,
 * answered with CustomerListPreferencesDto.
 */
namespace JobTracker.Shared.Commands.Requests.Customers;

public sealed class SaveCustomerListPreferencesAction : IRequestCommand<CommandResponse<DTOs.Customers.CustomerListPreferencesDto>>
{
    public Guid OrganizationId { get; init; }
    public DTOs.Customers.CustomerListPreferencesDto ExpectedPreferences { get; init; } = default!;
    public DTOs.Customers.CustomerListPreferencesDto Preferences { get; init; } = new();
}
