/*
 * Requests one organization's inventory dashboard; the organization id is its only input.
 */
using JobTracker.Shared.DTOs.Inventory;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Inventory;

public sealed class GetInventoryDashboardRequest : IRequestCommand<CommandResponse<InventoryDashboardDto>>
{
	public Guid OrganizationId { get; init; }
}
