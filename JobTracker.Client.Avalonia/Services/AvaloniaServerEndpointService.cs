/*
 * Decides which server the client talks to. Any URL given to it is reduced to a scheme-host-port
 * root; anything that is not a valid https address falls back to the built-in default. The chosen
 * base is persisted through the preferences service, and BaseUrlChanged fires only when it
 * actually changes. A separately stored manual URL is appended to the candidate list after the
 * built-in addresses.
 */
using JobTracker.Client.Core.Services.Abstractions;
using System;
using System.Collections.Generic;

namespace JobTracker.Client.Avalonia.Services;

public sealed class AvaloniaServerEndpointService : IServerEndpointService
{
    private const string BaseUrlKey = "server.base_url";
    private const string ManualBaseUrlKey = "server.manual_base_url";

    /// <summary>
    /// The first entry is the fallback for every rejected or empty URL.
    /// </summary>
    private static readonly string[] Addresses =
    [
        "https://jobtracker.example/"
    ];

    private readonly IPreferencesService _preferences;

    public event Action<string>? BaseUrlChanged;
    /// <summary>
    /// Holds the default until Load reads the stored preference.
    /// </summary>
    public string BaseUrl { get; private set; } = Addresses[0];
    public string WsUrl
    {
        get
        {
            Uri uri = new(BaseUrl);
            // An https base gives wss and any other scheme gives ws, with the path replaced by
            // /ws/ and the host and port kept.
            string scheme = uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
            return new UriBuilder(uri) { Scheme = scheme, Path = "/ws/" }.Uri.ToString();
        }
    }

    public string LastManualBaseUrl
    {
        // With no manual URL saved yet, the current base is returned.
        get => _preferences.Get(ManualBaseUrlKey, BaseUrl);
        set => _preferences.Set(ManualBaseUrlKey, NormalizeBaseUrl(value));
    }

    public AvaloniaServerEndpointService(IPreferencesService preferences)
    {
        _preferences = preferences;
    }

    public void Load()
    {
        string stored = _preferences.Get(BaseUrlKey, Addresses[0]);
        BaseUrl = NormalizeBaseUrl(stored);
    }

    public void SetBaseUrl(string baseUrl)
    {
        string newUrl = NormalizeBaseUrl(baseUrl);
        // The comparison ignores case, so a value that normalizes to the same root neither saves
        // nor raises the event.
        if (string.Equals(BaseUrl, newUrl, StringComparison.OrdinalIgnoreCase))
            return;
        BaseUrl = newUrl;
        _preferences.Set(BaseUrlKey, BaseUrl);
        BaseUrlChanged?.Invoke(BaseUrl);
    }

    public IReadOnlyList<string> GetCandidateBaseUrls()
    {
        List<string> results = new(Addresses.Length + 1);
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (string url in Addresses) AddCandidate(url);
        // An empty default means that, with no manual URL stored, only the built-in addresses are
        // returned; duplicates are dropped after normalization.
        string manual = _preferences.Get(ManualBaseUrlKey, string.Empty);
        if (!string.IsNullOrWhiteSpace(manual)) AddCandidate(manual);
        return results;

        void AddCandidate(string url)
        {
            string normalized = NormalizeBaseUrl(url);
            if (seen.Add(normalized)) results.Add(normalized);
        }
    }

    private static string NormalizeBaseUrl(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
            return AvaloniaServerEndpointService.Addresses[0];
        baseUrl = baseUrl.Trim();
        // A bare host is given an http prefix here.
        if (!baseUrl.Contains("://", StringComparison.Ordinal))
            baseUrl = "http://" + baseUrl;
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? uri)
            || uri.Scheme is not ("http" or "https")
            || string.IsNullOrWhiteSpace(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo))
            return AvaloniaServerEndpointService.Addresses[0];

        // Only https passes. Plain http input, including a bare host prefixed above, ends at the
        // default address.
        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return Addresses[0];

        // Path, query and fragment are dropped, and a default port is omitted; for example, an
        // https URL on port 443 with a path and query becomes just the scheme, host and trailing
        // slash.
        UriBuilder builder = new(uri.Scheme, uri.Host, uri.IsDefaultPort ? -1 : uri.Port)
        {
            Path = "/",
            Query = string.Empty,
            Fragment = string.Empty
        };
        return builder.Uri.AbsoluteUri;
    }
}
