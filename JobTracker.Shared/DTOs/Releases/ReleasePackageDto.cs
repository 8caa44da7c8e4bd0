namespace JobTracker.Shared.DTOs.Releases;

/// <summary>
/// One installable package.
/// </summary>
public sealed record ReleasePackageDto
{
    public string Platform { get; init; } = ReleasePlatforms.Windows;

    /// <summary>
    /// The package file name, for example <c>Value-9.9.8-win-Setup.exe</c>.
    /// </summary>
    public string FileName { get; init; } = string.Empty;

    public long Size { get; init; }

    /// <summary>
    /// Holds the package's SHA-256 digest as text; an empty string is the default when none is set.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;

    public string PlatformLabel => ReleasePlatforms.Label(Platform);

    /// <summary>
    /// Size is in bytes; for example 52428800 bytes divides by 1024 twice to give "50.0 MB".
    /// </summary>
    public string SizeLabel => $"{Size / 1024d / 1024d:0.0} MB";
}
