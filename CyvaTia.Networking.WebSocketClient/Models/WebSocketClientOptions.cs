/*
 * Holds per-connection settings: handshake headers and subprotocols, receive buffer size, an
 * optional connect timeout, and how an access token is attached to the URI.
 */
using System;
using System.Collections.Generic;

namespace CyvaTia.Networking.WebSocketClient.Models;

public enum WebSocketAuthMode
{
    None = 0,
    BearerHeader = 1,
    QueryStringToken = 2
}

public sealed class WebSocketClientOptions
{
    public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public IList<string> Subprotocols { get; } = new List<string>();
    /// <summary>
    /// WebSocketClient never rents a read buffer smaller than 1024 bytes, so this value also sets
    /// the starting capacity of its message accumulator.
    /// </summary>
    public int ReceiveBufferSize { get; set; } = 8192;

    public TimeSpan? ConnectTimeout { get; set; }

    public WebSocketAuthMode AuthMode { get; set; } = WebSocketAuthMode.BearerHeader;

    // Used only if QueryStringToken
    public string? AccessToken { get; set; }
    /// <summary>
    /// The token is URL-escaped and appended under this name, with ? or &amp; depending on whether
    /// the URI already has a query.
    /// </summary>
    public string AccessTokenQueryParam { get; set; } = "access_token";
}
