using System;
using JobTracker.Shared.DTOs.Releases;

namespace JobTracker.Client.Avalonia.Services.Desktop;

/// <summary>The installed build, read from the assembly version (major.minor.patch.build).</summary>
public static class DesktopBuild
{
    private static readonly Version AssemblyVersion = typeof(DesktopBuild).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);

    public static string Version { get; } = $"{AssemblyVersion.Major}.{AssemblyVersion.Minor}.{Math.Max(0, AssemblyVersion.Build)}";

    public static int Build { get; } = Math.Max(0, AssemblyVersion.Revision);

    /// <summary>
    /// The release package this install updates from: the Windows installer, an AppImage when the
    /// AppImage runtime started the program, otherwise the Debian package.
    /// </summary>
    public static string Platform { get; } = OperatingSystem.IsWindows() ? ReleasePlatforms.Windows
        : !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPIMAGE")) ? ReleasePlatforms.LinuxAppImage
        : ReleasePlatforms.LinuxDeb;
}
