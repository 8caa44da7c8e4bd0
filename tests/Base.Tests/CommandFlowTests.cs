/*
 * Checks the command layer two ways: the upper-snake names given to outgoing request types, and
 * dispatch of an incoming name plus JSON body to every handler registered for that request type.
 * The dispatch test builds a service collection with a singleton Recorder. Command flow scans this
 * test assembly, so it finds the three nested handlers below. The test then reads the order of
 * their calls from the shared Recorder list.
 */
using CyvaTia.Commands.CommandFlow.Attributes;
using CyvaTia.Commands.CommandFlow.Core;
using CyvaTia.Commands.CommandFlow.DependencyInjection;
using CyvaTia.Commands.CommandFlow.Interfaces;
using JobTracker.Shared.Commands.Requests.Accounts;
using Microsoft.Extensions.DependencyInjection;
using TELRATRONet.Base.Client.Extensions;
using TELRATRONet.Base.Client.Services;

namespace Base.Tests;

public sealed class CommandFlowTests
{
    [Fact]
    public void Outgoing_names_use_the_same_upper_snake_split_as_handlers()
    {
        // Each capital starts a new word, so GetMyAccountDetailsRequest gives five words joined by
        // underscores.
        Assert.Equal("GET_MY_ACCOUNT_DETAILS_REQUEST", ConnectionService.CommandName(typeof(GetMyAccountDetailsRequest)));
        // A run of capitals stays one word up to the capital that starts a lowercase word, so
        // HTTPRequestSent splits into HTTP, REQUEST and SENT.
        Assert.Equal("HTTP_REQUEST_SENT", ConnectionService.CommandName(typeof(HTTPRequestSent)));
    }

    [Fact]
    public async Task Every_handler_runs_by_priority_and_a_failing_one_is_swallowed()
    {
        var services = new ServiceCollection();
        var recorder = new Recorder();
        // The same Recorder instance is injected into every handler, so all three append to one
        // list.
        services.AddSingleton(recorder);
        services.AddCommandFlow(options => options.UseD4RKNetClient().ScanAssemblyContaining<CommandFlowTests>());
        var dispatcher = services.BuildServiceProvider().GetRequiredService<CommandDispatcher>();

        // Names are trimmed and compared without case; the unsplit type name matches nothing.
        await dispatcher.ExecuteAsync(" http_request_sent ", """{"Value":5}""");
        // Only the first call reaches handlers. " http_request_sent " matches HTTP_REQUEST_SENT
        // after trimming and ignoring case. "HTTPRequestSent" has no underscores, so no entry with
        // 6 appears.
        await dispatcher.ExecuteAsync("HTTPRequestSent", """{"Value":6}""");
        // Priority 2 runs before 1, and the handler without an attribute runs last. The exception
        // from FailingHandler neither stops LastHandler nor escapes ExecuteAsync.
        Assert.Equal(["first 5", "failing 5", "last 5"], recorder.Calls);
    }

    public sealed record HTTPRequestSent(int Value);

    public sealed class Recorder
    {
        public List<string> Calls { get; } = [];
    }

    [Command(Priority = 2)]
    public sealed class FirstHandler(Recorder recorder) : ICommandHandler<HTTPRequestSent>
    {
        public Task HandleAsync(HTTPRequestSent request, ICommandContext context, CancellationToken cancellationToken = default)
        {
            recorder.Calls.Add($"first {request.Value}");
            return Task.CompletedTask;
        }
    }

    [Command(Priority = 1)]
    public sealed class FailingHandler(Recorder recorder) : ICommandHandler<HTTPRequestSent>
    {
        public Task HandleAsync(HTTPRequestSent request, ICommandContext context, CancellationToken cancellationToken = default)
        {
            recorder.Calls.Add($"failing {request.Value}");
            throw new InvalidOperationException("handler failed");
        }
    }

    public sealed class LastHandler(Recorder recorder) : ICommandHandler<HTTPRequestSent>
    {
        public Task HandleAsync(HTTPRequestSent request, ICommandContext context, CancellationToken cancellationToken = default)
        {
            recorder.Calls.Add($"last {request.Value}");
            return Task.CompletedTask;
        }
    }
}
