using System.Linq;
using Avalonia.Controls;
using JobTracker.Shared.DTOs.Accounts;

namespace JobTracker.Client.Avalonia.Services.Desktop;

public sealed partial class WindowLayoutService
{
    private sealed partial class Registration
    {
        /// <summary>
        /// Puts the window at a saved placement, fitted to the monitor that matches it best (the
        /// owner's monitor, else the primary one, when none overlaps). Size and position changes
        /// made here are not user changes and are not saved again.
        /// </summary>
        private void Apply(WindowPlacementDto placement, Window? owner)
        {
            var screens = Window.Screens;
            var fallback = (owner is null ? null : screens.ScreenFromWindow(owner)) ?? screens.Primary ?? screens.All.FirstOrDefault();
            if (fallback is null)
            {
                return;
            }

            _applying = true;
            try
            {
                var fitted = WindowPlacementGeometry.Fit(placement, screens.All, fallback, _minimum, Frame);
                // Bounds apply to the normal state, so a maximized window is restored before they
                // are set and maximized again afterwards.
                if (Window.WindowState != WindowState.Normal)
                {
                    Window.WindowState = WindowState.Normal;
                }

                Window.Width = fitted.Size.Width;
                Window.Height = fitted.Size.Height;
                Window.Position = fitted.Position;
                _normal = placement with { IsMaximized = false };
                if (placement.IsMaximized)
                {
                    Window.WindowState = WindowState.Maximized;
                }

                _state = Window.WindowState;
            }
            finally
            {
                _applying = false;
            }
        }
    }
}
