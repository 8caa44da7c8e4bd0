/*
 * Decides whether commands may cross to the server, using three flags under one lock: transport
 * connected, session active and session ready. Each invalidation bumps a generation counter and
 * cancels the connection-lifetime token. Invalidations come from a transport change, ending the
 * session or requiring recovery. Cancelling that token stops every request source previously
 * returned by BeginRequest. Callers capture Generation before async work and pass it to
 * StartSession or FinishRecovery, which refuse if an invalidation happened in between.
 * CommandAccess decides which commands count as writes.
 */
using System;
using System.Net.Http;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TELRATRONet.Base.Shared.Commands.Interfaces;
using TELRATRONet.Base.Shared.Subscriptions;
using JobTracker.Shared.Commands.Administration.Releases;
using JobTracker.Shared.Commands.Requests.Accounts;
using JobTracker.Shared.Commands.Requests.Customers;
using JobTracker.Shared.Commands.Requests.Echo;
using JobTracker.Shared.Commands.Requests.Inventory;
using JobTracker.Shared.Commands.Requests.Invoices;
using JobTracker.Shared.Commands.Requests.Jobs;
using JobTracker.Shared.Commands.Requests.Organizations;
using JobTracker.Shared.Commands.Requests.Quotes;
namespace JobTracker.Client.Core.Services.Networking;

/// <summary>
/// Lists read-only commands. Any command type not listed counts as a write, so a new request type
/// is refused while read-only until it is added here.
/// </summary>
internal static class CommandAccess
{
    /// <summary>
    /// GetMyAccountDetailsRequest is compared by exact type. The pattern list also matches derived
    /// types, but a subclass of this one would count as a write.
    /// </summary>
    public static bool Writes(ICommand command) => command.GetType() != typeof(GetMyAccountDetailsRequest) &&
        command is not (SubscribeAction or UnsubscribeAction or EchoRequest or GetMyDeviceSessionsRequest or GetMyOrganizationsRequest or GetPersonalPreferencesRequest or GetAppReleasesRequest or GetDirectoryDashboardRequest
                        or GetOrganizationAccessRequest or GetOrganizationActivityRequest or GetOrganizationMembersRequest or GetOrganizationPermissionGroupsRequest or GetOrganizationProfileRequest
                        or GetInvoiceRequest or GetInvoicesRequest or GetInvoiceDocumentRequest or GetInvoiceListPreferencesRequest
                        or GetQuoteListPreferencesRequest or GetQuoteDocumentRequest or GetQuoteRequest or GetQuotesRequest
                        or GetCustomerRequest or GetCustomersRequest or ExportXeroContactsRequest or GetCustomerActivityRequest or GetInventoryDashboardRequest
                        or GetCatalogueRequest or GetCatalogueItemRequest or GetInventoryActivityRequest or GetInventorySettingsRequest or GetInventoryListPreferencesRequest or GetCustomerListPreferencesRequest or PreviewCustomerUpdateRequest or PreviewCustomerMergeRequest
                        or GetJobRequest or GetJobsRequest or GetJobActivityRequest or GetJobCardRequest or GetJobStockRequirementsRequest
                        or GetJobCompletionsRequest or GetJobDashboardRequest or GetJobIntakeRequest
                        or GetJobIntakesRequest or GetJobItemSuggestionsRequest or GetJobListPreferencesRequest or GetJobCreationPreferencesRequest or GetJobPerformerNamesRequest or GetJobMembersRequest);
}

/// <summary>The complete window in which local commands can cross the authenticated server boundary.</summary>
public sealed class ConnectionAccessState : ObservableObject, IDisposable
{
    /// <summary>
    /// Guards every field except _ui. Notify is always called after the lock is released, so change
    /// handlers never run while it is held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Replaced on every invalidation. Sources linked to the old token by BeginRequest are
    /// cancelled with it.
    /// </summary>
    private CancellationTokenSource _connectionLifetime = new();
    private SynchronizationContext? _ui;
    /// <summary>
    /// _active is true between StartSession and EndSession. _ready is true only when the session
    /// has been confirmed since the last invalidation.
    /// </summary>
    private bool _active, _connected, _ready;
    private string _message = string.Empty;
    /// <summary>
    /// Incremented by each invalidation. It lets callers detect that the connection changed while
    /// they awaited.
    /// </summary>
    private long _generation;
    private int? _latency;

