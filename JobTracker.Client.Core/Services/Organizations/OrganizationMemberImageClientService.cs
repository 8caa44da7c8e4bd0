/*
 * Downloads an organisation member's profile thumbnail by building a query route and delegating to
 * the authenticated image client, then repackaging its result as an account image result.
 */
using JobTracker.Client.Core.Models.Accounts;
using JobTracker.Client.Core.Services.Images;

namespace JobTracker.Client.Core.Services.Organizations;

internal sealed class OrganizationMemberImageClientService : Interfaces.IOrganizationMemberImageClientService
{
    private AuthenticatedImageClient _images;

    public OrganizationMemberImageClientService(AuthenticatedImageClient images)
    {
        _images = images;
    }

    public async Task<AccountImageDownloadResult> DownloadThumbnailAsync(
        Guid organizationId,
        Guid accountId,
        string version,
        CancellationToken cancellationToken = default)
    {
        // Guids use the "D" format (hyphenated digits). The version is escaped, so "a b" becomes
        // "a%20b", and it is also passed separately to DownloadAsync.
        var route = "api/organizations/members/profile-image/thumbnail"
            + $"?organizationId={organizationId:D}&accountId={accountId:D}&v={Uri.EscapeDataString(version)}";
        var result = await _images.DownloadAsync(route, version, "member profile image", cancellationToken).ConfigureAwait(false);
        // Copies the success flag, bytes and message unchanged into the account-level result type.
        return new(result.Success, result.Bytes, result.Message);
    }
}
