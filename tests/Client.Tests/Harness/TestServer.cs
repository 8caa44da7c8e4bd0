using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using JobTracker.Server;
using Microsoft.AspNetCore.Builder;

namespace JobTracker.Tests.Client.Harness;

/// <summary>
/// The server replacement (stubs/JobTrackerServer), started once in this process on https://localhost with a free
/// port, its test-only route on, its e-mail outbox in a temporary file and one release administrator.
/// </summary>
public static class TestServer
{
    public const string ReleaseAdministrator = "release.admin@example.com";
    private static WebApplication? _app;

    public static string BaseUrl { get; private set; } = string.Empty;
    public static string OutboxPath { get; } = Path.Combine(Directory.CreateTempSubdirectory("jobtracker-outbox-").FullName, "outbox.log");

    public static void Start()
    {
        if (_app is not null) return;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"https://localhost:{port}/";
        _app = ServerHost.Build([
            $"--Urls={BaseUrl}", "--Testing:Enabled=true", $"--Outbox:Path={OutboxPath}",
            $"--Releases:Administrators:0={ReleaseAdministrator}", "--Releases:DownloadBaseUrl=https://downloads.example.com/"]);
        _app.StartAsync().GetAwaiter().GetResult();
    }

    /// <summary>The newest code mailed to this address ("... code is ABC123 ...").</summary>
    public static string LatestCode(string email) => Mail(email).Select(body => Regex.Match(body, @"code is (\S+?)\.?\s")).Last(match => match.Success).Groups[1].Value;

    /// <summary>The bodies of the messages mailed to this address, oldest first.</summary>
    public static IReadOnlyList<string> Mail(string email) => File.Exists(OutboxPath)
        ? File.ReadAllText(OutboxPath).Split("--- ", StringSplitOptions.RemoveEmptyEntries)
            .Where(message => message.Contains($"To: {email}\n", StringComparison.OrdinalIgnoreCase)).ToList()
        : [];
}
