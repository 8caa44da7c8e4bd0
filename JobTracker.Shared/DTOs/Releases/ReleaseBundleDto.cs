namespace JobTracker.Shared.DTOs.Releases;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A version-centric release: one version with a package for each supported platform.
/// </summary>
public sealed record ReleaseBundleDto
{
    public string Version { get; init; } = string.Empty;

    /// <summary>
    /// An integer build number carried alongside the display version.
    /// </summary>
    public int Build { get; init; }

    public IReadOnlyList<ReleasePackageDto> Packages { get; init; } = [];

    /// <summary>
    /// Single throws when no package or more than one package has this platform, so each platform
    /// may appear at most once per bundle.
    /// </summary>
    public ReleasePackageDto PackageFor(string platform) =>
        Packages.Single(package => package.Platform == platform);
}
