using JobTracker.Client.Core.Enums.Theming;

namespace JobTracker.Client.Core.Services.Theming.Interfaces;

/// <summary>
/// Owns the active <see cref="ThemeMode"/>.
/// </summary>
public interface IThemeService
{
    ThemeMode Mode { get; }

    /// <summary>Raised after the mode changes.</summary>
    event Action? Changed;

    void SetMode(ThemeMode mode);

    /// <summary>
    /// Moves to the next ThemeMode and, like SetMode, raises Changed.
    /// </summary>
    void CycleMode();
}
