/*
 * Tests the client's server-event delivery and LiveRefresh. The first test builds the client core
 * container and sends raw JSON payloads through the CommandDispatcher to ServerEventsService. It
 * checks that subscribers run on the UI synchronization context, that a throwing subscriber does
 * not stop the next one, and that unparsable payloads are dropped. The LiveRefresh tests drive its
 * request and resume calls with a canRun flag and a read delegate that counts calls and failures.
 */
using System.Text.Json;
using CyvaTia.Commands.CommandFlow.Core;
using JobTracker.Client.Core.Extensions;
using JobTracker.Client.Core.Services.Networking;
using JobTracker.Shared.Commands.Events;
using JobTracker.Shared.Commands.Events.Organizations;
using JobTracker.Shared.Enums;
using Microsoft.Extensions.DependencyInjection;
using static Core.Tests.Server;

namespace Core.Tests;

public sealed class NetworkingTests
{
    /// <summary>Runs posted work inline with itself as the current context, and counts the posts.</summary>
    private sealed class UiContext : SynchronizationContext
    {
        /// <summary>
        /// Counts posted callbacks; the test expects one for each payload that parsed.
        /// </summary>
        public int Posts;

        public override void Post(SendOrPostCallback callback, object? state)
        {
            Posts++;
            // Makes itself current only for the duration of the callback, then restores the
            // previous context even if the callback throws.
            var previous = Current;
            SetSynchronizationContext(this);
            try { callback(state); }
            finally { SetSynchronizationContext(previous); }
        }
    }

    [Fact]
    public async Task Server_notifications_reach_every_subscriber_on_the_ui_context_and_bad_payloads_are_dropped()
    {
        using var provider = new ServiceCollection().AddClientCore().BuildServiceProvider();
        var events = provider.GetRequiredService<ServerEventsService>();
        var dispatcher = provider.GetRequiredService<CommandDispatcher>();
        var ui = new UiContext();
        // Handlers are marshalled through this context rather than run on the dispatcher's thread.
        events.SetUiSynchronizationContext(ui);
        var changes = new List<WorkspaceChangedEvent>();
        var contexts = new List<OrganizationContextChangedEvent>();
        // A failing subscriber does not keep the next one from the notification.
        events.WorkspaceChanged += (_, _) => throw new InvalidOperationException("subscriber failed");
        events.WorkspaceChanged += (change, _) =>
        {
            Assert.Same(ui, SynchronizationContext.Current);
            changes.Add(change);
            return Task.CompletedTask;
        };
        events.OrganizationContextChanged += (change, _) =>
        {
            contexts.Add(change);
            return Task.CompletedTask;
        };

        var record = Guid.CreateVersion7();
        // The workspace event uses the service's command name, while the context event uses a
        // literal, which must keep matching OrganizationContextChangedCommand for the event to be
        // delivered.
        await dispatcher.ExecuteAsync(ServerEventsService.WorkspaceChangedCommand,
            JsonSerializer.Serialize(new WorkspaceChangedEvent(Org, WorkspaceChangeKind.Customers, record)));
        await dispatcher.ExecuteAsync("organization_context_changed_event",
            JsonSerializer.Serialize(new OrganizationContextChangedEvent(Org, 7)));
        // Malformed JSON and a JSON null are both dropped without reaching subscribers and without
        // throwing out of ExecuteAsync.
        await dispatcher.ExecuteAsync(ServerEventsService.WorkspaceChangedCommand, "{not json");
        await dispatcher.ExecuteAsync(ServerEventsService.OrganizationContextChangedCommand, "null");

        Assert.Equal([new WorkspaceChangedEvent(Org, WorkspaceChangeKind.Customers, record)], changes);
        Assert.Equal([new OrganizationContextChangedEvent(Org, 7)], contexts);
        // Two posts, one per valid event, and none for the dropped payloads.
        Assert.Equal(2, ui.Posts);
    }

    [Fact]
    public async Task LiveRefresh_defers_while_it_cannot_run_and_resumes_once()
    {
        var (canRun, reads) = (false, 0);
        // The third delegate is the failure callback, unused here.
        var refresh = new LiveRefresh(() => canRun, () => { reads++; return Task.CompletedTask; }, () => { });

        // A request made while it cannot run is deferred, and a resume while it still cannot run
        // does nothing.
        await refresh.RequestAsync();
        await refresh.ResumeAsync();
        Assert.Equal(0, reads);
        canRun = true;
        // Once it can run, the first resume performs the deferred read and the second finds
        // nothing pending, leaving reads at 1.
        await refresh.ResumeAsync();
        await refresh.ResumeAsync();
        Assert.Equal(1, reads);
    }

    [Fact]
    public async Task LiveRefresh_coalesces_requests_made_during_a_read_and_reports_failures_instead_of_throwing()
    {
        var gate = new TaskCompletionSource();
        var (reads, failures) = (0, 0);
        // The first read blocks on the gate; every later read throws, as if offline.
        var refresh = new LiveRefresh(() => true, async () =>
        {
            if (++reads == 1) await gate.Task;
            else throw new HttpRequestException("offline");
        }, () => failures++);

        var first = refresh.RequestAsync();
        // Requests made during the blocked read return without starting another read and are
        // merged into one follow-up.
        await refresh.RequestAsync();
        await refresh.RequestAsync();
        Assert.Equal(1, reads);
        gate.SetResult();
        await first;
        // When the gate opens the first read finishes and one follow-up read runs, which throws
        // and is counted as a failure: reads 2, failures 1.
        Assert.Equal((2, 1), (reads, failures));

        // A failing read is reported through the callback rather than thrown to the caller.
        await refresh.RequestAsync();
        Assert.Equal((3, 2), (reads, failures));
    }
}
