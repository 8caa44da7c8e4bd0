/*
 * Declares a bool attached property, Required, that applies only to windows, with static get and
 * set accessors for it.
 */
using Avalonia;
using Avalonia.Controls;

namespace JobTracker.Client.Avalonia.Controls;

public sealed class WindowFormHints : AvaloniaObject
{
    public static readonly AttachedProperty<bool> RequiredProperty =
        AvaloniaProperty.RegisterAttached<WindowFormHints, Window, bool>("Required");

    public static bool GetRequired(Window window) => window.GetValue(RequiredProperty);
    public static void SetRequired(Window window, bool value) => window.SetValue(RequiredProperty, value);
}
