/*
 * Passes caller-built personal-preference requests straight to the authenticated connection. Each
 * of the five methods returns a response carrying a preferences DTO, including the copy,
 * window-placement and grid-layout writes. The caller owns building and validating every request
 * object.
 */
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Accounts.Interfaces;
using JobTracker.Shared.Commands.Requests.Accounts;
using JobTracker.Shared.DTOs.Accounts;

namespace JobTracker.Client.Core.Services.Accounts;

public sealed class PersonalPreferencesClientService(IConnectionService connection) : IPersonalPreferencesClientService
{
    public Task<CommandResponse<PersonalPreferencesDto>> GetAsync(GetPersonalPreferencesRequest request, CancellationToken ct = default) =>
        connection.SendRequestAsync(request, cancellationToken: ct);
    public Task<CommandResponse<PersonalPreferencesDto>> SaveAsync(SavePersonalPreferencesAction request, CancellationToken ct = default) =>
        connection.SendRequestAsync(request, cancellationToken: ct);
    public Task<CommandResponse<PersonalPreferencesDto>> CopyAsync(CopyPersonalPreferencesAction request, CancellationToken ct = default) =>
        connection.SendRequestAsync(request, cancellationToken: ct);
    /// <summary>
    /// Window-placement and grid-layout saves come back typed as the full preferences DTO, not just
    /// the changed part.
    /// </summary>
    public Task<CommandResponse<PersonalPreferencesDto>> SaveWindowAsync(SaveWindowPlacementAction request, CancellationToken ct = default) =>
        connection.SendRequestAsync(request, cancellationToken: ct);
    public Task<CommandResponse<PersonalPreferencesDto>> SaveGridAsync(SaveDirectoryGridLayoutAction request, CancellationToken ct = default) =>
        connection.SendRequestAsync(request, cancellationToken: ct);
}
