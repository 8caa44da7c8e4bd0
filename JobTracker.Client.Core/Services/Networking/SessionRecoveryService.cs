using JobTracker.Client.Core.Logging;
using JobTracker.Client.Core.Services.Organizations;
using JobTracker.Client.Core.State;
using Microsoft.Extensions.Logging;
using TELRATRONet.Base.Client.Interfaces;

namespace JobTracker.Client.Core.Services.Networking;

/// <summary>
/// Confirms the signed-in session again after a reconnect or a failed request, and only then gives
/// write access back.
/// </summary>
public sealed class SessionRecoveryService(
    IConnectionService connection,
    ConnectionAccessState access,
    UserSessionStore account,
    OrganizationContextSubscriptionService organizations,
    ServerEventsService events,
    ILogger<SessionRecoveryService> logger)
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Runs when the event topics have been restored. Without a session (the first sign-in) there
    /// is nothing to recover; StartSession confirms that one.
    /// </summary>
    public Task RecoverAsync() => RecoverAsync(true, CancellationToken.None);

    /// <summary>
    /// Reconnects a dropped transport, whose topic restore then recovers the session, or re-checks
    /// the session on a live one.
    /// </summary>
    public async Task RetryAsync(CancellationToken ct = default)
    {
        if (!access.HasSession) return;
        if (connection.IsConnected)
        {
            await RecoverAsync(false, ct).ConfigureAwait(false);
            return;
        }
        try
        {
            await connection.TryReconnectAsync("Connection recovery", ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            JobTrackerLog.ConnectionRecoveryFailed(logger, exception);
        }
    }

    private async Task RecoverAsync(bool reconnected, CancellationToken ct)
    {
        if (!access.HasSession) return;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Read before the checks, so a transport change during them makes FinishRecovery refuse.
            var generation = access.Generation;
            if (!access.HasSession || access.CanWrite) return;
            bool restored;
            try
            {
                restored = await account.InitializeAsync().ConfigureAwait(false)
                    && await organizations.RefreshAsync(ct).ConfigureAwait(false)
                    && access.FinishRecovery(generation);
                if (!restored) throw new InvalidOperationException("The session could not be confirmed.");
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                JobTrackerLog.ConnectionRecoveryFailed(logger, exception);
                return;
            }
            await events.RaiseConnectionRestoredAsync(reconnected, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
