/*
 * Maps account profile image download, upload and reset onto a shared authenticated image client,
 * supplying the account endpoint paths, the "profile image" label and the success messages. Each
 * method copies the shared client's result fields into an account-specific result record. Download
 * chooses between the thumbnail and full-size path, and upload repackages the caller's bytes,
 * media type, focal point and crop zoom into an image upload payload.
 */
using JobTracker.Client.Core.Models.Accounts;
using JobTracker.Client.Core.Services.Accounts.Interfaces;
using JobTracker.Client.Core.Services.Images;

namespace JobTracker.Client.Core.Services.Accounts;

/// <summary>Account profile image transport.</summary>
internal sealed class AccountImageClientService(AuthenticatedImageClient images) : IAccountImageClientService
{
    public async Task<AccountImageDownloadResult> DownloadAsync(
        string version,
        bool thumbnail,
        CancellationToken cancellationToken = default)
    {
        // The version is escaped before going into the v query value, so spaces or ampersands
        // cannot break the query string; for example, "a b" becomes v=a%20b. The unescaped version
        // is also passed to the image client on its own.
        var path = thumbnail
            ? $"api/accounts/me/profile-image/thumbnail?v={Uri.EscapeDataString(version)}"
            : $"api/accounts/me/profile-image?v={Uri.EscapeDataString(version)}";
        var result = await images.DownloadAsync(path, version, "profile image", cancellationToken).ConfigureAwait(false);
        return new AccountImageDownloadResult(result.Success, result.Bytes, result.Message);
    }

    public async Task<AccountImageClientResult> UploadAsync(
        AccountImageUpload upload,
        CancellationToken cancellationToken = default)
    {
        // A null upload throws here, before any transport call is made.
        ArgumentNullException.ThrowIfNull(upload);
        var result = await images.UploadAsync(
            "api/accounts/me/profile-image",
            new ImageUploadData(upload.Bytes, upload.MediaType, upload.FocalX, upload.FocalY, upload.CropZoom),
            "profile image",
            "Profile image updated.",
            cancellationToken).ConfigureAwait(false);
        return new AccountImageClientResult(result.Success, result.Message, result.Version);
    }

    public async Task<AccountImageClientResult> ResetAsync(CancellationToken cancellationToken = default)
    {
        // Reset uses the same path as upload, and its result is shaped the same way, including a
        // version.
        var result = await images.ResetAsync("api/accounts/me/profile-image", "profile image", "Profile image removed.", cancellationToken).ConfigureAwait(false);
        return new AccountImageClientResult(result.Success, result.Message, result.Version);
    }
}
