/*
 * Wraps a ClientWebSocket that is created and connected on each ConnectAsync call and then read by
 * a background loop. The loop joins frames into whole messages and raises events for text, errors
 * and disconnection. The tracked socket is the shared state: it is swapped and cleared under a
 * lock and released through CleanupSocket, both by DisconnectAsync and by the loop's own close
 * handling. Sends are serialized by a semaphore. DisposeAsync runs the disconnect sequence once
 * and then marks the instance disposed.
 */
using System;
using System.Buffers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyvaTia.Networking.WebSocketClient.Events;
using CyvaTia.Networking.WebSocketClient.Interfaces;
using CyvaTia.Networking.WebSocketClient.Models;

namespace CyvaTia.Networking.WebSocketClient;

public sealed class WebSocketClient : IWebSocketClient
{
    private ClientWebSocket? _socket;
    private Task? _receiveLoopTask;
    private CancellationTokenSource? _lifecycleCts;
    /// <summary>
    /// ClientWebSocket allows only one outstanding send at a time, so concurrent SendAsync calls
    /// queue here.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private volatile bool _disposed;
    /// <summary>
    /// The receive loop reads this flag when the connection ends and reports it as
    /// InitiatedByClient; each connect resets it to false.
    /// </summary>
    private volatile bool _userInitiatedClose;

    /// <summary>
    /// Guards swaps of _socket between ConnectAsync, CleanupSocket and the already-open check.
    /// </summary>
    private readonly object _gate = new();

    public WebSocketClient()
    {
        // Default JSON settings for SendJsonAsync: camelCase property names and compact output.
        JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
    }

    public WebSocketState State => _socket?.State ?? WebSocketState.None;
    public bool IsConnected => State == WebSocketState.Open;

    public JsonSerializerOptions JsonOptions { get; set; }

    // ---- Events ----
    public event EventHandler? OnConnected;
    public event EventHandler<WebSocketDisconnectedEventArgs>? OnDisconnected;
    public event EventHandler<string>? OnMessageReceived;
    public event EventHandler<Exception>? OnError;

