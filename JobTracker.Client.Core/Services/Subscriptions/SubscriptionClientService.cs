/*
 * Keeps live-update topic subscriptions on a shared connection in step with what callers want.
 * _desiredTopics counts how many callers asked for each topic, and _wireTopics holds the topics
 * subscribed on the current connection; both are changed only while holding _gate. Nothing is sent
 * until SetSessionReadyAsync(true) runs while connected. Connection state events go into a
 * one-slot channel drained by a background worker. The worker clears _wireTopics and, when the
 * session is ready, re-sends the desired topics, then raises TopicsRestored after releasing the
 * gate.
 */
using System.Threading.Channels;
using TELRATRONet.Base.Client.Enums;
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Client.Models;
using TELRATRONet.Base.Shared.Subscriptions;
using JobTracker.Client.Core.Logging;
using JobTracker.Client.Core.Services.Subscriptions.Interfaces;
using Microsoft.Extensions.Logging;

namespace JobTracker.Client.Core.Services.Subscriptions;

public sealed class SubscriptionClientService : ISubscriptionClientService, IAsyncDisposable
{
    private readonly Dictionary<string, int> _desiredTopics = new(StringComparer.Ordinal);
    private readonly HashSet<string> _wireTopics = new(StringComparer.Ordinal);
    private readonly IConnectionService _connection;
    private readonly ILogger<SubscriptionClientService> _logger;
    /// <summary>
    /// Only the newest state is kept: Disconnected followed quickly by Connected leaves just
    /// Connected, which suffices because both worker branches clear _wireTopics. Writers never
    /// wait, so the event handler returns at once.
    /// </summary>
    private readonly Channel<ConnectionState> _connectionChanges = Channel.CreateBounded<ConnectionState>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true,
        SingleWriter = false
    });

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Task _connectionWorker;
    private bool _sessionReady;
    /// <summary>
    /// An int so Interlocked.Exchange can set it exactly once; 1 means disposed.
    /// </summary>
    private int _disposed;

    public SubscriptionClientService(IConnectionService connection, ILogger<SubscriptionClientService> logger)
    {
        _connection = connection;
        _logger = logger;
        _connection.StateChanged += OnConnectionStateChangedAsync;
        // The worker starts at once and runs until _lifetime is cancelled in DisposeAsync.
        _connectionWorker = ProcessConnectionChangesAsync(_lifetime.Token);
    }

    public event Func<Task>? TopicsRestored;

    public Task SubscribeToAsync(string topic, CancellationToken cancellationToken = default)
        => SubscribeToListAsync([topic], cancellationToken);

    public Task UnsubscribeFromAsync(string topic, CancellationToken cancellationToken = default)
        => UnsubscribeFromListAsync([topic], cancellationToken);

    public async Task SubscribeToListAsync(IEnumerable<string> topics, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var requested = NormalizeTopics(topics);
        if (requested.Count == 0)
        {
            return;
        }

        // A cancelled wait throws before the try, so no release happens for a gate that was never
        // taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var topic in requested)
            {
                // A missing topic leaves owners at 0, so the first request stores 1.
                _desiredTopics.TryGetValue(topic, out var owners);
                _desiredTopics[topic] = owners + 1;
            }

            try
            {
                if (_sessionReady && _connection.IsConnected)
                {
                    // Only topics not yet subscribed on this connection are sent. When not ready
                    // or not connected, the counts still rise and the topics go out later through
                    // RestoreDesiredTopicsAsync.
                    var wireTopics = requested.Where(topic => !_wireTopics.Contains(topic)).ToArray();
                    if (wireTopics.Length > 0)
                    {
                        var response = await _connection.SendValidatedActionAsync(
                            new SubscribeAction { Topics = [.. wireTopics] },
                            cancellationToken: cancellationToken).ConfigureAwait(false);
                        if (!response.Success)
                        {
                            throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.ErrorMessage)
                                ? "The requested live updates are not available."
                                : response.ErrorMessage);
                        }

                        _wireTopics.UnionWith(wireTopics);
                    }
                }
            }
            catch
            {
                // Every requested topic loses the count it just gained, not only those sent.
                // Example: A is at 1 and on the wire and B is new; a failure for B leaves A at 1
                // and removes B.
                RollBackOwners(requested);
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task UnsubscribeFromListAsync(IEnumerable<string> topics, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var requested = NormalizeTopics(topics);
        if (requested.Count == 0)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only counts change here: nothing is sent and _wireTopics is untouched, so the topic
            // stays subscribed on the connection until that set is cleared. Unknown topics are
            // skipped.
            foreach (var topic in requested.Where(_desiredTopics.ContainsKey))
            {
                if (_desiredTopics[topic] <= 1)
                {
                    _desiredTopics.Remove(topic);
                }
                else
                {
                    _desiredTopics[topic]--;
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SetSessionReadyAsync(
        bool isReady,
        bool clearDesiredTopics = false,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _sessionReady = isReady;
            if (clearDesiredTopics)
            {
                _desiredTopics.Clear();
            }

            // Going not ready forgets the wire state without sending anything, so the next ready
            // call re-sends every desired topic.
            if (!isReady)
            {
                _wireTopics.Clear();
                return;
            }

            // If restoring throws, the exception leaves after the gate is released and no
            // notification is raised.
            await RestoreDesiredTopicsAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        // Handlers run after the release because SemaphoreSlim is not reentrant; a handler that
        // subscribes would otherwise wait forever. The notice fires even when nothing needed
        // re-sending.
        if (isReady && _connection.IsConnected)
        {
            await NotifyRestoredAsync().ConfigureAwait(false);
        }
    }

    private Task OnConnectionStateChangedAsync(ConnectionStateChanged change, CancellationToken cancellationToken)
    {
        // On a DropOldest channel TryWrite succeeds unless the writer is completed, in which case
        // the state is discarded.
        _ = _connectionChanges.Writer.TryWrite(change.Current);
        return Task.CompletedTask;
    }

    private async Task ProcessConnectionChangesAsync(CancellationToken cancellationToken)
    {
        await foreach (var state in _connectionChanges.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            var restored = false;
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (state != ConnectionState.Connected)
                {
                    _wireTopics.Clear();
                    continue;
                }

                _wireTopics.Clear();
                if (_sessionReady)
                {
                    await RestoreDesiredTopicsAsync(cancellationToken).ConfigureAwait(false);
                    // Handlers are told only if the connection is still up after the re-send.
                    restored = _connection.IsConnected;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                // Other failures, such as a restore error that is not a denial, are logged, and
                // the worker waits for the next state.
                JobTrackerLog.TopicsRestoreFailed(_logger, exception);
            }
            finally
            {
                _gate.Release();
            }

            if (restored)
            {
                await NotifyRestoredAsync().ConfigureAwait(false);
            }
        }
    }

    private async Task NotifyRestoredAsync()
    {
        var restored = TopicsRestored;
        if (restored is null)
        {
            return;
        }

        // Handlers are awaited one after another; one that throws is logged and the rest still
        // run.
        foreach (var handler in restored.GetInvocationList().Cast<Func<Task>>())
        {
            try
            {
                await handler().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                JobTrackerLog.RestoredTopicSubscriberFailed(_logger, exception);
            }
        }
    }

    private async Task RestoreDesiredTopicsAsync(CancellationToken cancellationToken)
    {
        if (!_sessionReady || !_connection.IsConnected)
        {
            return;
        }

        // ToArray takes a snapshot because denied topics are removed from the dictionary inside
        // the loop. Each topic gets its own action, so one denial does not block the others.
        foreach (var topic in _desiredTopics.Keys.Where(topic => !_wireTopics.Contains(topic)).ToArray())
        {
            var response = await _connection.SendValidatedActionAsync(
                new SubscribeAction { Topics = [topic] },
                cancellationToken: cancellationToken).ConfigureAwait(false);
            if (response.Success)
            {
                _wireTopics.Add(topic);
                continue;
            }

            var definitivelyDenied = response.Error?.Type is TELRATRONet.Base.Shared.Commands.Responses.ErrorType.Validation
                or TELRATRONet.Base.Shared.Commands.Responses.ErrorType.AccessDenied;
            // A missing error counts as not denied. Such a failure ends the loop: topics already
            // sent stay in _wireTopics and the rest wait for the next restore.
            if (!definitivelyDenied)
            {
                throw new InvalidOperationException(
                    "Live updates could not be restored. Reconnect before editing.");
            }

            // A denied topic is dropped with all its owner counts, so later unsubscribes for it
            // are skipped.
            _desiredTopics.Remove(topic);
            JobTrackerLog.TopicAuthorizationLost(_logger, null, response.Error?.CorrelationId);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Detaching and completing the writer first stops new states from arriving before the
        // worker is cancelled and awaited.
        _connection.StateChanged -= OnConnectionStateChangedAsync;
        _connectionChanges.Writer.TryComplete();
        await _lifetime.CancelAsync().ConfigureAwait(false);
        try
        {
            // A worker cancelled while waiting on the gate or a send ends with
            // OperationCanceledException, which is swallowed here.
            await _connectionWorker.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        _desiredTopics.Clear();
        _wireTopics.Clear();
        _gate.Dispose();
        _lifetime.Dispose();
    }

    private static IReadOnlyList<string> NormalizeTopics(IEnumerable<string> topics)
    {
        ArgumentNullException.ThrowIfNull(topics);
        // Blank entries are dropped and the rest trimmed before deduplication, so [" a", "a", ""]
        // becomes ["a"].
        return topics.Where(topic => !string.IsNullOrWhiteSpace(topic))
            .Select(topic => topic.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    private void RollBackOwners(IEnumerable<string> topics)
    {
        foreach (var topic in topics)
        {
            if (!_desiredTopics.TryGetValue(topic, out var owners))
            {
                continue;
            }

            // A count of 1 removes the entry rather than storing 0, matching how unsubscribing
            // treats counts.
            if (owners <= 1)
            {
                _desiredTopics.Remove(topic);
            }
            else
            {
                _desiredTopics[topic] = owners - 1;
            }
        }
    }
}
