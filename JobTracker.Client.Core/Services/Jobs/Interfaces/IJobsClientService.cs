using System.Threading;
using System.Threading.Tasks;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Client.Core.Services.Jobs.Interfaces;

/// <summary>Typed client for the Jobs subsystem response channels.</summary>
public interface IJobsClientService
{
  /// <summary>Page one slice of the caller's job list.</summary>
  Task<CommandResponse<JobPageDto>> GetPageAsync(GetJobsRequest request,
    CancellationToken cancellationToken = default);

  /// <summary>Full view of a single job in the caller's workspace.</summary>
  Task<CommandResponse<JobDto>> GetAsync(GetJobRequest request,
    CancellationToken cancellationToken = default);

  /// <summary>Create or replace the owned view of a job.</summary>
  Task<CommandResponse<JobDto>> SaveAsync(SaveJobAction request,
    CancellationToken cancellationToken = default);

  /// <summary>Advance the job to a new lifecycle status.</summary>
  Task<CommandResponse<JobDto>> SetStatusAsync(SetJobStatusAction request,
    CancellationToken cancellationToken = default);

  /// <summary>Flag the job as returned or clear the flag.</summary>
  Task<CommandResponse<JobDto>> SetReturnedAsync(SetJobItemReturnsAction request,
    CancellationToken cancellationToken = default);

  /// <summary>Archive or restore the job's owned view.</summary>
  Task<CommandResponse<JobDto>> SetArchivedAsync(SetJobArchivedAction request,
    CancellationToken cancellationToken = default);

  /// <summary>Page one slice of an intake queue.</summary>
  Task<CommandResponse<JobIntakePageDto>> GetIntakesAsync(GetJobIntakesRequest request,
    CancellationToken cancellationToken = default);

  /// <summary>Full view of a single intake entry.</summary>
  Task<CommandResponse<JobIntakeDto>> GetIntakeAsync(GetJobIntakeRequest request,
    CancellationToken cancellationToken = default);

  /// <summary>Create or update an intake entry.</summary>
  Task<CommandResponse<JobIntakeDto>> SaveIntakeAsync(SaveJobIntakeAction request,
    CancellationToken cancellationToken = default);

  /// <summary>Archive or restore an intake entry.</summary>
  Task<CommandResponse<JobIntakeDto>> SetIntakeArchivedAsync(SetJobIntakeArchivedAction request,
    CancellationToken cancellationToken = default);

  /// <summary>Completions, open reads, and archived completions for an owned workspace.</summary>
  Task<CommandResponse<JobDashboardDto>> GetDashboardAsync(GetJobDashboardRequest request,
    CancellationToken cancellationToken = default);

  /// <summary>An unpaged list of a job's recent history.</summary>
  Task<CommandResponse<JobActivityPageDto>> GetActivityAsync(GetJobActivityRequest request,
    CancellationToken cancellationToken = default);

  /// <summary>Return parked items to service or cancel the hold.</summary>
  Task<CommandResponse<JobDto>> SetItemReturnsAsync(SetJobItemReturnsAction request,
    CancellationToken cancellationToken = default);

  /// <summary>Distinct performer names across the caller's workspace.</summary>
  Task<CommandResponse<JobPerformerNamesDto>> GetPerformerNamesAsync(
    GetJobPerformerNamesRequest request,
    CancellationToken cancellationToken = default);

  /// <summary>Page one slice of the caller's completion register.</summary>
  Task<CommandResponse<JobCompletionPageDto>> GetCompletionsAsync(GetJobCompletionsRequest request,
    CancellationToken cancellationToken = default);

  /// <summary>Read the caller's persisted job-list filter and sort state.</summary>
  Task<CommandResponse<JobListPreferencesDto>> GetListPreferencesAsync(
    GetJobListPreferencesRequest request,
    CancellationToken cancellationToken = default);

  /// <summary>Create or update the caller's persisted job-list state.</summary>
  Task<CommandResponse<JobListPreferencesDto>> SaveListPreferencesAsync(
    SaveJobListPreferencesAction request,
    CancellationToken cancellationToken = default);

  /// <summary>Read the caller's persisted job-create defaults.</summary>
  Task<CommandResponse<JobCreationPreferencesDto>> GetCreationPreferencesAsync(
    GetJobCreationPreferencesRequest request,
    CancellationToken cancellationToken = default);

  /// <summary>Create or update the caller's persisted job-create defaults.</summary>
  Task<CommandResponse<JobCreationPreferencesDto>> SaveCreationPreferencesAsync(
    SaveJobCreationPreferencesAction request,
    CancellationToken cancellationToken = default);

  /// <summary>Every job on loan for an owned stock item.</summary>
  Task<CommandResponse<JobStockRequirementsDto>> GetStockRequirementsAsync(
    GetJobStockRequirementsRequest request,
    CancellationToken cancellationToken = default);

  /// <summary>The full requirement and return history for a job.</summary>
  Task<CommandResponse<JobItemSuggestionsDto>> GetItemSuggestionsAsync(
    GetJobItemSuggestionsRequest request,
    CancellationToken cancellationToken = default);

  /// <summary>Record every item new to this job, deduplicated across its full history.</summary>
  Task<CommandResponse<JobItemSuggestionsDto>> SaveItemSuggestionsAsync(
    SaveJobItemSuggestionsAction request,
    CancellationToken cancellationToken = default);

  /// <summary>Compact stock, scheduling, and activity card for a parent job list line.</summary>
  Task<CommandResponse<JobCardDto>> GetCardAsync(GetJobCardRequest request,
    CancellationToken cancellationToken = default);

  /// <summary>The job's fixed participant sets for add/remove and invitations.</summary>
  Task<CommandResponse<JobMembersDto>> GetMembersAsync(GetJobMembersRequest request,
    CancellationToken cancellationToken = default);
}
