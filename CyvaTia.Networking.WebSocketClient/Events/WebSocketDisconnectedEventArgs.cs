/*
 * Carries how a connection ended: the close status and description, if any, and whether the client
 * started it.
 */
using System;
using System.Net.WebSockets;

namespace CyvaTia.Networking.WebSocketClient.Events;

public sealed class WebSocketDisconnectedEventArgs : EventArgs
{
    public WebSocketCloseStatus? CloseStatus { get; init; }
    public string? CloseDescription { get; init; }
    public bool InitiatedByClient { get; init; }
}
