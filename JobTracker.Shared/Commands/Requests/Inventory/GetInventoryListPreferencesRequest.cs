/*
 * Requests one organization's inventory list preferences, using the same DTO type that the save
 * action takes as its expected preferences.
 */
using JobTracker.Shared.DTOs.Inventory;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Inventory;

public sealed class GetInventoryListPreferencesRequest : IRequestCommand<CommandResponse<InventoryListPreferencesDto>>
{
	public Guid OrganizationId { get; init; }
}
