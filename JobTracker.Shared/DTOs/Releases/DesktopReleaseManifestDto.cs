namespace JobTracker.Shared.DTOs.Releases;

/// <summary>
/// The manifest the JobTracker desktop application consults to learn of new releases.
/// </summary>
public sealed record DesktopReleaseManifestDto
{
    /// <summary>
    /// Consumers compare a manifest's SchemaVersion against this to tell which layout they were
    /// given.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; init; }

    public ReleaseBundleDto Bundle { get; init; } = new();
}
