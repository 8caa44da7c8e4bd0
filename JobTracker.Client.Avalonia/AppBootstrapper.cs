/*
 * Builds the desktop app's dependency injection container once per process and keeps it in a
 * static field that IsBuilt, Services and DisposeAsync read or clear. Build registers platform
 * services, picks a token store for the operating system, and adds the shared client core and
 * release types. It then publishes the provider atomically. Only after publishing does it scan the
 * launch arguments for an invitation link, because that step resolves PendingInviteState through
 * Services. If that scan throws, the provider is withdrawn and disposed so a later Build can run
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using CyvaTia.Networking.JwtRestClient.Interfaces;
using CyvaTia.Networking.JwtRestClient.Storage;
using JobTracker.Client.Avalonia.Services;
using JobTracker.Client.Avalonia.Services.Desktop;
using JobTracker.Client.Core.Extensions;
using JobTracker.Client.Core.Services.Abstractions;
using JobTracker.Client.Core.Services.Releases;
using JobTracker.Client.Core.Services.Theming.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Client.Core.ViewModels.Releases;

namespace JobTracker.Client.Avalonia;

/// <summary>Composition root for the native desktop application host.</summary>
public static class AppBootstrapper
{
    /// <summary>Invitation activation URI scheme.</summary>
    private const string InvitationScheme = "jobtracker";

    /// <summary>Built service container, or <see langword="null"/> when not yet built.</summary>
    private static ServiceProvider? _services;

    /// <summary>Gets whether the service container has been built.</summary>
    public static bool IsBuilt => Volatile.Read(ref _services) is not null;

    /// <summary>Gets the built service provider.</summary>
    public static IServiceProvider Services => Volatile.Read(ref _services)
        ?? throw new InvalidOperationException("The JobTracker service provider has not been built.");

    /// <summary>Builds the service container once for the process.</summary>
    /// <param name="launchArguments">Process arguments used for profile and invitation activation.</param>
    /// <exception cref="InvalidOperationException">The container has already been built.</exception>
    public static void Build(IEnumerable<string>? launchArguments = null)
    {
        // This is only a fast early check; the CompareExchange below is what actually stops a
        // second container from being published.
        if (Volatile.Read(ref _services) is not null)
            throw new InvalidOperationException("The JobTracker service provider has already been built.");

        var arguments = launchArguments?.ToArray() ?? [];
        // GetLocalProfile returns null, so the application paths are built for the default
        // profile.
        var localProfile = GetLocalProfile(arguments);
        var services = new ServiceCollection();
        services.AddSingleton(new AvaloniaApplicationPaths(localProfile));
        services.AddSingleton<IPreferencesService, AvaloniaPreferencesService>();
        // Because this is a singleton factory, the endpoint service is created and its saved
        // endpoint loaded on first resolution, not while Build registers it.
        services.AddSingleton<IServerEndpointService>(provider =>
        {
            var endpoint = new AvaloniaServerEndpointService(provider.GetRequiredService<IPreferencesService>());
            endpoint.Load();
            return endpoint;
        });
        services.AddSingleton<IThemeService, AvaloniaThemeService>();
        services.AddSingleton<AvaloniaAccountImageCache>();
        services.AddSingleton<AvaloniaOrganizationImageCache>();
        services.AddSingleton<AvaloniaOrganizationMemberImageCache>();
        services.AddSingleton<AvaloniaImagePicker>();

        // Windows uses WindowsProtectedTokenStore; other systems use LinuxSecretTokenStore when it
        // reports itself available, otherwise MemoryTokenStore.
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<ITokenStore, WindowsProtectedTokenStore>();
        }
        else if (LinuxSecretTokenStore.IsAvailable)
        {
            services.AddSingleton<ITokenStore, LinuxSecretTokenStore>();
        }
        else
        {
            services.AddSingleton<ITokenStore, MemoryTokenStore>();
        }

        services.AddClientCore();
        services.AddSingleton(provider => new ReleaseClient(
            provider.GetRequiredService<IServerEndpointService>(),
            provider.GetRequiredService<global::JobTracker.Client.Core.Services.Diagnostics.SupportLog>(),
            DesktopBuild.Platform));
        services.AddSingleton<WindowLayoutService>();
        services.AddSingleton(provider => new ReleaseUpdatesViewModel(
            provider.GetRequiredService<ReleaseClient>(),
            DesktopBuild.Build));
        // Transient, so every resolution yields a new admin view model, unlike the singleton
        // updates view model registered above.
        services.AddTransient<ReleaseAdminViewModel>();

        var provider = services.BuildServiceProvider();
        // Publishes the provider only if the field is still null; a thread that loses the race
        // disposes its own container and throws.
        if (Interlocked.CompareExchange(ref _services, provider, null) is not null)
        {
            provider.Dispose();
            throw new InvalidOperationException("The JobTracker service provider has already been built.");
        }

        try
        {
            ApplyInvitationActivation(arguments);
        }
        catch
        {
            // Clears the field only if it still holds this provider, then disposes it and
            // rethrows, which leaves Build callable again.
            Interlocked.CompareExchange(ref _services, null, provider);
            provider.Dispose();
            throw;
        }
    }

    /// <summary>Disposes the built service container asynchronously.</summary>
    public static ValueTask DisposeAsync() =>
        Interlocked.Exchange(ref _services, null)?.DisposeAsync() ?? ValueTask.CompletedTask;

    /// <summary>Parses an explicit invitation URI and stores the reference outside the process argument vector.</summary>
    /// <param name="arguments">Application launch arguments.</param>
    private static void ApplyInvitationActivation(IEnumerable<string> arguments)
    {
        foreach (var argument in arguments)
        {
            if (string.IsNullOrWhiteSpace(argument) || argument.Length > 2048 ||
                !Uri.TryCreate(argument, UriKind.Absolute, out var uri) || !uri.Scheme.Equals(InvitationScheme, StringComparison.OrdinalIgnoreCase) ||
                !uri.Host.Equals("invite", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Reads at most 16 query pairs; pairs without '=' are dropped, and splitting at
                // the first '=' keeps any later '=' signs in the value. TryAdd keeps the first
                // occurrence of a key, ignoring case.
                foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Take(16))
                {
                    var parts = pair.Split('=', 2);
                    if (parts.Length == 2)
                        parameters.TryAdd(
                            Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1]));
                }
            }
            catch (UriFormatException)
            {
                // A decoding failure drops this whole argument and moves on to the next one.
                continue;
            }

            // Needs both reference and token, each non-blank, with reference at most 32 and token
            // at most 128 characters.
            if (parameters.TryGetValue("reference", out var reference) && parameters.TryGetValue("token", out var token) &&
                !string.IsNullOrWhiteSpace(reference) && !string.IsNullOrWhiteSpace(token) &&
                reference.Length <= 32 && token.Length <= 128)
            {
                Services.GetRequiredService<PendingInviteState>().SetLink(reference, token);
                // Only the first valid invitation is stored; any later arguments are not examined.
                return;
            }
        }
    }

    /// <summary>Resolves the optional local profile; the default profile is always used.</summary>
    /// <param name="arguments">Application launch arguments.</param>
    /// <returns><see langword="null"/> for the default profile.</returns>
    private static string? GetLocalProfile(IEnumerable<string> arguments) => null;
}
