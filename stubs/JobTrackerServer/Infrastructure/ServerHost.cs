using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace JobTracker.Server;

/// <summary>Builds the server: settings, HTTPS certificate, areas found by reflection, /ws/ and the HTTP routes.</summary>
public static class ServerHost
{
    public const string DefaultUrls = "https://localhost:5443/";

    /// <summary>The project folder (certs/ and outbox.log live there by default).</summary>
    public static string ProjectDirectory { get; } = typeof(ServerHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "ProjectDirectory" && Directory.Exists(a.Value))?.Value ?? AppContext.BaseDirectory;

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = ProjectDirectory });
        // JOBTRACKER_URLS (and any JOBTRACKER_Section__Key) override appsettings.json; the command line overrides both.
        builder.Configuration.AddEnvironmentVariables("JOBTRACKER_");
        builder.Configuration.AddCommandLine(args);
        var urls = builder.Configuration["Urls"] is { Length: > 0 } configured ? configured : DefaultUrls;
        builder.WebHost.UseUrls(urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (urls.Contains("https:", StringComparison.OrdinalIgnoreCase))
        {
            var cert = Path.GetFullPath(builder.Configuration["Certificate:Path"] ?? "certs/localhost.pem", ProjectDirectory);
            var key = Path.GetFullPath(builder.Configuration["Certificate:KeyPath"] ?? "certs/localhost-key.pem", ProjectDirectory);
            if (!File.Exists(cert) || !File.Exists(key))
                throw new FileNotFoundException($"No HTTPS certificate at {cert}. Run stubs/make-localhost-cert.sh first (or set Certificate:Path/KeyPath).");
            var certificate = X509Certificate2.CreateFromPemFile(cert, key);
            builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
        }
        builder.Services.AddSingleton(sp => new ServerStore(sp.GetRequiredService<IConfiguration>()));
        builder.Services.AddSingleton(_ =>
        {
            var router = new RequestRouter();
            router.MapAreas();
            return router;
        });

        var app = builder.Build();
        app.Services.GetRequiredService<RequestRouter>();
        app.Services.GetRequiredService<ServerStore>().StartHousekeeping(app.Lifetime.ApplicationStopping);
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
        app.Map("/ws", SocketEndpoint.HandleAsync);
        foreach (var method in RequestRouter.AreaMethods("MapHttp", typeof(WebApplication))) method.Invoke(null, [app]);
        return app;
    }
}
