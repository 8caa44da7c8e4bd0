/*
 * Tags windows whose size and position should be remembered, using a Kind attached property, and
 * routes them to the WindowLayoutService passed to Configure. Showing a window through the
 * extension methods first awaits PrepareAsync, which lets the service restore the saved layout; a
 * false result means the window is not shown. Once a tagged window opens, it is handed to the
 * service's Observe so later moves are saved. Without Configure, tagged windows show normally and
 * are not tracked.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using JobTracker.Shared.Enums.Accounts;

namespace JobTracker.Client.Avalonia.Services.Desktop;

/// <summary>Marks a window whose layout is remembered</summary>
public sealed class RememberedWindow : AvaloniaObject
{
    public static readonly AttachedProperty<DesktopWindowKind?> KindProperty =
        AvaloniaProperty.RegisterAttached<RememberedWindow, Window, DesktopWindowKind?>("Kind");

    private static WindowLayoutService? _service;

    internal static WindowLayoutService? Service => _service;

    static RememberedWindow()
    {
        // The handler is removed before it is re-added, so setting Kind several times attaches
        // only one handler, and clearing Kind to null leaves none.
        KindProperty.Changed.AddClassHandler<Window>((window, _) =>
        {
            window.Opened -= OnOpened;
            if (GetKind(window).HasValue)
            {
                window.Opened += OnOpened;
            }
        });
    }

    public static void Configure(WindowLayoutService service)
    {
        _service = service;
    }

    public static DesktopWindowKind? GetKind(Window window) => window.GetValue(KindProperty);

    public static void SetKind(Window window, DesktopWindowKind? value) => window.SetValue(KindProperty, value);

    public static Task<bool> PrepareAsync(Window window, Window? owner = null)
    {
        var kind = GetKind(window);
        // No kind or no configured service means there is nothing to restore, so the caller
        // proceeds to show the window.
        if (!kind.HasValue || _service is null)
        {
            return Task.FromResult(true);
        }

        return _service.PrepareAsync(window, kind.Value, owner);
    }

    private static void OnOpened(object? sender, System.EventArgs args)
    {
        if (sender is Window window && GetKind(window) is { } kind)
        {
            _service?.Observe(window, kind);
        }
    }
}

public static class RememberedWindowExtensions
{
    public static async Task ShowRememberedAsync(this Window window, Window? owner = null)
    {
        // False means the service has already closed the window, for example because the account
        // or organization changed during loading, so it must not be shown.
        if (!await RememberedWindow.PrepareAsync(window, owner))
        {
            return;
        }

        if (owner is null)
        {
            window.Show();
            return;
        }

        window.Show(owner);
    }

    public static async Task ShowRememberedDialogAsync(this Window window, Window owner)
    {
        if (!await RememberedWindow.PrepareAsync(window, owner))
        {
            return;
        }

        await window.ShowDialog(owner);
    }

    public static async Task<T?> ShowRememberedDialogAsync<T>(this Window window, Window owner)
    {
        if (!await RememberedWindow.PrepareAsync(window, owner))
        {
            // The dialog never opened, so the caller receives the default of T.
            return default;
        }

        return await window.ShowDialog<T>(owner);
    }
}
