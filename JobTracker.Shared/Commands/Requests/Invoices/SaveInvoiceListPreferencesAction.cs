/*
 * Sends new invoice list preferences together with the preferences the caller expects to replace.
 */
using JobTracker.Shared.DTOs.Invoices;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Invoices;

public sealed class SaveInvoiceListPreferencesAction : IRequestCommand<CommandResponse<InvoiceListPreferencesDto>>
{
	public Guid OrganizationId { get; init; }
	/// <summary>
	/// The null! default only silences the compiler, so an unset value stays null.
	/// </summary>
	public InvoiceListPreferencesDto ExpectedPreferences { get; init; } = null!;
	public InvoiceListPreferencesDto Preferences { get; init; } = new();
}
