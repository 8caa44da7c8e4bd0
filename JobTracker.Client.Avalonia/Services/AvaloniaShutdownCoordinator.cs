/*
 * Keeps the desktop lifetime from closing on its own: every shutdown request is cancelled, and the
 * handler runs its own ordered shutdown instead. It first closes the windows that have no owner.
 * It stops there if any window is still open. Otherwise it awaits the service teardown delegate
 * and then ends the process with exit code 0, or 1 when teardown throws. The _isShuttingDown flag
 * makes requests that arrive while the handler is running do nothing.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;

namespace JobTracker.Client.Avalonia.Services
{
    /// <summary>
    /// Shuts the application down only after its top-level windows are closed and services are disposed.
    /// </summary>
    public sealed partial class AvaloniaShutdownCoordinator
    {
        private readonly IClassicDesktopStyleApplicationLifetime _desktop;
        private readonly Func<ValueTask> _disposeServices;
        private readonly ILogger<AvaloniaShutdownCoordinator> _logger;
        private bool _isShuttingDown;

        /// <summary>
        /// Initializes a new instance of the <see cref="AvaloniaShutdownCoordinator"/> class.
        /// </summary>
        /// <param name="desktop">Desktop lifetime that owns the process.</param>
        /// <param name="disposeServices">Service teardown delegate.</param>
        /// <param name="logger">Shutdown logger.</param>
        public AvaloniaShutdownCoordinator(
            IClassicDesktopStyleApplicationLifetime desktop,
            Func<ValueTask> disposeServices,
            ILogger<AvaloniaShutdownCoordinator> logger)
        {
            _desktop = desktop;
            _disposeServices = disposeServices;
            _logger = logger;
            desktop.ShutdownRequested += OnShutdownRequested;
        }

        private async void OnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
        {
            // Cancelling comes before every check, so even ignored or retried requests never let
            // the lifetime exit without teardown.
            e.Cancel = true;
            if (_isShuttingDown)
                return;

            _isShuttingDown = true;
            // The snapshot matters because closing a window removes it from _desktop.Windows
            // during the loop.
            foreach (Window window in _desktop.Windows.ToArray())
            {
                if (window.Owner is null)
                    window.Close();
            }

            // A window can still be open here, for example one that cancelled its own closing.
            // Resetting the flag lets a later request try again.
            if (_desktop.Windows.Count > 0)
            {
                _isShuttingDown = false;
                return;
            }

            int exitCode = 0;
            try
            {
                await _disposeServices();
            }
            catch (Exception exception)
            {
                // A teardown failure is logged and only changes the exit code; the process still
                // shuts down.
                exitCode = 1;
                LogShutdownFailure(_logger, exception);
            }
            finally
            {
                // Unsubscribing in finally means no failure can leave this handler in place to
                // cancel the final shutdown.
                _desktop.ShutdownRequested -= OnShutdownRequested;
                _desktop.Shutdown(exitCode);
            }
        }

        [LoggerMessage(LogLevel.Error, "Application services could not finish shutting down.")]
        static partial void LogShutdownFailure(ILogger logger, Exception exception);
    }
}
