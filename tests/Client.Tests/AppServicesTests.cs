using System.Text.Json;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Tests.Client.Harness;
using Microsoft.Extensions.Logging.Abstractions;

namespace JobTracker.Tests.Client;

/// <summary>The rules of the program's own local services: the server address and the preferences file.</summary>
public class AppServicesTests
{
    private const string Fixed = "https://jobtracker.example/";
    private readonly AvaloniaApplicationPaths _paths;

    public AppServicesTests()
    {
        // The same data home the headless program uses, so nothing is written to the real user folder; a profile of
        // its own keeps the program's preferences.json untouched.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestApp.DataHome);
        _paths = new AvaloniaApplicationPaths($"services-{Guid.NewGuid():N}");
    }

    private AvaloniaPreferencesService OpenPreferences() => new(_paths, NullLogger<AvaloniaPreferencesService>.Instance);

    [Theory]
    [InlineData("  HTTPS://Jobs.Example.com:8443/api/v1?tenant=1#top ", "https://jobs.example.com:8443/")]
    [InlineData("https://jobs.example.com:443/login", "https://jobs.example.com/")]
    [InlineData("http://jobs.example.com/", Fixed)]
    [InlineData("jobs.example.com", Fixed)]
    [InlineData("https://admin:secret@jobs.example.com/", Fixed)]
    [InlineData(" ", Fixed)]
    public void A_server_address_keeps_only_https_host_and_port_else_falls_back_to_the_fixed_address(string typed, string expected)
    {
        var endpoint = new AvaloniaServerEndpointService(OpenPreferences());
        endpoint.LastManualBaseUrl = typed;
        Assert.Equal(expected, endpoint.LastManualBaseUrl);
        endpoint.SetBaseUrl(typed);
        Assert.Equal(expected, endpoint.BaseUrl);
    }

    [Fact]
    public void A_chosen_server_is_saved_before_its_change_is_announced_and_read_back_by_the_next_start()
    {
        var preferences = OpenPreferences();
        var endpoint = new AvaloniaServerEndpointService(preferences);
        List<(string Url, string Saved)> changes = [];
        endpoint.BaseUrlChanged += url => changes.Add((url, preferences.Get("server.base_url", string.Empty)));
        endpoint.Load();
        Assert.Equal((Fixed, "wss://jobtracker.example/ws/"), (endpoint.BaseUrl, endpoint.WsUrl));

        endpoint.SetBaseUrl("https://jobs.example.com:8443/app");
        endpoint.SetBaseUrl("HTTPS://JOBS.EXAMPLE.COM:8443/");
        Assert.Equal([("https://jobs.example.com:8443/", "https://jobs.example.com:8443/")], changes);
        Assert.Equal("wss://jobs.example.com:8443/ws/", endpoint.WsUrl);
        Assert.Equal("https://jobs.example.com:8443/", endpoint.LastManualBaseUrl);

        endpoint.LastManualBaseUrl = "https://JOBTRACKER.example/other";
        Assert.Equal([Fixed], endpoint.GetCandidateBaseUrls());
        endpoint.LastManualBaseUrl = "https://jobs.example.com:8443/";
        Assert.Equal([Fixed, "https://jobs.example.com:8443/"], endpoint.GetCandidateBaseUrls());

        var restarted = new AvaloniaServerEndpointService(OpenPreferences());
        restarted.Load();
        Assert.Equal("https://jobs.example.com:8443/", restarted.BaseUrl);
    }

    [Fact]
    public void Preferences_survive_a_restart_and_a_wrong_shaped_value_reads_as_the_default()
    {
        var preferences = OpenPreferences();
        preferences.Set("theme", "Dark");
        preferences.Set("grid.widths", new Dictionary<string, int> { ["name"] = 240 });
        preferences.Set("window.count", 3);
        preferences.Remove("window.count");

        var reopened = OpenPreferences();
        Assert.Equal("Dark", reopened.Get("theme", "System"));
        Assert.Equal(240, reopened.Get<Dictionary<string, int>>("grid.widths", [])["name"]);
        Assert.Equal(7, reopened.Get("window.count", 7));
        Assert.Equal(5, reopened.Get("theme", 5));
        Assert.Equal([Path.GetFileName(_paths.PreferencesFile)], Directory.GetFiles(_paths.LocalDataDirectory).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData("{\"theme\": \"Dark\",")]
    [InlineData("null")]
    public void A_corrupt_preferences_file_starts_empty_and_the_next_save_replaces_it(string content)
    {
        Directory.CreateDirectory(_paths.LocalDataDirectory);
        File.WriteAllText(_paths.PreferencesFile, content);
        var preferences = OpenPreferences();
        Assert.Equal("System", preferences.Get("theme", "System"));

        preferences.Set("theme", "Light");
        var saved = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(_paths.PreferencesFile))!;
        Assert.Equal(["theme"], saved.Keys);
        Assert.Equal("Light", OpenPreferences().Get("theme", "System"));
    }
}
