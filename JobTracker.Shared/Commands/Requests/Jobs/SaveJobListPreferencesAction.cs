/*
 * Sends new job list preferences together with the preferences the caller expects to replace.
 */
using JobTracker.Shared.DTOs.Jobs;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace JobTracker.Shared.Commands.Requests.Jobs;

public sealed class SaveJobListPreferencesAction : IRequestCommand<CommandResponse<JobListPreferencesDto>>
{
	public Guid OrganizationId { get; init; }
	/// <summary>
	/// The null! default means that, if left unset, this stays null.
	/// </summary>
	public JobListPreferencesDto ExpectedPreferences { get; init; } = null!;
	public JobListPreferencesDto Preferences { get; init; } = new();
}
