/*
 * Saves an organization's currency, sales tax settings and default price tax basis against an
 * expected settings revision.
 */
using JobTracker.Shared.DTOs.Inventory;
using JobTracker.Shared.Enums.Inventory;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Inventory;

public sealed class SaveInventorySettingsAction : IRequestCommand<CommandResponse<InventorySettingsDto>>
{
	public Guid OrganizationId { get; init; }
	public long ExpectedRevision { get; init; }
	/// <summary>
	/// This property and Tax both default to non-null values: an empty string and a new settings
	/// object.
	/// </summary>
	public string CurrencyCode { get; init; } = string.Empty;
	public SalesTaxSettingsDto Tax { get; init; } = new();
	public PriceTaxBasis DefaultTaxBasis { get; init; }
}
