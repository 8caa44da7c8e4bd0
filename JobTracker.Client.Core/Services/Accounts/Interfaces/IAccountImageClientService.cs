/*
 * Declares the current account's profile image calls: download a given version, optionally as a
 * thumbnail, upload a new image, or reset it.
 */
using JobTracker.Client.Core.Models.Accounts;

namespace JobTracker.Client.Core.Services.Accounts.Interfaces;

/// <summary>
/// Client calls for account profile images.
/// </summary>
public interface IAccountImageClientService
{
    Task<AccountImageDownloadResult> DownloadAsync(string version, bool thumbnail, CancellationToken cancellationToken = default);

    Task<AccountImageClientResult> UploadAsync(AccountImageUpload upload, CancellationToken cancellationToken = default);

    Task<AccountImageClientResult> ResetAsync(CancellationToken cancellationToken = default);
}
