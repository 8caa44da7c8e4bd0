/*
 * Requests one organization's inventory settings; the response wraps an InventorySettingsDto.
 */
using JobTracker.Shared.DTOs.Inventory;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Inventory;

public sealed class GetInventorySettingsRequest : IRequestCommand<CommandResponse<InventorySettingsDto>>
{
	public Guid OrganizationId { get; init; }
}
