/*
 * Implements the jobs client by handing each typed request or action straight to the injected
 * connection's SendRequestAsync and returning that task as is. The connection, captured from the
 * primary constructor, is the only state; nothing here validates, maps, caches or retries, so a
 * request reaches the transport exactly as the caller built it, and whatever the connection's task
 * yields, including failure or cancellation, is what the caller sees. Returning the task without
 * awaiting adds no async state machine. The optional token defaults to CancellationToken.None,
 * which never cancels. SetReturnedAsync and SetItemReturnsAsync take the same action type and
 * forward it identically.
 */
using System.Threading;
using System.Threading.Tasks;
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Jobs.Interfaces;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.DTOs.Jobs;

namespace JobTracker.Client.Core.Services.Jobs;

/// <inheritdoc cref="IJobsClientService"/>
/// <param name="connection">The authenticated connection transport.</param>
public sealed class JobsClientService(IConnectionService connection) : IJobsClientService
{
  /// <inheritdoc />
  public Task<CommandResponse<JobPageDto>> GetPageAsync(GetJobsRequest request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobDto>> GetAsync(GetJobRequest request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobDto>> SaveAsync(SaveJobAction request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobDto>> SetStatusAsync(SetJobStatusAction request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobDto>> SetReturnedAsync(SetJobItemReturnsAction request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobDto>> SetArchivedAsync(SetJobArchivedAction request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobIntakePageDto>> GetIntakesAsync(GetJobIntakesRequest request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobIntakeDto>> GetIntakeAsync(GetJobIntakeRequest request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobIntakeDto>> SaveIntakeAsync(SaveJobIntakeAction request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobIntakeDto>> SetIntakeArchivedAsync(SetJobIntakeArchivedAction request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobDashboardDto>> GetDashboardAsync(GetJobDashboardRequest request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobActivityPageDto>> GetActivityAsync(GetJobActivityRequest request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobDto>> SetItemReturnsAsync(SetJobItemReturnsAction request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobPerformerNamesDto>> GetPerformerNamesAsync(
    GetJobPerformerNamesRequest request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobCompletionPageDto>> GetCompletionsAsync(GetJobCompletionsRequest request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobListPreferencesDto>> GetListPreferencesAsync(
    GetJobListPreferencesRequest request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobListPreferencesDto>> SaveListPreferencesAsync(
    SaveJobListPreferencesAction request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobCreationPreferencesDto>> GetCreationPreferencesAsync(
    GetJobCreationPreferencesRequest request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobCreationPreferencesDto>> SaveCreationPreferencesAsync(
    SaveJobCreationPreferencesAction request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobStockRequirementsDto>> GetStockRequirementsAsync(
    GetJobStockRequirementsRequest request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobItemSuggestionsDto>> GetItemSuggestionsAsync(
    GetJobItemSuggestionsRequest request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <inheritdoc />
  public Task<CommandResponse<JobItemSuggestionsDto>> SaveItemSuggestionsAsync(
    SaveJobItemSuggestionsAction request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <summary>
  /// Like every other method here, this passes the request and the caller's token on unchanged and
  /// hands back the connection's task. The JobCardDto result type is fixed by this signature, and
  /// no fallback or conversion is applied on this side, so an empty or unsuccessful response
  /// reaches the caller exactly as the connection produced it.
  /// </summary>
  public Task<CommandResponse<JobCardDto>> GetCardAsync(GetJobCardRequest request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);

  /// <summary>
  /// Sends the members request over the same shared connection as every other call. Nothing is
  /// stored between calls here, so each call goes to the connection again, and the JobMembersDto
  /// response comes back exactly as the connection produced it.
  /// </summary>
  public Task<CommandResponse<JobMembersDto>> GetMembersAsync(GetJobMembersRequest request,
    CancellationToken cancellationToken = default) =>
    connection.SendRequestAsync(request, cancellationToken: cancellationToken);
}
