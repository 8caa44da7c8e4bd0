/*
 * Keeps one account-level realtime topic subscribed while a user is signed in, and reloads the
 * organisation list when the server reports a change or the caller asks after a reconnect.
 * StartAsync and StopAsync change the subscribed topic under one gate. Refreshes run one at a time
 * under a second gate. Both paths share the current topic field: a refresh takes a snapshot of it,
 * then checks it again before and after the reload, so work started for an account that has since
 * been stopped or replaced is dropped. ContextChanged fires only after a reload succeeds for the
 * account that is still current.
 */
using JobTracker.Client.Core.Logging;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Client.Core.Services.Subscriptions.Interfaces;
using JobTracker.Client.Core.State;
using JobTracker.Shared.Commands.Events.Organizations;
using JobTracker.Shared.Networking;
using Microsoft.Extensions.Logging;

namespace JobTracker.Client.Core.Services.Organizations;

/// <summary>
/// Holds the account-scoped organisation realtime subscription while the client is signed in.
/// </summary>
public sealed class OrganizationContextSubscriptionService : IAsyncDisposable
{
    /// <summary>
    /// Used by StartAsync, StopAsync and DisposeAsync to subscribe to and unsubscribe from topics.
    /// </summary>
    private readonly ISubscriptionClientService _subscriptions;
    /// <summary>
    /// Source of organisation-change events; the handler is attached in the constructor and
    /// detached in DisposeAsync.
    /// </summary>
    private readonly ServerEventsService _events;
    /// <summary>
    /// Holds the local organisation list and permission snapshots that refreshes compare against
    /// and reload.
    /// </summary>
    private readonly OrganizationSessionStore _organizationSession;
    private readonly ILogger<OrganizationContextSubscriptionService> _logger;
    /// <summary>
    /// Serialises StartAsync and StopAsync so topic switches do not interleave.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Serialises refreshes and is separate from the lifecycle gate, so a slow reload does not
    /// block StartAsync or StopAsync.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// The topic that is currently subscribed, or null when there is none; refreshes read it
    /// through Volatile.Read because they do not take the lifecycle gate.
    /// </summary>
    private string? _accountTopic;
    /// <summary>
    /// Set to 1 once by DisposeAsync; read with Volatile and swapped with Interlocked.
    /// </summary>
    private int _disposed;

    public OrganizationContextSubscriptionService(
        ISubscriptionClientService subscriptions,
        ServerEventsService events,
        OrganizationSessionStore organizationSession,
        ILogger<OrganizationContextSubscriptionService> logger)
    {
        _subscriptions = subscriptions;
        _events = events;
        _organizationSession = organizationSession;
        _logger = logger;
        _events.OrganizationContextChanged += OnOrganizationContextChangedAsync;
    }

    public event Action? ContextChanged;

    public async Task StartAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        // Throws once DisposeAsync has set the flag; by then the gates are disposed.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (accountId == Guid.Empty)
        {
            throw new ArgumentException("Account ID cannot be empty.", nameof(accountId));
        }

        var accountTopic = Topics.Account.Root(accountId);
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Starting again with the same account does nothing, so repeated calls are idempotent.
            if (string.Equals(_accountTopic, accountTopic, StringComparison.Ordinal))
            {
                return;
            }

            // When switching accounts, the old topic is released first; if that throws, the field
            // still holds the old topic.
            if (_accountTopic is { } previous)
            {
                await _subscriptions.UnsubscribeFromAsync(previous, cancellationToken).ConfigureAwait(false);
            }

            // The topic is recorded before subscribing, so events handled while the subscribe is
            // in flight pass the refresh checks.
            _accountTopic = accountTopic;
            try
            {
                await _subscriptions.SubscribeToAsync(accountTopic, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Rolls back on failure so the field never names a topic whose subscription
                // failed.
                _accountTopic = null;
                throw;
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // After disposal the gate is already disposed, so Stop returns quietly instead of waiting
        // on it.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_accountTopic is not { } topic)
            {
                return;
            }

            // The field is cleared before unsubscribing, so in-flight refreshes fail their topic
            // checks and the field stays cleared even if the unsubscribe throws.
            _accountTopic = null;
            await _subscriptions.UnsubscribeFromAsync(topic, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    private async Task OnOrganizationContextChangedAsync(
        OrganizationContextChangedEvent notification,
        CancellationToken cancellationToken)
    {
        await RefreshContextAsync(notification, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reconciles the organisation list after a connection recovery.
    /// </summary>
    public Task<bool> RefreshAsync(CancellationToken cancellationToken = default)
        => RefreshContextAsync(notification: null, cancellationToken);

    private async Task<bool> RefreshContextAsync(
        OrganizationContextChangedEvent? notification,
        CancellationToken cancellationToken)
    {
        // A snapshot taken without a gate; null means nothing is started, so there is nothing to
        // refresh.
        var accountTopic = Volatile.Read(ref _accountTopic);
        if (accountTopic is null)
        {
            return false;
        }

        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // If the topic changed while this call waited for the gate (a stop or an account
            // switch), the refresh is abandoned.
            if (!string.Equals(accountTopic, Volatile.Read(ref _accountTopic), StringComparison.Ordinal))
            {
                return false;
            }

            // Skips the reload when the local snapshot is already at or past the event's revision.
            // For example, local 7 against event 7 returns true, while event 8 reloads. An unknown
            // organisation or a missing snapshot gives null, the comparison is false, and the list
            // reloads.
            if (notification is not null
                && _organizationSession.Organizations
                    .FirstOrDefault(organization => organization.OrganizationId == notification.OrganizationId)?.PermissionSnapshot?.AccessRevision
                    >= notification.AccessRevision)
            {
                return true;
            }

            bool refreshed;
            try
            {
                // Any failure except cancellation is logged and reported as false; cancellation
                // propagates to the caller.
                refreshed = await _organizationSession.InitializeAsync().ConfigureAwait(true);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                JobTrackerLog.OrganizationRefreshFailed(_logger, exception, notification is null ? "a connection recovery" : "a server event", notification?.OrganizationId);
                return false;
            }

            if (!refreshed)
            {
                JobTrackerLog.OrganizationRefreshFailed(_logger, null, notification is null ? "a connection recovery" : "a server event", notification?.OrganizationId);
                return false;
            }

            // Checked again after the reload, because a stop or account switch may have happened
            // during it; in that case no ContextChanged is raised.
            if (!string.Equals(accountTopic, Volatile.Read(ref _accountTopic), StringComparison.Ordinal))
            {
                return false;
            }

            ContextChanged?.Invoke();
            return true;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call gets past the exchange; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _events.OrganizationContextChanged -= OnOrganizationContextChangedAsync;
        if (_accountTopic is { } topic)
        {
            _accountTopic = null;
            try
            {
                // A release failure is logged rather than thrown, so the gates below are still
                // disposed.
                await _subscriptions.UnsubscribeFromAsync(topic).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                JobTrackerLog.AccountTopicReleaseFailed(_logger, exception);
            }
        }

        _lifecycleGate.Dispose();
        _refreshGate.Dispose();
    }
}
