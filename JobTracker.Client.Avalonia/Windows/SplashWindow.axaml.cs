/*
 * Animates a scan beam and a pulsing signal while the auth gate tries to restore a session, then
 * opens the main window once both the restore and a minimum display time have finished. It makes
 * that window the desktop lifetime's main window and closes itself. Closing detaches its handlers
 * and stops the animation timer and clock.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Core.ViewModels.Auth;

namespace JobTracker.Client.Avalonia.Windows;

public partial class SplashWindow : Window
{
    /// <summary>
    /// Keeps the splash visible for at least this long, even when the restore finishes sooner.
    /// </summary>
    private static readonly TimeSpan MinimumDisplayTime = TimeSpan.FromMilliseconds(1500);
    private readonly AuthGateViewModel _authGate;
    private readonly Stopwatch _animationClock = new();
    private readonly DispatcherTimer _animationTimer;
    private readonly TranslateTransform _scanTransform = new();
    private int _transitionStarted;

    public SplashWindow()
    {
        InitializeComponent();
        ScanBeam.RenderTransform = _scanTransform;
        // A 16 ms interval gives roughly 60 animation updates per second.
        _animationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _animationTimer.Tick += OnAnimationTick;
        _authGate = AppBootstrapper.Services.GetRequiredService<AuthGateViewModel>();
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private async void OnLoaded(object? sender, EventArgs e)
    {
        _animationClock.Start();
        _animationTimer.Start();
        var authentication = _authGate.TryRestoreAsync();
        var minimumDisplay = Task.Delay(MinimumDisplayTime);
        // If the restore faults, this await rethrows and the transition is never reached.
        await Task.WhenAll(authentication, minimumDisplay);
        TransitionToApp();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        Loaded -= OnLoaded;
        Closed -= OnClosed;
        _animationTimer.Tick -= OnAnimationTick;
        _animationTimer.Stop();
        _animationClock.Stop();
    }

    private void OnAnimationTick(object? sender, EventArgs e)
    {
        const double progressMs = 1450.0;
        const double pulseMs = 1450.0;
        double elapsed = _animationClock.Elapsed.TotalMilliseconds;
        // Progress loops from 0 to 1 every 1450 ms; at 725 ms elapsed it is 0.5.
        double progress = elapsed % progressMs / progressMs;
        // The sine period is 2π·145 ≈ 911 ms, so the pulse cycles between 0 and 1.
        double pulse = 0.5 + 0.5 * Math.Sin(elapsed / (pulseMs / 10.0));

        // The beam travels from -96 to 404 each cycle, and its opacity peaks at 0.82 at mid-sweep.
        _scanTransform.X = -96 + progress * 500;
        ScanBeam.Opacity = Math.Clamp(Math.Sin(progress * Math.PI) * 0.82, 0, 0.82);
        SignalPulse.Opacity = 0.28 + pulse * 0.62;
        StatusSignal.Width = 24 + pulse * 16;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void TransitionToApp()
    {
        // Only the first caller gets 0 back from the exchange, so the main window is created at
        // most once.
        if (Interlocked.Exchange(ref _transitionStarted, 1) != 0)
            return;

        Dispatcher.UIThread.Post(async () =>
        {
            StatusText.Text = "OPENING WORKSPACE";
            MainWindow main = new();
            await main.ShowRememberedAsync();

            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow = main;

            Close();
        });
    }
}
