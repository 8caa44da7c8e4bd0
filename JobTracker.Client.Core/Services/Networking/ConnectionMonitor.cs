/*
 * Checks the session every ten seconds on a background loop started by the constructor. Ticks with
 * no session are skipped. When the session is not writable, the loop asks SessionRecoveryService
 * to retry unless the connection is already opening or retrying. When it is writable, an echo
 * request with a five-second timeout either records the round-trip latency or puts the state into
 * recovery. DisposeAsync cancels the loop and waits for it to end.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TELRATRONet.Base.Client.Enums;
using TELRATRONet.Base.Client.Interfaces;
using JobTracker.Shared.Commands.Requests.Echo;

namespace JobTracker.Client.Core.Services.Networking;

/// <summary>Periodically verifies an authenticated session and reconnects if needed.</summary>
public sealed class ConnectionMonitor : IAsyncDisposable
{
    private readonly Task _worker;
    private readonly CancellationTokenSource _lifetime = new();

    public ConnectionMonitor(IConnectionService connection,
                             ConnectionAccessState access,
                             SessionRecoveryService recovery)
        => _worker = RunAsync(connection, access, recovery, _lifetime.Token);

    private static async Task RunAsync(IConnectionService connection,
                                       ConnectionAccessState access,
                                       SessionRecoveryService recovery,
                                       CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        // The body is awaited inside the loop, so checks never overlap. When ct is cancelled, the
        // tick wait throws outside the try below and ends the task.
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            if (!access.HasSession) continue;
            // Captured so a failure is ignored if the connection was invalidated during the check.
            long generation = access.Generation;
            try
            {
                if (!access.CanWrite)
                {
                    if (connection.State is not ConnectionState.Opening and not ConnectionState.Retrying)
                    {
                        await recovery.RetryAsync(ct).ConfigureAwait(false);
                    }
                    continue;
                }

                var started = Stopwatch.GetTimestamp();
                var response = await connection.SendRequestAsync(
                    new EchoRequest { Message = "connection-check" },
                    timeout: TimeSpan.FromSeconds(5),
                    cancellationToken: ct).ConfigureAwait(false);
                // Elapsed time is truncated to whole milliseconds.
                if (response.Success) access.SetLatency((int)Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                else access.RequireRecovery();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch
            {
                // Any other exception, such as a transport error, counts as an unconfirmed
                // connection.
                if (generation == access.Generation && access.HasSession) access.RequireRecovery();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _lifetime.CancelAsync().ConfigureAwait(false);
        // The tick wait's cancellation escapes RunAsync, so awaiting the worker throws here and is
        // swallowed.
        try { await _worker.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        _lifetime.Dispose();
    }
}
