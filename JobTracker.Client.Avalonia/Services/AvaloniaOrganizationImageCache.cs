/*
 * Supplies thumbnail bitmaps for organizations and for organization members. Each request is keyed
 * on identity plus image version and goes to a generic bitmap cache, which receives a loader
 * delegate that downloads the thumbnail bytes from the matching image client service. Each wrapper
 * creates its own cache instance and disposes it when it is disposed itself.
 */
using Avalonia.Media.Imaging;
using JobTracker.Client.Core.Services.Organizations.Interfaces;
using JobTracker.Shared.DTOs.Organizations;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JobTracker.Client.Avalonia.Services;

public sealed class AvaloniaOrganizationImageCache : IDisposable
{
    private readonly IOrganizationImageClientService _images;
    /// <summary>
    /// Keyed by a record struct, so two requests with equal organization, version and kind produce
    /// equal keys.
    /// </summary>
    private readonly AvaloniaBitmapCache<OrganizationImageKey> _thumbnails;

    public AvaloniaOrganizationImageCache(IOrganizationImageClientService images)
    {
        _images = images;
        _thumbnails = new AvaloniaBitmapCache<OrganizationImageKey>();
    }

    public async Task<Bitmap?> GetThumbnailAsync(
        Guid organizationId,
        string version,
        OrganizationImageKind kind = default,
        CancellationToken cancellationToken = default)
    {
        // An empty id or a blank version returns null before any key is built or the cache is
        // reached.
        if (organizationId == Guid.Empty || string.IsNullOrWhiteSpace(version)) return null;
        // The version is part of the key, so a new version string gives a separate entry from the
        // old one.
        OrganizationImageKey key = new(organizationId, version, kind);
        return await _thumbnails.GetAsync(key, async token =>
        {
            var result = await _images.DownloadAsync(
                organizationId, version, thumbnail: true, kind, token).ConfigureAwait(false);
            // A failed download makes the loader return null instead of bytes.
            return result.Success ? result.Bytes : null;
        }, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose() => _thumbnails.Dispose();

    /// <summary>
    /// Value equality compares all three members.
    /// </summary>
    private readonly record struct OrganizationImageKey(Guid OrganizationId, string Version, OrganizationImageKind Kind);
}

public sealed class AvaloniaOrganizationMemberImageCache : IDisposable
{
    private readonly IOrganizationMemberImageClientService _images;
    private readonly AvaloniaBitmapCache<MemberImageKey> _thumbnails;

    public AvaloniaOrganizationMemberImageCache(IOrganizationMemberImageClientService images)
    {
        _images = images;
        _thumbnails = new AvaloniaBitmapCache<MemberImageKey>();
    }

    public async Task<Bitmap?> GetThumbnailAsync(
        Guid organizationId,
        Guid accountId,
        string version,
        CancellationToken cancellationToken = default)
    {
        // All three values must be present; otherwise null is returned without a download.
        if (organizationId == Guid.Empty || accountId == Guid.Empty || string.IsNullOrWhiteSpace(version))
            return null;
        MemberImageKey key = new(organizationId, accountId, version);
        return await _thumbnails.GetAsync(key, async token =>
        {
            var result = await _images.DownloadThumbnailAsync(
                organizationId, accountId, version, token).ConfigureAwait(false);
            return result.Success ? result.Bytes : null;
        }, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose() => _thumbnails.Dispose();

    /// <summary>
    /// A member image is identified by both organization and account, plus the version.
    /// </summary>
    private readonly record struct MemberImageKey(Guid OrganizationId, Guid AccountId, string Version);
}
