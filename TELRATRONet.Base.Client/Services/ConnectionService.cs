/*
 * Keeps one WebSocket command connection to the server, matches replies to requests and hands
 * every other incoming message to the CommandFlow dispatcher. A request stores a
 * TaskCompletionSource in _pending under a fresh GUID correlation id, sends the command with that
 * id in its metadata, and OnMessage completes the entry when a message echoing the id arrives; a
 * close fails every pending entry. ConnectAsync, TryReconnectAsync and the retry loop in
 * OnClosedAsync all open the socket through OpenAsync under _connectLock. State changes pass
 * through SetStateAsync, which raises StateChanged only when the state actually changes.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using CyvaTia.Commands.CommandFlow.Core;
using CyvaTia.Commands.CommandMessages.Interfaces;
using CyvaTia.Commands.CommandMessages.Models;
using CyvaTia.Networking.WebSocketClient.Events;
using CyvaTia.Networking.WebSocketClient.Interfaces;
using CyvaTia.Networking.WebSocketClient.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TELRATRONet.Base.Client.Enums;
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Client.Models;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;

namespace TELRATRONet.Base.Client.Services;

/// <summary>
/// The command connection over one WebSocket: each request carries a CorrelationId in its
/// metadata and is completed by the reply that echoes it; every other message goes to the
/// CommandFlow dispatcher.
/// </summary>
public sealed class ConnectionService : IConnectionService
{
    /// <summary>
    /// Written by Encode and read back by CorrelationId; a reply must echo the id under this exact
    /// key for OnMessage to match it.
    /// </summary>
    public const string CorrelationIdKey = "CorrelationId";

    /// <summary>Same split as CommandFlow's handler naming: GetJobsRequest becomes GET_JOBS_REQUEST.</summary>
    private static readonly Regex PascalSplitter = new(
        @"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", RegexOptions.Compiled);

    private readonly IWebSocketClient _socket;
    private readonly ICommandMessageParser _parser;
    private readonly ICommandMessageEncoder _encoder;
    private readonly CommandDispatcher _dispatcher;
    private readonly IAccessTokenProvider _tokens;
    private readonly ILogger<ConnectionService> _logger;
    /// <summary>
    /// Requests awaiting replies, keyed by correlation id; the reply in OnMessage, FailPending and
    /// RequestAsync's cleanup all use TryRemove, so only the first of them gets the entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// Serialises OpenAsync so a manual reconnect and the automatic retry loop never open the
    /// socket at the same time.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    /// <summary>
    /// Guards both the compare-and-set of _state and the extension of _dispatchTail.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The last queued notification dispatch; each new one is chained after it so handlers run in
    /// arrival order.
    /// </summary>
    private Task _dispatchTail = Task.CompletedTask;
    private ConnectionState _state = ConnectionState.Disconnected;
    private Uri? _endpoint;
    /// <summary>Set by DisconnectAsync so a close we asked for is not retried.</summary>
    private volatile bool _closing;

    public ConnectionService(IWebSocketClient socket, ICommandMessageParser parser,
                             ICommandMessageEncoder encoder, CommandDispatcher dispatcher,
                             IAccessTokenProvider tokens, ILogger<ConnectionService>? logger = null)
    {
        _socket = socket;
        _parser = parser;
        _encoder = encoder;
        _dispatcher = dispatcher;
        _tokens = tokens;
        _logger = logger ?? NullLogger<ConnectionService>.Instance;
        // Events are wired once here; the disconnect and error handlers start async work and
        // discard its task, so raising the socket event never waits for reconnects or error
        // handlers.
        _socket.OnMessageReceived += OnMessage;
        _socket.OnDisconnected += (_, e) => _ = OnClosedAsync(e);
        _socket.OnError += (_, ex) => _ = RaiseErrorAsync(ex);
    }

    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(15);
    /// <summary>Automatic reconnects after a transient drop; the delay doubles after each failure.</summary>
    public int ReconnectAttempts { get; set; } = 3;
    public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Both the state and the socket must agree: after a drop, before OnClosedAsync moves the state
    /// on, State can still read Connected while this is false.
    /// </summary>
    public bool IsConnected => _state == ConnectionState.Connected && _socket.IsConnected;
    public ConnectionState State => _state;
    public int PendingRequestCount => _pending.Count;
    public event Func<ConnectionStateChanged, CancellationToken, Task>? StateChanged;
    public event Func<Exception, CancellationToken, Task>? ErrorOccurred;

    /// <summary>
    /// Inserts an underscore at each lower-or-digit to upper boundary and before the last capital
    /// of an acronym that starts a word, then upper-cases: SubscribeAction becomes SUBSCRIBE_ACTION
    /// and XMLReport becomes XML_REPORT.
    /// </summary>
    public static string CommandName(Type type) => PascalSplitter.Replace(type.Name, "_").ToUpperInvariant();

    public async Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken = default)
    {
        _endpoint = endpoint;
        // Clearing the flag lets a later transient drop be retried again after an earlier
        // DisconnectAsync.
        _closing = false;
        await SetStateAsync(ConnectionState.Opening, string.Empty).ConfigureAwait(false);
        // A failed connect leaves the service Disconnected instead of throwing; callers check IsConnected.
        var error = await OpenAsync(endpoint, cancellationToken).ConfigureAwait(false);
        await SetStateAsync(error is null ? ConnectionState.Connected : ConnectionState.Disconnected,
            error ?? string.Empty).ConfigureAwait(false);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Set before the socket closes so the OnDisconnected event this close raises is treated as
        // final instead of starting the retry loop.
        _closing = true;
        try { await _socket.DisconnectAsync(cancellationToken).ConfigureAwait(false); }
        finally
        {
            // Runs even when the socket close throws, so waiting requests still fail and the state
            // still reaches Disconnected.
            FailPending("The connection was closed.");
            await SetStateAsync(ConnectionState.Disconnected, string.Empty).ConfigureAwait(false);
        }
    }

    public async Task<bool> TryReconnectAsync(string? reason = null, CancellationToken cancellationToken = default)
    {
        if (_endpoint is not { } endpoint) return false;
        if (IsConnected) return true;
        _closing = false;
        // If the retry loop already set Retrying, nothing is raised here; the lock and IsConnected
        // check in OpenAsync keep this and the loop from opening twice.
        await SetStateAsync(ConnectionState.Retrying, reason ?? string.Empty).ConfigureAwait(false);
        var error = await OpenAsync(endpoint, cancellationToken).ConfigureAwait(false);
        // On success the Connected change carries the caller's reason; on failure it carries the
        // connect error text.
        await SetStateAsync(error is null ? ConnectionState.Connected : ConnectionState.Disconnected,
            error ?? reason ?? string.Empty).ConfigureAwait(false);
        return error is null;
    }

    /// <summary>
    /// Sends with no correlation id, and nothing waits for an answer.
    /// </summary>
    public Task SendCommandAsync(ICommand command, CancellationToken cancellationToken = default)
        => _socket.SendAsync(Encode(command, null), cancellationToken);

    public Task<TResponse> SendRequestAsync<TResponse>(IRequestCommand<TResponse> request,
        TimeSpan? timeout = null, CancellationToken cancellationToken = default) where TResponse : CommandResponse
        => RequestAsync<TResponse>(request, timeout, cancellationToken);

    public Task<CommandResponse> SendValidatedActionAsync(IValidatedActionCommand command, TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
        => RequestAsync<CommandResponse>(command, timeout, cancellationToken);

    private async Task<T> RequestAsync<T>(ICommand command, TimeSpan? timeout, CancellationToken ct)
    {
        // Format D gives the 36-character form: 32 hex digits in five hyphen-separated groups.
        var id = Guid.NewGuid().ToString("D");
        // Keeps the caller's continuation off OnMessage's thread, so completing a reply never runs
        // caller code inside the socket's receive handler.
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending so a reply that arrives before SendAsync returns still finds
        // its entry.
        _pending[id] = reply;
        JsonElement payload;
        try
        {
            await _socket.SendAsync(Encode(command, id), ct).ConfigureAwait(false);
            // WaitAsync throws TimeoutException when the limit passes and OperationCanceledException on the token.
            payload = await reply.Task.WaitAsync(timeout ?? RequestTimeout, ct).ConfigureAwait(false);
        }
        finally
        {
            // Clears the entry on every exit path, including send failure, timeout and
            // cancellation; a reply arriving afterwards finds no entry and OnMessage dispatches it
            // as a notification.
            _pending.TryRemove(id, out _);
        }
        // Only a JSON object is deserialized, with default System.Text.Json options, so property
        // names must match case exactly; null, an array or a missing payload throws.
        return payload.ValueKind is JsonValueKind.Object
            ? payload.Deserialize<T>()!
            : throw new InvalidDataException($"The reply to {CommandName(command.GetType())} carried no response.");
    }

    private string Encode(ICommand command, string? correlationId)
    {
        // Plain commands get empty metadata; requests carry their correlation id under
        // CorrelationIdKey.
        var metadata = correlationId is null
            ? new Dictionary<string, object>()
            : new Dictionary<string, object> { [CorrelationIdKey] = correlationId };
        return _encoder.Encode(CommandName(command.GetType()), command, metadata);
    }

    private void OnMessage(object? sender, string text)
    {
        if (!_parser.TryParse(text, out var message))
        {
            _logger.LogWarning("Dropped a message that is not a command envelope.");
            return;
        }

        // A message counts as a reply only while its id is still pending; otherwise it falls
        // through to dispatch.
        if (CorrelationId(message) is { } id && _pending.TryRemove(id, out var reply))
        {
            reply.TrySetResult(message.Payload);
            return;
        }

        // Notifications run one after another in arrival order, off the receive loop.
        lock (_gate)
            _dispatchTail = _dispatchTail.ContinueWith(_ => DispatchAsync(message), TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// Runs only from the _dispatchTail chain: ContinueWith starts it on the thread pool whatever
    /// the previous outcome, and Unwrap makes the tail wait for this whole method, so the next
    /// message starts only after these handlers finish. It catches everything, so one failure never
    /// halts the chain.
    /// </summary>
    private async Task DispatchAsync(ParsedCommandMessage message)
    {
        try
        {
            // A message with no payload reaches the dispatcher as the JSON text null.
            var payload = message.Payload.ValueKind is JsonValueKind.Undefined ? "null" : message.Payload.GetRawText();
            await _dispatcher.ExecuteAsync(message.Command, payload, message.Metadata).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Handling {Command} failed.", message.Command);
            await RaiseErrorAsync(ex).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A string JsonElement gives its unescaped text, any other value its ToString, and a missing
    /// key or null value gives null.
    /// </summary>
    private static string? CorrelationId(ParsedCommandMessage message) =>
        message.Metadata.TryGetValue(CorrelationIdKey, out var value)
            ? value is JsonElement { ValueKind: JsonValueKind.String } element ? element.GetString() : value?.ToString()
            : null;

    /// <summary>
    /// A close we asked for, or a normal close the server explained (a session end such as a
    /// revoked device), is final; any other drop is retried.
    /// </summary>
    private async Task OnClosedAsync(WebSocketDisconnectedEventArgs e)
    {
        var reason = e.CloseDescription ?? string.Empty;
        // Pending requests fail before any reconnect, so none waits across a new connection; they
        // get the server's close description, or a default text when it gave none.
        FailPending(string.IsNullOrEmpty(reason) ? "The connection was lost." : reason);
        // NormalClosure with description "device revoked" ends in Disconnected; NormalClosure with
        // an empty description, or InternalServerError, enters the retry loop.
        if (_closing || e.InitiatedByClient ||
            (e.CloseStatus == WebSocketCloseStatus.NormalClosure && reason.Length > 0))
        {
            await SetStateAsync(ConnectionState.Disconnected, reason).ConfigureAwait(false);
            return;
        }

        await SetStateAsync(ConnectionState.Retrying, reason).ConfigureAwait(false);
        // With the defaults the waits are 1 s, 2 s and 4 s before the three attempts, 7 s in all;
        // ReconnectAttempts of zero goes straight to Disconnected.
        var delay = ReconnectDelay;
        for (var attempt = 0; attempt < ReconnectAttempts && !_closing && _endpoint is { } endpoint; attempt++)
        {
            // The delay takes no token, so DisconnectAsync cannot cut a wait short; _closing is
            // checked again once it ends.
            await Task.Delay(delay).ConfigureAwait(false);
            delay *= 2;
            if (_closing) return;
            if (await OpenAsync(endpoint, CancellationToken.None).ConfigureAwait(false) is null)
            {
                await SetStateAsync(ConnectionState.Connected, reason).ConfigureAwait(false);
                return;
            }
        }
        // Skipped after DisconnectAsync, which sets Disconnected itself.
        if (!_closing) await SetStateAsync(ConnectionState.Disconnected, reason).ConfigureAwait(false);
    }

    /// <summary>Opens the socket with the bearer token; returns null on success or the failure text.</summary>
    private async Task<string?> OpenAsync(Uri endpoint, CancellationToken ct)
    {
        // Cancelling ct here or during the token fetch escapes as OperationCanceledException; only
        // failures of the connect itself come back as text.
        await _connectLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // An already open socket counts as success, which makes an overlapping open harmless.
            if (_socket.IsConnected) return null;
            for (var attempt = 0; ; attempt++)
            {
                // The first attempt does not force a refresh; only the retry after a 401 does.
                // This call sits outside the inner try, so a throwing provider escapes OpenAsync.
                var token = await _tokens.GetAccessTokenAsync(attempt > 0, ct).ConfigureAwait(false);
                var options = new WebSocketClientOptions { ConnectTimeout = ConnectTimeout };
                // Without a token the socket opens with no Authorization header.
                if (!string.IsNullOrEmpty(token)) options.Headers["Authorization"] = $"Bearer {token}";
                try
                {
                    // No caller token here: WebSocketClient.ConnectAsync ties the receive loop's life to the connect token.
                    await _socket.ConnectAsync(endpoint, options).ConfigureAwait(false);
                    return null;
                }
                catch (Exception ex) when (attempt == 0 && ex.Message.Contains("401"))
                {
                    // A 401 is recognised only by the exception message containing that text, and
                    // only on the first attempt, so one call makes at most two connects.
                    _logger.LogInformation("The server refused the access token; retrying with a fresh one.");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Connecting to {Endpoint} failed.", endpoint);
                    // This message becomes the Reason of the Disconnected change.
                    return ex.Message;
                }
            }
        }
        finally
        {
            _connectLock.Release();
        }
    }

    private void FailPending(string reason)
    {
        // Keys is a snapshot, so requests added during the loop are left alone, and TryRemove
        // keeps this loop and OnMessage from both completing one entry.
        foreach (var id in _pending.Keys)
            if (_pending.TryRemove(id, out var reply))
                reply.TrySetException(new WebSocketException(WebSocketError.ConnectionClosedPrematurely, reason));
    }

    private async Task SetStateAsync(ConnectionState state, string reason)
    {
        lock (_gate)
        {
            // A repeated state raises nothing, so only real transitions reach StateChanged.
            if (_state == state) return;
            _state = state;
        }
        var change = new ConnectionStateChanged(state, reason);
        // Handlers run one at a time outside the lock, each awaited with CancellationToken.None; a
        // throwing handler is logged and the rest still run.
        foreach (var handler in StateChanged?.GetInvocationList() ?? [])
        {
            try { await ((Func<ConnectionStateChanged, CancellationToken, Task>)handler)(change, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "A connection state handler failed."); }
        }
    }

    private async Task RaiseErrorAsync(Exception error)
    {
        // Same pattern as SetStateAsync: each handler is awaited in turn and its own failure only
        // logged.
        foreach (var handler in ErrorOccurred?.GetInvocationList() ?? [])
        {
            try { await ((Func<Exception, CancellationToken, Task>)handler)(error, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "A connection error handler failed."); }
        }
    }
}
