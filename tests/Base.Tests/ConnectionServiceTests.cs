/*
 * Tests ConnectionService end to end against a loopback WebSocket endpoint built on HttpListener.
 * LoopbackServer records every Authorization header, refuses anything but "Bearer fresh" with 401,
 * and passes each accepted socket through a channel, so a test plays the server by reading and
 * writing raw JSON frames. The fixture builds a real service container, registers the token
 * provider and Probe, and copies every StateChanged event into a channel. Tests can then await the
 * states in the order they were raised. Each test must call ConnectAsync first, because the server
 * socket it returns is the only way to answer or close the connection.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using CyvaTia.Commands.CommandFlow.DependencyInjection;
using CyvaTia.Commands.CommandFlow.Interfaces;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.Commands.Requests.Echo;
using JobTracker.Shared.Enums;
using JobTracker.Shared.Security;
using Microsoft.Extensions.DependencyInjection;
using TELRATRONet.Base.Client.Enums;
using TELRATRONet.Base.Client.Extensions;
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Client.Models;
using TELRATRONet.Base.Client.Services;
using TELRATRONet.Base.Shared.Subscriptions;

namespace Base.Tests;

public sealed class ConnectionServiceTests : IDisposable
{
    /// <summary>
    /// Bounds every await on the server or the state channel, so a missing frame or state fails the
    /// test after ten seconds instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly LoopbackServer _server = new();
    private readonly Probe _probe = new();
    private readonly ServiceProvider _provider;
    private readonly ConnectionService _connection;
    /// <summary>
    /// Unbounded so TryWrite in the StateChanged handler always succeeds; tests drain it in order,
    /// and states they do not check still have to be read past.
    /// </summary>
    private readonly Channel<ConnectionStateChanged> _changes = Channel.CreateUnbounded<ConnectionStateChanged>();

    public ConnectionServiceTests()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IAccessTokenProvider, RefreshingTokens>();
        services.AddSingleton(_probe);
        // Scanning this test assembly lets the command flow find WorkspaceProbeHandler, which is
        // how a pushed event becomes visible to a test.
        services.AddCommandFlow(options => options.UseD4RKNetClient().ScanAssemblyContaining<ConnectionServiceTests>());
        services.AddD4RKNetBaseClient();
        _provider = services.BuildServiceProvider();
        _connection = (ConnectionService)_provider.GetRequiredService<IConnectionService>();
        // A 50 ms delay lets the retry test see the reconnect well inside the Wait bound.
        _connection.ReconnectDelay = TimeSpan.FromMilliseconds(50);
        _connection.StateChanged += (change, _) => { _changes.Writer.TryWrite(change); return Task.CompletedTask; };
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// The client-side connect completes first; the matching server socket is then taken from the
    /// listener's channel.
    /// </summary>
    private async Task<WebSocket> ConnectAsync()
    {
        await _connection.ConnectAsync(_server.Uri);
        Assert.True(_connection.IsConnected);
        return await _server.Sockets.Reader.ReadAsync().AsTask().WaitAsync(Wait);
    }

    private async Task<ConnectionStateChanged> NextChangeAsync() => await _changes.Reader.ReadAsync().AsTask().WaitAsync(Wait);

    [Fact]
    public async Task Replies_complete_their_own_request_and_pushed_events_reach_handlers()
    {
        var server = await ConnectAsync();
        // The stale token is refused with 401, so the connection asks for a refreshed one.
        Assert.Equal(["Bearer stale", "Bearer fresh"], _server.Authorizations);
        // A fresh connect raises Opening and then Connected, so these two reads consume both.
        Assert.Equal(ConnectionState.Opening, (await NextChangeAsync()).Current);
        Assert.Equal(ConnectionState.Connected, (await NextChangeAsync()).Current);

        var first = _connection.SendRequestAsync(new EchoRequest { Message = "one" });
        var second = _connection.SendRequestAsync(new EchoRequest { Message = "two" });
        var sentFirst = await LoopbackServer.ReceiveAsync(server);
        var sentSecond = await LoopbackServer.ReceiveAsync(server);
        Assert.Equal("ECHO_REQUEST", sentFirst.GetProperty("Command").GetString());
        // Both requests are on the wire and neither has an answer yet.
        Assert.Equal(2, _connection.PendingRequestCount);

        // Answered out of order; each reply is matched by the CorrelationId its metadata echoes.
        foreach (var sent in new[] { sentSecond, sentFirst })
            await LoopbackServer.SendAsync(server, new
            {
                Command = sent.GetProperty("Command").GetString(),
                Payload = new { Success = true, Data = sent.GetProperty("Payload").GetProperty("Message").GetString() },
                Metadata = sent.GetProperty("Metadata")
            });
        Assert.Equal("one", (await first.WaitAsync(Wait)).Data);
        Assert.Equal("two", (await second.WaitAsync(Wait)).Data);
        Assert.Equal(0, _connection.PendingRequestCount);

        var action = _connection.SendValidatedActionAsync(new SubscribeAction { Topics = ["account.1"] });
        var subscribe = await LoopbackServer.ReceiveAsync(server);
        Assert.Equal("SUBSCRIBE_ACTION", subscribe.GetProperty("Command").GetString());
        Assert.Equal("account.1", subscribe.GetProperty("Payload").GetProperty("Topics")[0].GetString());
        // A refused validated action completes with Success false and carries the server's
        // message, rather than throwing.
        await LoopbackServer.SendAsync(server, new
        {
            Command = "SUBSCRIBE_ACTION",
            Payload = new { Success = false, Error = new { Type = 7, Message = "No." } },
            Metadata = subscribe.GetProperty("Metadata")
        });
        var refused = await action.WaitAsync(Wait);
        Assert.False(refused.Success);
        Assert.Equal("No.", refused.ErrorMessage);

        var organization = Guid.NewGuid();
        // The frame carries empty metadata, so it matches no pending request and is dispatched to
        // the registered handlers instead.
        await LoopbackServer.SendAsync(server, new
        {
            Command = "WORKSPACE_CHANGED_EVENT",
            Payload = new { OrganizationId = organization, Kind = (int)WorkspaceChangeKind.Quotes, RecordId = (Guid?)null },
            Metadata = new { }
        });
        var pushed = await _probe.Workspace.Task.WaitAsync(Wait);
        Assert.Equal(new WorkspaceChangedEvent(organization, WorkspaceChangeKind.Quotes), pushed);
    }

    [Fact]
    public async Task Timeout_cancellation_and_a_drop_fail_pending_requests_then_it_reconnects()
    {
        var server = await ConnectAsync();
        // No reply arrives within the 100 ms timeout, so the request fails with TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() =>
            _connection.SendRequestAsync(new EchoRequest(), TimeSpan.FromMilliseconds(100)));
        using var cancel = new CancellationTokenSource(100);
        // The token cancels after 100 ms, which abandons the second request.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            _connection.SendRequestAsync(new EchoRequest(), cancellationToken: cancel.Token));
        // Neither the timed-out request nor the cancelled one stays pending.
        Assert.Equal(0, _connection.PendingRequestCount);

        var pending = _connection.SendRequestAsync(new EchoRequest { Message = "lost" });
        await LoopbackServer.ReceiveAsync(server); // the two abandoned requests
        await LoopbackServer.ReceiveAsync(server);
        // The third frame is the "lost" request, which is still pending when the server closes.
        await LoopbackServer.ReceiveAsync(server);
        // Closing with a status other than a session end fails the pending request with
        // WebSocketException and empties the pending set.
        await server.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "Server restarting", default);
        await Assert.ThrowsAsync<WebSocketException>(() => pending.WaitAsync(Wait));
        Assert.Equal(0, _connection.PendingRequestCount);

        // A drop that is not a session end is retried against the same endpoint.
        await NextChangeAsync();
        await NextChangeAsync();
        Assert.Equal(new ConnectionStateChanged(ConnectionState.Retrying, "Server restarting"), await NextChangeAsync());
        // A new socket arriving here shows the retry authenticated again and was accepted.
        await _server.Sockets.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        Assert.Equal(ConnectionState.Connected, (await NextChangeAsync()).Current);
        Assert.True(_connection.IsConnected);
    }

    [Fact]
    public async Task A_server_session_end_disconnects_with_its_reason_and_is_not_retried()
    {
        var server = await ConnectAsync();
        // A normal closure whose description is a DeviceSessionCloseReasons value ends the
        // session, and that description becomes the Reason.
        await server.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, DeviceSessionCloseReasons.Revoked, default);
        await NextChangeAsync();
        await NextChangeAsync();
        Assert.Equal(new ConnectionStateChanged(ConnectionState.Disconnected, DeviceSessionCloseReasons.Revoked), await NextChangeAsync());
        await Task.Delay(300);
        // Two authorizations are the stale and fresh attempts of the first connect; a third would
        // mean a retry started after the session end.
        Assert.Equal(2, _server.Authorizations.Count);
        Assert.False(_connection.IsConnected);

        // An explicit reconnect opens a new socket to the last endpoint.
        Assert.True(await _connection.TryReconnectAsync("manual"));
        var second = await _server.Sockets.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        // The server side waits for the client's close frame and answers it, completing the close
        // handshake that DisconnectAsync waits on.
        var closing = second.ReceiveAsync(new byte[64], default)
            .ContinueWith(_ => second.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default)).Unwrap();
        await _connection.DisconnectAsync();
        await closing;
        await Task.Delay(300);
        Assert.Equal(ConnectionState.Disconnected, _connection.State);
        // Each connect makes two attempts, stale then fresh, so two connects give four.
        Assert.Equal(4, _server.Authorizations.Count);
        // Once disconnected, sending a request throws at once instead of queuing it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _connection.SendRequestAsync(new EchoRequest()));
    }

    [Fact]
    public async Task Disposing_the_services_at_shutdown_closes_the_open_socket()
    {
        var server = await ConnectAsync();
        var received = server.ReceiveAsync(new byte[64], default);
        var closing = received.ContinueWith(_ => server.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default)).Unwrap();
        // Disposing the provider disposes the singleton ConnectionService, which must send a close
        // frame to the server.
        await _provider.DisposeAsync();
        Assert.Equal(WebSocketMessageType.Close, (await received.WaitAsync(Wait)).MessageType);
        await closing;
    }

    public sealed class Probe
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's continuation from running inline on the
        /// thread that dispatched the handler.
        /// </summary>
        public TaskCompletionSource<WorkspaceChangedEvent> Workspace { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public sealed class WorkspaceProbeHandler(Probe probe) : ICommandHandler<WorkspaceChangedEvent>
    {
        public Task HandleAsync(WorkspaceChangedEvent request, ICommandContext context, CancellationToken cancellationToken = default)
        {
            // TrySetResult ignores later pushes instead of throwing on an already completed
            // source.
            probe.Workspace.TrySetResult(request);
            return Task.CompletedTask;
        }
    }

    /// <summary>Stands in for the app's token source: only a forced refresh yields the token the server accepts.</summary>
    private sealed class RefreshingTokens : IAccessTokenProvider
    {
        public Task<string?> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken = default)
            => Task.FromResult<string?>(forceRefresh ? "fresh" : "stale");
    }
}

/// <summary>Stands in for the JobTracker server's WebSocket endpoint, on loopback.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public Uri Uri { get; }
    public Channel<WebSocket> Sockets { get; } = Channel.CreateUnbounded<WebSocket>();
    public ConcurrentQueue<string?> Authorizations { get; } = new();

    public LoopbackServer()
    {
        // Binding port 0 makes the system pick a free port; the probe is stopped right away so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Uri = new Uri($"ws://127.0.0.1:{port}/ws/");
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener in Dispose makes GetContextAsync throw, which ends the accept
            // loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            var authorization = context.Request.Headers["Authorization"];
            Authorizations.Enqueue(authorization);
            // A missing header, which is null, or any other token is answered with 401 and the
            // loop keeps accepting.
            if (authorization != "Bearer fresh")
            {
                context.Response.StatusCode = 401;
                context.Response.Close();
                continue;
            }
            // Passing null accepts the socket without a subprotocol.
            Sockets.Writer.TryWrite((await context.AcceptWebSocketAsync(null)).WebSocket);
        }
    }

    public static async Task<JsonElement> ReceiveAsync(WebSocket socket)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        WebSocketReceiveResult result;
        // Chunks are appended until EndOfMessage, so a message longer than 4096 bytes is read
        // whole.
        do
        {
            result = await socket.ReceiveAsync(chunk, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
            buffer.Write(chunk, 0, result.Count);
        } while (!result.EndOfMessage);
        // Clone gives a root element that stays valid on its own, apart from the parsed document.
        return JsonDocument.Parse(buffer.ToArray()).RootElement.Clone();
    }

    public static Task SendAsync(WebSocket socket, object message)
        => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

    public void Dispose() => _listener.Close();
}
