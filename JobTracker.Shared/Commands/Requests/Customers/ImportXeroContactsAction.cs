/*
 * Carries CSV text for a contact import, plus a flag that chooses between a preview and a full
 * run.
 */
using JobTracker.Shared.DTOs.Customers;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Customers;

public sealed class ImportXeroContactsAction : IRequestCommand<CommandResponse<XeroContactImportResultDto>>
{
	public Guid OrganizationId { get; init; }
	public string Csv { get; init; } = string.Empty;
	/// <summary>
	/// Defaults to true, so a request only goes past preview when the caller sets this to false.
	/// </summary>
	public bool PreviewOnly { get; init; } = true;
	/// <summary>
	/// May be null; holds row numbers as long values.
	/// </summary>
	public long[]? ReviewedNewRows { get; init; }
}
