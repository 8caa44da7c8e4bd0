/*
 * Describes a client for one WebSocket connection at a time: connect with options, send text or
 * JSON, and disconnect. Connection, incoming messages, disconnects and errors are reported through
 * events, and disposal is asynchronous.
 */
using System;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyvaTia.Networking.WebSocketClient.Events;
using CyvaTia.Networking.WebSocketClient.Models;

namespace CyvaTia.Networking.WebSocketClient.Interfaces;

public interface IWebSocketClient : IAsyncDisposable
{
    WebSocketState State { get; }
    bool IsConnected { get; }
    JsonSerializerOptions JsonOptions { get; set; }

    // Events
    event EventHandler? OnConnected;
    event EventHandler<WebSocketDisconnectedEventArgs>? OnDisconnected;
    event EventHandler<string>? OnMessageReceived;
    event EventHandler<Exception>? OnError;

    Task ConnectAsync(Uri uri, WebSocketClientOptions options, CancellationToken cancellationToken = default);
    Task SendAsync(string text, CancellationToken cancellationToken = default);
    /// <summary>
    /// In WebSocketClient, a null options argument falls back to JsonOptions for this call.
    /// </summary>
    Task SendJsonAsync<T>(T value, JsonSerializerOptions? options = null, CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
}
