namespace JobTracker.Shared.DTOs.Releases;

using System.Collections.Generic;

/// <summary>
/// The releases a user may see.
/// </summary>
public sealed record ReleaseCatalogueDto
{
    public IReadOnlyList<AppReleaseDto> Releases { get; init; } = [];

    /// <summary>
    /// Whether the public download URL has been configured.
    /// </summary>
    public bool DownloadsConfigured { get; init; }
}
