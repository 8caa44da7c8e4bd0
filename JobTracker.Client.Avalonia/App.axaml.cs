/*
 * Startup wiring for the Avalonia client: builds the service container from the launch arguments,
 * hands UI-thread contexts and configured services to the networking and window helpers, then
 * opens a splash window under a classic desktop lifetime. Every step reads
 * AppBootstrapper.Services, so Build must run first.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Theming.Interfaces;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Avalonia.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JobTracker.Client.Avalonia;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        AppBootstrapper.Build(Program.LaunchArguments);
        // Both services get their own Avalonia synchronization context before ConnectionGuard is
        // configured, so the configured access state already has one.
        AppBootstrapper.Services.GetRequiredService<ServerEventsService>()
            .SetUiSynchronizationContext(new AvaloniaUiSynchronizationContext());
        var accessState = AppBootstrapper.Services.GetRequiredService<ConnectionAccessState>();
        accessState.SetUiSynchronizationContext(new AvaloniaUiSynchronizationContext());
        ConnectionGuard.Configure(
            accessState,
            AppBootstrapper.Services.GetRequiredService<SessionRecoveryService>());
        // Resolved without keeping the result, so work done on its creation happens now, at
        // startup.
        AppBootstrapper.Services.GetRequiredService<ConnectionMonitor>();
        JobTracker.Client.Avalonia.Services.Desktop.RememberedWindow.Configure(AppBootstrapper.Services.GetRequiredService<WindowLayoutService>());
        AppBootstrapper.Services.GetRequiredService<IThemeService>();

        switch (ApplicationLifetime)
        {
            case IClassicDesktopStyleApplicationLifetime desktop:
                // The reference is discarded; the coordinator receives the lifetime and
                // AppBootstrapper.DisposeAsync when it is constructed.
                new AvaloniaShutdownCoordinator(desktop, AppBootstrapper.DisposeAsync, AppBootstrapper.Services.GetRequiredService<ILogger<AvaloniaShutdownCoordinator>>());
                // A splash window, not the main application window, is shown first.
                desktop.MainWindow = new SplashWindow();
                break;
        }

        base.OnFrameworkInitializationCompleted();
    }
}
