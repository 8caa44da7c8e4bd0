using JobTracker.Client.Core.Models.Accounts;

namespace JobTracker.Client.Core.Services.Organizations.Interfaces;

/// <summary>
/// Client service for organisation-scoped member portraits, routed through
/// the organisation image endpoints on the shared media server.
/// </summary>
/// <remarks>
/// Unlike <see cref="IAccountImageClientService"/> this captures no
/// authenticated account: the organisation id is passed per call, and the
/// same routes serve a member's own portrait or an administrator resolving
/// any member's thumbnail.
/// </remarks>
public interface IOrganizationMemberImageClientService
{
    /// <summary>
    /// Version is part of the request so a changed portrait is not served from an old cached copy;
    /// the organisation id scopes access to that organisation.
    /// </summary>
    Task<AccountImageDownloadResult> DownloadThumbnailAsync(
        Guid organizationId,
        Guid accountId,
        string version,
        CancellationToken cancellationToken = default);
}
