/*
 * Shows a window's footer: a feedback message, saved-layout status, a required-field hint tied to
 * the host window, and connection details shown when access is read-only or the window asks for
 * them. The parameterless constructor sets up window-dependent bindings on attach and disposes
 * them on detach. The injected constructor adds connection tracking and retry on top of that.
 * Connection changes from any thread are moved to the UI thread before visibility is recomputed.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Avalonia.Windows;
using JobTracker.Client.Core.Services.Diagnostics;
using JobTracker.Client.Core.Services.Networking;
using Microsoft.Extensions.DependencyInjection;

namespace JobTracker.Client.Avalonia.Controls;

public sealed partial class ConnectionStatusBar : UserControl
{
    private readonly SessionRecoveryService? _recovery;
    private IDisposable? _requiredHintBinding;

    public ConnectionStatusBar()
    {
        InitializeComponent();
        // A local null stops the bar from inheriting a parent's data context until the injected
        // constructor supplies one.
        DataContext = null;
        FooterMessage.DataContext = null;
        LayoutStatus.DataContext = RememberedWindow.Service;

        AttachedToVisualTree += (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is Window window)
            {
                FooterMessage.DataContext = WindowFeedback.For(window);
                // The subscription is kept so detaching can dispose it; otherwise the window
                // observable would keep updating a removed control.
                _requiredHintBinding = RequiredHint.Bind(
                    IsVisibleProperty,
                    window.GetObservable(WindowFormHints.RequiredProperty));
            }

            // This runs even without a host Window, so read-only access still shows the details.
            UpdateConnectionVisibility();
        };

        DetachedFromVisualTree += (_, _) =>
        {
            _requiredHintBinding?.Dispose();
            _requiredHintBinding = null;
        };
    }

    public ConnectionStatusBar(ConnectionAccessState access, SessionRecoveryService recovery)
        : this()
    {
        DataContext = access;
        _recovery = recovery;

        // Subscribing only while attached means a detached bar no longer receives access-state
        // changes.
        AttachedToVisualTree += (_, _) => access.PropertyChanged += OnConnectionChanged;
        DetachedFromVisualTree += (_, _) => access.PropertyChanged -= OnConnectionChanged;
    }

    private void OnConnectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes may come from a background thread, and IsVisible must be set on the UI thread.
        if (Dispatcher.UIThread.CheckAccess())
        {
            UpdateConnectionVisibility();
            return;
        }

        Dispatcher.UIThread.Post(UpdateConnectionVisibility);
    }

    private void UpdateConnectionVisibility()
    {
        ConnectionDetails.IsVisible = DataContext is ConnectionAccessState { IsReadOnly: true } ||
                                      (TopLevel.GetTopLevel(this) is Window window &&
                                       ConnectionGuard.GetShowConnection(window));
    }

    private async void OnRetryClicked(object? sender, RoutedEventArgs args)
    {
        // Bars built without recovery ignore retry clicks.
        if (_recovery is null)
        {
            return;
        }

        if (sender is Button retryButton)
        {
            // The button stays disabled while RetryAsync runs, and the finally block re-enables it
            // even if the retry throws.
            retryButton.IsEnabled = false;
        }

        try
        {
            await _recovery.RetryAsync();
        }
        finally
        {
            if (sender is Button retry)
            {
                retry.IsEnabled = true;
            }
        }
    }

    private void OnSupportClicked(object? sender, RoutedEventArgs args)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        // An open support window owned by this window is reused rather than opening a second one.
        var existing = owner.OwnedWindows.OfType<SupportLogWindow>().FirstOrDefault();
        if (existing is not null)
        {
            existing.Activate();
            return;
        }

        new SupportLogWindow(AppBootstrapper.Services.GetRequiredService<SupportLog>()).Show(owner);
    }
}
