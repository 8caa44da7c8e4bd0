using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using JobTracker.Client.Avalonia.Services;

namespace JobTracker.Client.Avalonia.Windows;

internal static class BusinessShortcuts
{
    /// <summary>
    /// Ctrl+S runs the window's SaveCommand. The shortcut is guarded, so it does nothing while the
    /// connection is read-only.
    /// </summary>
    public static void ConfigureGlobalBusinessShortcuts(this Window window)
    {
        var save = new KeyBinding { Gesture = new KeyGesture(Key.S, KeyModifiers.Control) };
        save.Bind(KeyBinding.CommandProperty, new Binding("DataContext.SaveCommand") { Source = window });
        window.KeyBindings.Add(save);
        ConnectionGuard.SetGuardShortcuts(window, true);
    }
}
