using System.Globalization;
using System.Text.RegularExpressions;
using JobTracker.Shared.DTOs.Releases;

namespace JobTracker.Shared.Validation;

/// <summary>Pure structural trust rules for server records and app manifests.</summary>
public static partial class ReleaseRules
{
    /// <summary>Largest installer served by the release API.</summary>
    public const long MaximumInstallerBytes = 1024L * 1024 * 1024;

    /// <summary>Maximum user-facing changelog size.</summary>
    public const int MaximumNotesLength = 16_000;

    /// <summary>Returns true when the bundle carries exactly one well-formed package for each supported platform.</summary>
    public static bool IsValid(ReleaseBundleDto? bundle)
    {
        // Build is capped at 65,535 to match the per-component version limit; zero and negative
        // builds are rejected.
        if (bundle is not { Packages: { } packages } || !IsVersion(bundle.Version) || bundle.Build is <= 0 or > 65_535)
            return false;
        // A count mismatch rejects early; with three platforms, two or four packages fail before
        // any package is inspected.
        if (packages.Count != ReleasePlatforms.All.Count)
            return false;

        // A null entry fails here rather than throwing, and FileName returns an empty string for
        // unknown platforms, which never equals a real file name.
        var everyPackageValid = packages.All(package =>
            package is not null
            && ReleasePlatforms.All.Contains(package.Platform)
            && package.Size is > 0 and <= MaximumInstallerBytes
            && HashPattern().IsMatch(package.Sha256 ?? string.Empty)
            && package.FileName == FileName(bundle.Version, bundle.Build, package.Platform));
        // Every package passed the membership check, so a distinct count equal to the platform
        // count rules out one platform appearing twice while another is missing.
        return everyPackageValid && packages.Select(package => package.Platform).Distinct(StringComparer.Ordinal).Count() == ReleasePlatforms.All.Count;
    }

    /// <summary>Returns true when two bundles describe the same exact release identity and package bytes, independent of package order.</summary>
    public static bool SameBundle(ReleaseBundleDto? left, ReleaseBundleDto? right) =>
        left is not null
        && right is not null
        && left.Version == right.Version
        && left.Build == right.Build
        && left.Packages.OrderBy(package => package.Platform, StringComparer.Ordinal)
            .SequenceEqual(right.Packages.OrderBy(package => package.Platform, StringComparer.Ordinal));

    /// <summary>Returns true when the supplied value is a canonical three-component release version.</summary>
    public static bool IsVersion(string? version) =>
        version is not null
        && VersionPattern().IsMatch(version)
        && version.Split('.').All(part => int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number <= 65_535);

    /// <summary>Builds the canonical package file name for one release platform.</summary>
    public static string FileName(string version, int build, string platform = ReleasePlatforms.Windows) => platform switch
    {
        ReleasePlatforms.Windows => $"JobTracker-{version}-b{build}-win-x64-setup.exe",
        ReleasePlatforms.LinuxAppImage => $"JobTracker-{version}-b{build}-linux-x64.AppImage",
        ReleasePlatforms.LinuxDeb => $"JobTracker-{version}-b{build}-linux-x64.deb",
        _ => string.Empty
    };

    /// <summary>Returns true only for an exact HTTPS public origin with no credentials, query, fragment, or path.</summary>
    public static bool IsDownloadBase(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && !uri.IsLoopback
        && uri.HostNameType == UriHostNameType.Dns
        && uri.UserInfo.Length == 0
        && uri.Query.Length == 0
        && uri.Fragment.Length == 0
        && uri.AbsolutePath == "/";

    /// <summary>Returns true only for the configured origin exactly joined to the package file name.</summary>
    public static bool IsDownloadUrl(string? value, ReleasePackageDto package) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && IsDownloadBase(uri.GetLeftPart(UriPartial.Authority))
        && uri.Query.Length == 0
        && uri.Fragment.Length == 0
        && uri.AbsolutePath == '/' + package.FileName;

    /// <summary>
    /// Leading zeros are refused so each version has one spelling; five digits allow up to 99999,
    /// so IsVersion also checks each part against 65,535.
    /// </summary>
    [GeneratedRegex(@"\A(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,4})\z", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();

    /// <summary>
    /// Only lowercase hex is accepted, so an uppercase SHA-256 string is rejected rather than
    /// normalised.
    /// </summary>
    [GeneratedRegex(@"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex HashPattern();
}
