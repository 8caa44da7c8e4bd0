/*
 * Sends new job creation preferences together with the preferences the caller expects to replace.
 */
using JobTracker.Shared.DTOs.Jobs;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class SaveJobCreationPreferencesAction : IRequestCommand<CommandResponse<JobCreationPreferencesDto>>
{
	public Guid OrganizationId { get; init; }
	/// <summary>
	/// The null! default means an unset value stays null, despite the non-nullable type.
	/// </summary>
	public JobCreationPreferencesDto ExpectedPreferences { get; init; } = null!;
	public JobCreationPreferencesDto Preferences { get; init; } = new();
}
