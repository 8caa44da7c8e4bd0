/*
 * Sends new inventory list preferences together with the preferences the caller expects to
 * replace.
 */
using JobTracker.Shared.DTOs.Inventory;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Inventory;

public sealed class SaveInventoryListPreferencesAction : IRequestCommand<CommandResponse<InventoryListPreferencesDto>>
{
	public Guid OrganizationId { get; init; }
	/// <summary>
	/// The null! default only silences the compiler; if the caller does not set it, it stays null.
	/// </summary>
	public InventoryListPreferencesDto ExpectedPreferences { get; init; } = null!;
	public InventoryListPreferencesDto Preferences { get; init; } = new();
}
