using CyteTro.Base.Shared.Commands.Responses;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Client.Core.Services.Jobs.Interfaces;

/// <summary>
/// Typed gateway over job and intake operations; each method takes its own request or action type
/// and returns a CommandResponse.
/// </summary>
public interface IJobsClientService
{
	/// <summary>
	/// Returns the stock a job needs, for checking against the catalogue before work starts.
	/// </summary>
	Task<CommandResponse<JobStockRequirementsDto>> GetStockRequirementsAsync(GetJobStockRequirementsRequest request, CancellationToken cancellationToken = default);
	Task<CommandResponse<JobMembersDto>> GetMembersAsync(GetJobMembersRequest request, CancellationToken cancellationToken = default);
	Task<CommandResponse<JobCreationPreferencesDto>> GetCreationPreferencesAsync(GetJobCreationPreferencesRequest request, CancellationToken cancellationToken = default);
	Task<CommandResponse<JobCreationPreferencesDto>> SaveCreationPreferencesAsync(SaveJobCreationPreferencesAction request, CancellationToken cancellationToken = default);
	Task<CommandResponse<JobDashboardDto>> GetDashboardAsync(GetJobDashboardRequest request, CancellationToken cancellationToken = default);
	Task<CommandResponse<JobDto>> SetArchivedAsync(SetJobArchivedAction request, CancellationToken cancellationToken = default);
	/// <summary>
	/// Intakes are archived on their own, apart from jobs, and the call returns the intake rather
	/// than a job.
	/// </summary>
	Task<CommandResponse<JobIntakeDto>> SetIntakeArchivedAsync(SetJobIntakeArchivedAction request, CancellationToken cancellationToken = default);
	Task<CommandResponse<JobPerformerNamesDto>> GetPerformerNamesAsync(GetJobPerformerNamesRequest request, CancellationToken cancellationToken = default);
	Task<CommandResponse<JobCompletionPageDto>> GetCompletionsAsync(GetJobCompletionsRequest request, CancellationToken cancellationToken = default);
	/// <summary>
	/// Records items coming back from a job and returns the whole updated job.
	/// </summary>
	Task<CommandResponse<JobDto>> SetItemReturnsAsync(SetJobItemReturnsAction request, CancellationToken cancellationToken = default);
	/// <summary>
	/// Returns a card view of one job, a different shape from the JobDto that GetAsync returns.
	/// </summary>
	Task<CommandResponse<JobCardDto>> GetCardAsync(GetJobCardRequest request, CancellationToken cancellationToken = default);
	Task<CommandResponse<JobIntakeDto>> GetIntakeAsync(GetJobIntakeRequest request, CancellationToken cancellationToken = default);
	Task<CommandResponse<JobItemSuggestionsDto>> GetItemSuggestionsAsync(GetJobItemSuggestionsRequest request, CancellationToken cancellationToken = default);
	/// <summary>
	/// Saves the item suggestion list and returns the stored list, so the caller can show the
	/// server's copy.
	/// </summary>
	Task<CommandResponse<JobItemSuggestionsDto>> SaveItemSuggestionsAsync(SaveJobItemSuggestionsAction request, CancellationToken cancellationToken = default);
	Task<CommandResponse<JobPageDto>> GetPageAsync(GetJobsRequest request, CancellationToken cancellationToken = default);
	Task<CommandResponse<JobDto>> GetAsync(GetJobRequest request, CancellationToken cancellationToken = default);
	Task<CommandResponse<JobDto>> SaveAsync(SaveJobAction request, CancellationToken cancellationToken = default);
	/// <summary>
	/// Status changes go through their own action, not through SaveAsync.
	/// </summary>
	Task<CommandResponse<JobDto>> SetStatusAsync(SetJobStatusAction request, CancellationToken cancellationToken = default);
	Task<CommandResponse<JobIntakePageDto>> GetIntakesAsync(GetJobIntakesRequest request, CancellationToken cancellationToken = default);
	/// <summary>
	/// Intakes have their own save and paged list, apart from jobs.
	/// </summary>
	Task<CommandResponse<JobIntakeDto>> SaveIntakeAsync(SaveJobIntakeAction request, CancellationToken cancellationToken = default);
	Task<CommandResponse<JobActivityPageDto>> GetActivityAsync(GetJobActivityRequest request, CancellationToken cancellationToken = default);
	Task<CommandResponse<JobListPreferencesDto>> GetListPreferencesAsync(GetJobListPreferencesRequest request, CancellationToken cancellationToken = default);
	Task<CommandResponse<JobListPreferencesDto>> SaveListPreferencesAsync(SaveJobListPreferencesAction request, CancellationToken cancellationToken = default);
}
