/*
 * Declares the client contract for the signed-in account's personal preferences. Each call takes
 * one typed request or action plus an optional cancellation token. Each returns a CommandResponse
 * wrapping a PersonalPreferencesDto.
 */
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Shared.Commands.Requests.Accounts;
using JobTracker.Shared.DTOs.Accounts;

namespace JobTracker.Client.Core.Services.Accounts.Interfaces;

/// <summary>
/// Client service for the signed-in account's personal UI preferences
/// </summary>
public interface IPersonalPreferencesClientService
{
    Task<CommandResponse<PersonalPreferencesDto>> GetAsync(GetPersonalPreferencesRequest request, CancellationToken ct = default);
    Task<CommandResponse<PersonalPreferencesDto>> SaveAsync(SavePersonalPreferencesAction request, CancellationToken ct = default);
    Task<CommandResponse<PersonalPreferencesDto>> CopyAsync(CopyPersonalPreferencesAction request, CancellationToken ct = default);
    /// <summary>
    /// Window placement and grid layout have their own narrow actions, but they return the same
    /// full preferences DTO as SaveAsync.
    /// </summary>
    Task<CommandResponse<PersonalPreferencesDto>> SaveWindowAsync(SaveWindowPlacementAction request, CancellationToken ct = default);
    Task<CommandResponse<PersonalPreferencesDto>> SaveGridAsync(SaveDirectoryGridLayoutAction request, CancellationToken ct = default);
}