    public bool HasSession { get { lock (_gate) return _active; } }
    public bool CanWrite { get { lock (_gate) return _active && _connected && _ready; } }
    /// <summary>
    /// A state with no session is neither writable nor read-only.
    /// </summary>
    public bool IsReadOnly { get { lock (_gate) return _active && (!_connected || !_ready); } }
    public string Message { get { lock (_gate) return _message; } }
    public long Generation { get { lock (_gate) return _generation; } }

    public string Status
    {
        get
        {
            // Shows Connected only when ready and active. A connected transport that is not yet
            // ready shows Checking connection.
            lock (_gate) return _ready && _active ? "Connected" : _connected ? "Checking connection" : "Disconnected";
        }
    }
    public string Latency
    {
        get
        {
            // Latency is blank until ready. Invalidation clears it, so a stale value never shows
            // after a drop.
            lock (_gate) return _ready && _latency is int latency ? $"{latency} ms" : string.Empty;
        }
    }

    public void SetLatency(int milliseconds)
    {
        lock (_gate) _latency = milliseconds;
        Notify();
    }

    /// <summary>
    /// Set outside the lock. Notify reads it once per call.
    /// </summary>
    public void SetUiSynchronizationContext(SynchronizationContext? context) => _ui = context;
    public void TransportChanged(bool connected)
    {
        lock (_gate)
        {
            _connected = connected;
            // Reconnecting also invalidates, so a restored transport still needs StartSession or
            // FinishRecovery before writes are allowed.
            Invalidate();
            _message = connected
                ? "Read-only - checking your access and refreshing records…"
                : "Disconnected - read-only. You can view loaded records. Changes are not saved offline.";
        }
        Notify();
    }

    public bool StartSession(long generation)
    {
        lock (_gate)
        {
            // For example, a caller captures generation 5, the transport drops and the counter
            // moves to 6. This call then returns false.
            if (!_connected || generation != _generation) return false;
            _active = _ready = true;
            _message = string.Empty;
        }
        Notify();
        return true;
    }

    public void EndSession()
    {
        lock (_gate)
        {
            _active = false;
            Invalidate();
        }
        Notify();
    }

    /// <summary>
    /// Keeps _active and _connected, so reads continue while writes are refused until
    /// FinishRecovery succeeds.
    /// </summary>
    public void RequireRecovery()
    {
        lock (_gate)
        {
            Invalidate();
            _message = "Read-only - the server could not confirm the connection. Reconnect to check access and refresh records.";
        }
        Notify();
    }

    public bool FinishRecovery(long generation)
    {
        lock (_gate)
        {
            // Unlike StartSession, this also requires a session that is already active.
            if (!_active || !_connected || generation != _generation) return false;
            _ready = true;
            _message = string.Empty;
        }
        Notify();
        return true;
    }

    public CancellationTokenSource BeginRequest(bool writes, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // Reads need only the transport. Writes also need an active, ready session. The
            // exception is thrown before anything is sent or queued.
            if (!_connected || writes && (!_active || !_ready))
            {
                throw new InvalidOperationException("JobTracker is read-only until the server connection has been checked. Nothing has been queued.");
            }
            // Cancels on either the caller's token or the next invalidation. The caller must
            // dispose the returned source.
            return CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _connectionLifetime.Token);
        }
    }

    private void Invalidate()
    {
        _ready = false;
        _latency = null;
        _generation++;
        // The new source is installed before the old one is cancelled, so later BeginRequest calls
        // link to a live token.
        var previous = _connectionLifetime;
        _connectionLifetime = new CancellationTokenSource();
        previous.Cancel();
        previous.Dispose();
    }

    private void Notify()
    {
        var ui = _ui;
        // Raises the event on the UI context when called from another thread. An empty property
        // name signals that every property changed.
        if (ui is not null && ui != SynchronizationContext.Current)
            ui.Post(_ => OnPropertyChanged(string.Empty), null);
        else OnPropertyChanged(string.Empty);
    }
    /// <summary>
    /// Cancels outstanding requests and raises no notifications.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _connectionLifetime.Cancel();
            _connectionLifetime.Dispose();
        }
    }
}
