namespace JobTracker.Client.Core.Enums.Theming;

/// <summary>
/// The theme the user has asked for. <see cref="Auto"/> defers to the OS; the others
/// are explicit overrides.
/// </summary>
public enum ThemeMode
{
    /// <summary>Follow the device theme (default).</summary>
    Auto,

    /// <summary>
    /// Always light, whatever the device theme.
    /// </summary>
    Light,

    /// <summary>
    /// Always dark, whatever the device theme.
    /// </summary>
    Dark
}
