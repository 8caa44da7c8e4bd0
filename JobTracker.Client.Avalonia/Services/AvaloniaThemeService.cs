using Avalonia;
using Avalonia.Styling;
using JobTracker.Client.Core.Enums.Theming;
using JobTracker.Client.Core.Services.Abstractions;
using JobTracker.Client.Core.Services.Theming.Interfaces;

namespace JobTracker.Client.Avalonia.Services
{
    /// <summary>
    /// Applies and persists application theme preferences for Avalonia.
    /// </summary>
    public sealed class AvaloniaThemeService : IThemeService
    {
        const string PreferenceKey = "theme.mode";
        readonly IPreferencesService _preferences;

        /// <summary>
        /// Gets the current theme preference.
        /// </summary>
        public ThemeMode Mode { get; private set; }

        /// <summary>
        /// Raised when the active theme preference changes.
        /// </summary>
        public event Action? Changed;

        /// <summary>
        /// Initializes a new instance of the <see cref="AvaloniaThemeService"/> class.
        /// </summary>
        /// <param name="preferences">Preference store used for persistence.</param>
        public AvaloniaThemeService(IPreferencesService preferences)
        {
            _preferences = preferences;
            // Falls back to following the system theme when no preference is stored.
            Mode = _preferences.Get(PreferenceKey, ThemeMode.Auto);
            // Applies at construction so the stored theme is visible before any window renders.
            Apply();
        }

        /// <summary>
        /// Updates and persists the active theme preference.
        /// </summary>
        /// <param name="mode">Theme preference to apply.</param>
        public void SetMode(ThemeMode mode)
        {
            // Setting the current mode is a no-op, so nothing is saved and Changed is not raised.
            if (Mode == mode)
                return;

            Mode = mode;
            // Persists before applying so the saved value matches what subscribers see when
            // Changed fires.
            _preferences.Set(PreferenceKey, mode);
            Apply();
            Changed?.Invoke();
        }

        /// <summary>
        /// Advances to the next theme preference in sequence.
        /// </summary>
        public void CycleMode() => SetMode(Mode switch
        {
            ThemeMode.Auto => ThemeMode.Light,
            ThemeMode.Light => ThemeMode.Dark,
            _ => ThemeMode.Auto
        });

        private void Apply()
        {
            // Before the application exists there is nothing to theme; Mode is still kept and
            // applied on the next change.
            if (Application.Current is null)
                return;

            // System maps to ThemeVariant.Default, which lets the platform decide light or dark.
            Application.Current.RequestedThemeVariant = Mode switch
            {
                ThemeMode.Light => ThemeVariant.Light,
                ThemeMode.Dark => ThemeVariant.Dark,
                _ => ThemeVariant.Default
            };
        }
    }
}
