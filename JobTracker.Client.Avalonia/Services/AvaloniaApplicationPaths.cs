using System;
using System.IO;

namespace JobTracker.Client.Avalonia.Services;

/// <summary>
/// Local files of the desktop client, kept under the user's local application data folder in
/// JobTracker/ (on Linux that folder follows XDG_DATA_HOME, by default ~/.local/share).
/// </summary>
public sealed class AvaloniaApplicationPaths
{
    /// <summary>A named local profile gets its own folder under Profiles/; null is the default profile.</summary>
    public AvaloniaApplicationPaths(string? localProfile)
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "JobTracker");
        LocalDataDirectory = string.IsNullOrWhiteSpace(localProfile) ? root : Path.Combine(root, "Profiles", localProfile);
    }

    public string LocalDataDirectory { get; }

    /// <summary>The local preferences, a JSON object of keys and values such as server.base_url.</summary>
    public string PreferencesFile => Path.Combine(LocalDataDirectory, "preferences.json");

    /// <summary>The protected refresh state of a remembered sign-in.</summary>
    public string RememberedSessionFile => Path.Combine(LocalDataDirectory, "remembered-session.bin");
}
