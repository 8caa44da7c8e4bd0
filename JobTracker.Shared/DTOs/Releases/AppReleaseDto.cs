namespace JobTracker.Shared.DTOs.Releases;

using System;

/// <summary>
/// A release row joined with its bundle and derived presentation strings.
/// </summary>
public sealed record AppReleaseDto
{
    public ReleaseBundleDto Bundle { get; init; } = new();

    public long Revision { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Notes { get; init; } = string.Empty;

    public bool IsPublished { get; init; }

    public DateTime? PublishedUtc { get; init; }

    /// <summary>
    /// The public download base URL, or <c>null</c> when downloads are not configured.
    /// </summary>
    public string? DownloadBaseUrl { get; init; }

    /// <summary>
    /// Display and BuildLabel read the bundle directly, so a default bundle gives "v" and "Build
    /// 0".
    /// </summary>
    public string Display => "v" + Bundle.Version;

    public string BuildLabel => $"Build {Bundle.Build}";

    /// <summary>
    /// An unpublished release with a publish time must have been published before, so it reads as
    /// withdrawn rather than draft.
    /// </summary>
    public string StatusLabel => IsPublished ? "Published" : PublishedUtc is null ? "Draft" : "Withdrawn";

    /// <summary>
    /// The public download URL for a platform's package, or <c>null</c> when downloads are
    /// not configured.
    /// </summary>
    public string? DownloadUrlFor(string platform) =>
        DownloadBaseUrl is null ? null : new Uri(new Uri(DownloadBaseUrl), Bundle.PackageFor(platform).FileName).AbsoluteUri;
}
