/*
 * Wraps an IConnectionService, passing connection management straight through while routing every
 * send through ConnectionAccessState. Each send runs on a linked token from BeginRequest. Writes
 * are therefore refused while read-only, and in-flight sends cancel on invalidation.
 * Authentication errors in responses put the state into recovery. So do failures not caused by the
 * caller or by invalidation. The inner StateChanged event is mirrored into TransportChanged.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TELRATRONet.Base.Client.Enums;
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Client.Models;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Commands.Responses;
using JobTracker.Client.Core.Services.Diagnostics;

namespace JobTracker.Client.Core.Services.Networking;

/// <summary>Blocks writable commands while the server connection/session is unknown or lost.</summary>
public sealed class GuardedConnectionService : IConnectionService, IAsyncDisposable
{
    private readonly IConnectionService _inner;
    private readonly ConnectionAccessState _access;
    private readonly SupportLog? _log;

    public GuardedConnectionService(IConnectionService inner, ConnectionAccessState access,
                                    SupportLog? log = null)
    {
        _inner = inner;
        _access = access;
        _log = log;
        // Seeds the state from the current transport, so a connection that opened before this
        // wrapper existed is still counted.
        _access.TransportChanged(inner.IsConnected);
        // Detached in DisposeAsync.
        _inner.StateChanged += OnStateChangedAsync;
    }

    public bool IsConnected => _inner.IsConnected;
    public ConnectionState State => _inner.State;
    public int PendingRequestCount => _inner.PendingRequestCount;
    /// <summary>
    /// Subscribers attach to the inner event directly, alongside OnStateChangedAsync.
    /// </summary>
    public event Func<ConnectionStateChanged, CancellationToken, Task> StateChanged
    {
        add => _inner.StateChanged += value;
        remove => _inner.StateChanged -= value;
    }
    public event Func<Exception, CancellationToken, Task> ErrorOccurred
    {
        add => _inner.ErrorOccurred += value;
        remove => _inner.ErrorOccurred -= value;
    }

    public Task ConnectAsync(Uri endpoint, CancellationToken cancellationToken = default)
        => _inner.ConnectAsync(endpoint, cancellationToken);
    public Task DisconnectAsync(CancellationToken cancellationToken = default)
        => _inner.DisconnectAsync(cancellationToken);
    public Task<bool> TryReconnectAsync(string? reason = null,
                                        CancellationToken cancellationToken = default)
        => _inner.TryReconnectAsync(reason, cancellationToken);

    /// <summary>
    /// Returns no response to inspect, so only thrown failures can trigger recovery.
    /// </summary>
    public async Task SendCommandAsync(ICommand command, CancellationToken cancellationToken = default)
    {
        using var request = Begin(command, cancellationToken);
        try { await _inner.SendCommandAsync(command, request.Token).ConfigureAwait(false); }
        catch { Failed(request, cancellationToken); throw; }
    }

    public Task<TResponse> SendRequestAsync<TResponse>(IRequestCommand<TResponse> request,
                                                       TimeSpan? timeout = null,
                                                       CancellationToken cancellationToken = default)
        where TResponse : CommandResponse => SendAsync<TResponse>(request,
            token => _inner.SendRequestAsync(request, timeout, token), cancellationToken);

    public Task<CommandResponse> SendValidatedActionAsync(IValidatedActionCommand command,
                                                          TimeSpan? timeout = null,
                                                          CancellationToken cancellationToken = default)
        => SendAsync<CommandResponse>(command,
            token => _inner.SendValidatedActionAsync(command, timeout, token), cancellationToken);

    private async Task<T> SendAsync<T>(ICommand command, Func<CancellationToken, Task<T>> send,
                                       CancellationToken cancellationToken) where T : CommandResponse
    {
        // Begin can throw before Started is logged, so refused commands leave no request entry.
        using var request = Begin(command, cancellationToken);
        var started = Stopwatch.GetTimestamp();
        _log?.Request(command.GetType(), "Started");
        try
        {
            var response = await send(request.Token).ConfigureAwait(false);
            // A reply that arrives after the caller cancelled or the connection was invalidated is
            // treated as cancelled, not returned.
            request.Token.ThrowIfCancellationRequested();
            // The response is still returned to the caller after recovery is requested.
            if (response.Error?.Type is ErrorType.Unauthenticated or
                ErrorType.Unauthorized or ErrorType.Forbidden)
            {
                _access.RequireRecovery();
            }
            _log?.Request(command.GetType(), response.Success ? "Completed" : "Rejected",
                (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            return response;
        }
        catch (OperationCanceledException)
        {
            _log?.Request(command.GetType(), "Cancelled");
            Failed(request, cancellationToken);
            throw;
        }
        catch
        {
            _log?.Request(command.GetType(), "Failed");
            Failed(request, cancellationToken);
            throw;
        }
    }

    private CancellationTokenSource Begin(ICommand command, CancellationToken cancellationToken)
    {
        // Covers a disconnect the state has not yet heard about, so BeginRequest refuses the
        // command. This also invalidates, bumping the generation.
        if (!_inner.IsConnected) _access.TransportChanged(false);
        return _access.BeginRequest(CommandAccess.Writes(command), cancellationToken);
    }
    /// <summary>
    /// Cancellation by the caller or by invalidation is expected. Any other failure leaves the
    /// outcome unknown, so recovery is required.
    /// </summary>
    private void Failed(CancellationTokenSource request, CancellationToken caller)
    {
        if (!caller.IsCancellationRequested && !request.IsCancellationRequested)
            _access.RequireRecovery();
    }
    private Task OnStateChangedAsync(ConnectionStateChanged change, CancellationToken cancellationToken)
    {
        // Every state except Connected, such as Retrying, counts as disconnected.
        _access.TransportChanged(change.Current == ConnectionState.Connected);
        _log?.Connection(change.Current.ToString());
        return Task.CompletedTask;
    }
    /// <summary>
    /// Only detaches the handler. Neither the inner service nor the access state is disposed here.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _inner.StateChanged -= OnStateChangedAsync;
        return ValueTask.CompletedTask;
    }
}