    public async Task ConnectAsync(Uri uri, WebSocketClientOptions options,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // prevent reentrancy
        lock (_gate)
        {
            // A tracked socket that failed or closed may be replaced; only Connecting or Open
            // blocks a new connect.
            if (_socket is not null && (_socket.State == WebSocketState.Connecting ||
                                        _socket.State == WebSocketState.Open))
            {
                throw new InvalidOperationException("WebSocket is already connecting or open.");
            }
        }

        _userInitiatedClose = false;

        // restart lifecycle
        _lifecycleCts?.Cancel();
        // Cancelling first stops a loop still running from an earlier connection before its token
        // source is disposed.
        _lifecycleCts?.Dispose();
        _lifecycleCts = null;

        // Inject query token only if configured
        if (options.AuthMode == WebSocketAuthMode.QueryStringToken &&
            !string.IsNullOrWhiteSpace(options.AccessToken))
        {
            var separator = string.IsNullOrEmpty(uri.Query) ? "?" : "&";
            uri = new Uri($"{uri}{separator}{options.AccessTokenQueryParam}={Uri.EscapeDataString(options.AccessToken!)}");
        }

        var socket = new ClientWebSocket();

        foreach (var kv in options.Headers)
            socket.Options.SetRequestHeader(kv.Key, kv.Value);

        foreach (var p in options.Subprotocols)
            socket.Options.AddSubProtocol(p);

        // Either the caller's token or ConnectTimeout can abort the handshake; with no timeout
        // set, only the caller's token can.
        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (options.ConnectTimeout.HasValue)
            connectCts.CancelAfter(options.ConnectTimeout.Value);

        try
        {
            await socket.ConnectAsync(uri, connectCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The failed socket is never stored, and the exception reaches both OnError and the
            // caller.
            socket.Dispose();
            RaiseError(ex);
            throw;
        }

        // Track connection safely
        lock (_gate)
        {
            // Disposes any earlier socket that is still tracked and is not open, before the new
            // one takes its place.
            _socket?.Dispose();
            _socket = socket;
        }

        RaiseConnected();

        // The loop token is linked to the connect call's token, so cancelling that token later
        // also stops receiving.
        _lifecycleCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _receiveLoopTask = Task.Run(() => ReceiveLoopAsync(options, _lifecycleCts.Token));
    }

    public async Task SendAsync(string text, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (!IsConnected) throw new InvalidOperationException("WebSocket is not connected.");

        var bytes = Encoding.UTF8.GetBytes(text);
        var seg = new ArraySegment<byte>(bytes);

        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The whole string goes out as one Text message, with endOfMessage set to true.
            await _socket!.SendAsync(seg, WebSocketMessageType.Text, true, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public Task SendJsonAsync<T>(T value, JsonSerializerOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Serialization runs before any connection check, so serializer errors throw directly from
        // this method rather than through the returned task.
        var json = JsonSerializer.Serialize(value, options ?? JsonOptions);
        return SendAsync(json, cancellationToken);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // Set first so that a close seen by the receive loop is reported as client-initiated.
        _userInitiatedClose = true;

        var socket = _socket;
        // With no tracked socket, for example on a second disconnect, nothing else happens.
        if (socket is null) return;

        try
        {
            // A close handshake is attempted only in states where a close frame can still be sent;
            // any other state goes straight to cleanup.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var closeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The handshake is capped at five seconds, even if the caller's token never fires.
                closeCts.CancelAfter(TimeSpan.FromSeconds(5));

                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client disconnect", closeCts.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Close failures are reported through OnError, not thrown, so cleanup still runs.
            RaiseError(ex);
        }
        finally
        {
            // Cancelling before waiting ends a ReceiveAsync that is still pending, so the wait
            // below can complete.
            _lifecycleCts?.Cancel();
            await WaitReceiveLoopAsync().ConfigureAwait(false);
            CleanupSocket();
        }
    }

    private async Task ReceiveLoopAsync(WebSocketClientOptions options, CancellationToken ct)
    {
        // The rented block is at least 1024 bytes and may be larger; all of it is used as the read
        // buffer.
        using var bufferOwner = MemoryPool<byte>.Shared.Rent(Math.Max(1024, options.ReceiveBufferSize));

        try
        {
            // The socket is read once; if it has already been cleared, the loop exits without
            // raising any event.
            var socket = _socket;
            if (socket is null) return;

            var mem = bufferOwner.Memory;
            // Collects every frame of one message and is cleared at the start of the next, so a
            // message larger than the read buffer arrives as several reads joined here.
            var builder = new ArrayBufferWriter<byte>(options.ReceiveBufferSize);

            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                builder.Clear();

                ValueWebSocketReceiveResult result;
                do
                {
                    // If ct is cancelled, this throws and the loop ends without raising
                    // OnDisconnected; DisconnectAsync then frees the socket itself.
                    result = await socket.ReceiveAsync(mem, ct).ConfigureAwait(false);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // A close frame ends the loop and reports the peer's close status and
                        // description.
                        await HandleClosedAsync(_userInitiatedClose, socket.CloseStatus, socket.CloseStatusDescription)
                            .ConfigureAwait(false);
                        return;
                    }

                    if (result.Count > 0)
                        builder.Write(mem.Span.Slice(0, result.Count));
                }
                while (!result.EndOfMessage);

                // Binary messages are assembled and then dropped; only Text messages reach
                // OnMessageReceived, decoded as UTF-8.
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    var text = Encoding.UTF8.GetString(builder.WrittenSpan);
                    RaiseMessage(text);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // normal shutdown
        }
        catch (WebSocketException wex)
        {
            // A socket failure is reported twice: once as an error, and once as a disconnect with
            // a null status and the exception message as its description.
            RaiseError(wex);
            await HandleClosedAsync(_userInitiatedClose, null, wex.Message).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            RaiseError(ex);
            await HandleClosedAsync(_userInitiatedClose, null, ex.Message).ConfigureAwait(false);
        }
    }

    private async Task HandleClosedAsync(bool byClient, WebSocketCloseStatus? status, string? description)
    {
        // The socket is freed before the event is raised, so handlers see IsConnected as false and
        // the check in ConnectAsync no longer blocks a reconnect.
        CleanupSocket();
        RaiseDisconnected(new WebSocketDisconnectedEventArgs
        {
            CloseStatus = status,
            CloseDescription = description,
            InitiatedByClient = byClient
        });
        await Task.CompletedTask;
    }

    private void CleanupSocket()
    {
        lock (_gate)
        {
            try
            {
                // Dispose errors are swallowed and _socket is nulled either way, so both the loop
                // and DisconnectAsync can call this without failing.
                _socket?.Dispose();
            }
            catch
            {
                // ignored
            }
            finally
            {
                _socket = null;
            }
        }
    }

    private async Task WaitReceiveLoopAsync()
    {
        var t = _receiveLoopTask;
        if (t is null) return;

        try
        {
            // Faults from the loop are swallowed here so that the disconnect cleanup continues.
            await t.ConfigureAwait(false);
        }
        catch
        {
            // ignored
        }
        finally
        {
            _receiveLoopTask = null;
        }
    }

    private void RaiseConnected()
    {
        // Exceptions thrown by event handlers are sent to OnError instead of propagating into
        // ConnectAsync or the receive loop.
        try { OnConnected?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { RaiseError(ex); }
    }

    private void RaiseDisconnected(WebSocketDisconnectedEventArgs args)
    {
        try { OnDisconnected?.Invoke(this, args); }
        catch (Exception ex) { RaiseError(ex); }
    }

    private void RaiseMessage(string text)
    {
        try { OnMessageReceived?.Invoke(this, text); }
        catch (Exception ex) { RaiseError(ex); }
    }

    private void RaiseError(Exception ex)
    {
        // Exceptions from OnError handlers are dropped, which avoids recursing back into this
        // method.
        try { OnError?.Invoke(this, ex); }
        catch { /* ignored */ }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(WebSocketClient));
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated calls do nothing; _disposed is set only after DisconnectAsync, whose own check
        // would otherwise throw before the socket is closed.
        if (_disposed) return;

        try
        {
            await DisconnectAsync().ConfigureAwait(false);
        }
        catch
        {
            // ignored
        }
        finally
        {
            // This is set even when the disconnect fails, so later ConnectAsync, SendAsync and
            // DisconnectAsync calls throw ObjectDisposedException.
            _disposed = true;
            _lifecycleCts?.Dispose();
            _sendLock.Dispose();
        }
    }
}
