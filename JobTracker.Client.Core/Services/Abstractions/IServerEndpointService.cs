namespace JobTracker.Client.Core.Services.Abstractions;

/// <summary>
/// Resolves the server endpoint the apps talk to.
/// </summary>
public interface IServerEndpointService
{
    /// <summary>
    /// Raised with the new base URL; the REST client subscribes to this to follow endpoint changes.
    /// </summary>
    event Action<string>? BaseUrlChanged;

    string BaseUrl { get; }

    string WsUrl { get; }

    /// <summary>
    /// Loads the stored endpoint settings so BaseUrl and WsUrl reflect them.
    /// </summary>
    void Load();

    /// <summary>
    /// Re-points the client at a specific endpoint
    /// </summary>
    void SetBaseUrl(string baseUrl);

    /// <summary>
    /// The last manual (non-discovered) server URL this device connected to, or null.
    /// </summary>
    string? LastManualBaseUrl { get; set; }

    /// <summary>
    /// Candidate server base URLs in connection order, most-likely first.
    /// </summary>
    IReadOnlyList<string> GetCandidateBaseUrls();
}
