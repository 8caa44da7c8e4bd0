using Avalonia;
using System;
using System.Collections.Generic;

namespace JobTracker.Client.Avalonia;

/// <summary>
/// Process entry point that starts the native Avalonia desktop application host.
/// </summary>
internal static class Program
{
    /// <summary>Gets the process arguments.</summary>
    public static IReadOnlyList<string> LaunchArguments { get; private set; } = [];

    /// <summary>
    /// Starts the Avalonia application.
    /// </summary>
    /// <param name="args">Command-line arguments forwarded to the desktop lifetime.</param>
    [STAThread]
    public static void Main(string[] args)
    {
        LaunchArguments = args;
        // The named mutex is session-local and held by the using declaration until Main returns;
        // other systems get null.
        using var singleInstance = OperatingSystem.IsWindows()
            ? new System.Threading.Mutex(false, @"Local\TELRATRONet.JobTracker.Desktop")
            : null;
        // Sends Trace output, including Avalonia's LogToTrace logging, to the console.
        System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.ConsoleTraceListener());
        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // The exception is written to stderr before rethrowing, so startup failures are
            // visible even when the process has no window.
            Console.Error.WriteLine($"Fatal startup error: {ex}");
            throw;
        }
    }

    /// <summary>
    /// Configures and returns the Avalonia application builder.
    /// </summary>
    /// <returns>The configured AppBuilder.</returns>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
