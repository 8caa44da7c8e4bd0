/*
 * Parameters for a contact export command, answered with a CommandResponse that wraps the export
 * DTO.
 */
using JobTracker.Shared.DTOs.Customers;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Customers;

public sealed class ExportXeroContactsRequest : IRequestCommand<CommandResponse<XeroContactExportDto>>
{
	public Guid OrganizationId { get; init; }
	/// <summary>
	/// Left unset this is false, so a caller must set it to ask for additional people.
	/// </summary>
	public bool IncludeAdditionalPeople { get; init; }
}
