using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using JobTracker.Client.Core.Services.Accounts.Interfaces;

namespace JobTracker.Client.Avalonia.Services;

/// <summary>Profile image thumbnails of the signed-in account, by image version.</summary>
public sealed class AvaloniaAccountImageCache : IDisposable
{
    private readonly IAccountImageClientService _images;
    private readonly AvaloniaBitmapCache<string> _thumbnails = new();

    public AvaloniaAccountImageCache(IAccountImageClientService images) => _images = images;

    /// <summary>Null for a blank version (no custom image) or a failed download.</summary>
    public Task<Bitmap?> GetThumbnailAsync(string? version, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(version)) return Task.FromResult<Bitmap?>(null);
        return _thumbnails.GetAsync(version, async token =>
        {
            var result = await _images.DownloadAsync(version, thumbnail: true, token).ConfigureAwait(false);
            return result.Success ? result.Bytes : null;
        }, cancellationToken);
    }

    public void Dispose() => _thumbnails.Dispose();
}
