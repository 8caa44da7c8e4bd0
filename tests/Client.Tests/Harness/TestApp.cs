using Avalonia;
using Avalonia.Headless;
using JobTracker.Client.Avalonia;
using JobTracker.Tests.Client.Harness;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// One program runs per process (AppBootstrapper is process-wide), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace JobTracker.Tests.Client.Harness;

/// <summary>
/// Starts the program's own App headless, the way Program does, after pointing its local data folder at a
/// temporary folder whose preferences name the test server.
/// </summary>
public static class TestApp
{
    public static string DataHome { get; } = Directory.CreateTempSubdirectory("jobtracker-client-").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        TestServer.Start();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Directory.CreateDirectory(Path.Combine(DataHome, "JobTracker"));
        File.WriteAllText(Path.Combine(DataHome, "JobTracker", "preferences.json"), $$"""{"server.base_url":"{{TestServer.BaseUrl}}"}""");
        return AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
