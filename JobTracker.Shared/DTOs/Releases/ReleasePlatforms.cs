/*
 * Names the platform identifiers a release package may carry, lists them together, and maps each
 * one to a readable label.
 */
namespace JobTracker.Shared.DTOs.Releases;

using System.Collections.Generic;

/// <summary>
/// The platforms a release may carry.
/// </summary>
public static class ReleasePlatforms
{
    public const string Windows = "win-x64";

    public const string LinuxAppImage = "linux-x64-appimage";

    public const string LinuxDeb = "linux-x64-deb";

    public static IReadOnlyList<string> All { get; } = [Windows, LinuxAppImage, LinuxDeb];

    /// <summary>
    /// Any other identifier, null included, falls through to "Unsupported platform" instead of
    /// throwing.
    /// </summary>
    public static string Label(string platform) => platform switch
    {
        Windows => "Windows installer (x64)",
        LinuxAppImage => "Linux AppImage (x64)",
        LinuxDeb => "Debian / Ubuntu (x64)",
        _ => "Unsupported platform",
    };
}
