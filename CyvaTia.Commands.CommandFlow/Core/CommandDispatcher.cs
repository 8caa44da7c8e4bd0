/*
 * Routes named commands to handlers. The constructor turns each discovered descriptor into a
 * registration whose invoker resolves the handler from a fresh DI scope, and the Register
 * overloads add delegate handlers under a trimmed, upper-cased name. ExecuteAsync looks that name
 * up and keeps the registrations whose rule passes. It then runs them one after another from
 * highest priority, wrapping each in a middleware pipeline built per run from CommandFlowOptions
 * and the registration's skip and require sets. Rules and handlers registered while a
 * SynchronizationContext was current run through PostAsync on that context.
 */
using System.Diagnostics;
using System.Reflection;
using CyvaTia.Commands.CommandFlow.Attributes;
using CyvaTia.Commands.CommandFlow.Core.Naming;
using CyvaTia.Commands.CommandFlow.DependencyInjection;
using CyvaTia.Commands.CommandFlow.Discovery;
using CyvaTia.Commands.CommandFlow.Interfaces;
using CyvaTia.Commands.CommandFlow.Invocation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using CyvaTia.Commands.CommandFlow.Rules;

namespace CyvaTia.Commands.CommandFlow.Core;

public class CommandDispatcher
{
    /// <summary>
    /// Keyed by normalized name; each list keeps registrations in the order they were added, and
    /// every entry whose rule passes runs on dispatch.
    /// </summary>
    private readonly Dictionary<string, List<CommandRegistration>> _registrations = new();
    private readonly ILogger<CommandDispatcher> _logger;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Because Register reads SynchronizationContext.Current, descriptor handlers capture the
    /// context of the thread that builds the dispatcher and are posted to it when one exists.
    /// </summary>
    public CommandDispatcher(
        IEnumerable<CommandHandlerDescriptor> descriptors,
        IServiceProvider serviceProvider,
        ILogger<CommandDispatcher>? logger = null)
    {
        _logger = logger ?? NullLogger<CommandDispatcher>.Instance;
        _serviceProvider = serviceProvider;

        foreach (var descriptor in descriptors)
        {
            var builder = Register(descriptor.CommandName, BuildInvoker(descriptor, serviceProvider))
                .WithPriority(descriptor.Priority);

            var handlerType = descriptor.HandlerType;
            // Passing false ignores attributes on base classes; the HashSet drops duplicate
            // middleware types.
            foreach (var skip in handlerType.GetCustomAttributes<SkipMiddlewareAttribute>(false))
                // ReSharper disable once MustUseReturnValue
                builder.Registration.SkippedMiddlewares.Add(skip.MiddlewareType);

            foreach (var require in handlerType.GetCustomAttributes<RequireMiddlewareAttribute>(false))
                // ReSharper disable once MustUseReturnValue
                builder.Registration.RequiredMiddlewares.Add(require.MiddlewareType);
        }
    }

    /// <summary>
    /// Enum names go through Normalize only, so a member OrderCreated is stored as ORDERCREATED,
    /// not split with underscores.
    /// </summary>
    public CommandRegistrationBuilder Register(Enum command,
        Func<ICommandContext, CancellationToken, Task> handler)
    {
        return Register(command.ToString(), handler);
    }

    /// <summary>
    /// Each call appends a new registration, even for a name already present, and captures the
    /// caller's current SynchronizationContext.
    /// </summary>
    public CommandRegistrationBuilder Register(string command,
        Func<ICommandContext, CancellationToken, Task> handler)
    {
        var name = CommandNameNormalizer.Normalize(command);
        var syncContext = SynchronizationContext.Current;
        var registration = new CommandRegistration(handler, null, syncContext);

        if (!_registrations.ContainsKey(name))
            _registrations[name] = new List<CommandRegistration>();

        _registrations[name].Add(registration);
        // The builder wraps the same object stored in the list, so later fluent calls still change
        // how dispatch treats it.
        return new CommandRegistrationBuilder(registration);
    }

    public CommandRegistrationBuilder Register(Enum command,
        Func<ICommandContext, Task> handler)
    {
        return Register(command.ToString(), handler);
    }

    public CommandRegistrationBuilder Register(string command,
        Func<ICommandContext, Task> handler)
    {
        // The cancellation token is dropped, so this handler cannot observe cancellation.
        return Register(command, (ctx, _) => handler(ctx));
    }

    public CommandRegistrationBuilder Register(Enum command,
        Action<ICommandContext> handler)
    {
        return Register(command.ToString(), handler);
    }

    // ReSharper disable once MemberCanBePrivate.Global
    public CommandRegistrationBuilder Register(string command,
        Action<ICommandContext> handler)
    {
        return Register(command, (ctx, _) =>
        {
            handler(ctx);
            return Task.CompletedTask;
        });
    }

    public CommandRegistrationBuilder Register(string command,
        string requiredMetadataKey, object requiredValue,
        Action<ICommandContext> handler)
    {
        return Register(command, handler)
            .WhenMetadataEquals(requiredMetadataKey, requiredValue);
    }

    public Task ExecuteAsync(
        string command,
        string payload,
        Dictionary<string, object>? metadata = null,
        CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(command, new CommandContext(payload, metadata), cancellationToken);
    }

    public async Task ExecuteAsync(string command,
        ICommandContext context,
        CancellationToken cancellationToken = default)
    {
        // Checked once up front; after this, cancellation depends on middleware and handlers
        // honouring the token.
        cancellationToken.ThrowIfCancellationRequested();
        var name = CommandNameNormalizer.Normalize(command);

        _logger.LogDebug("Dispatching command {CommandName}", name);

        // An unknown name is not an error: it logs and returns.
        if (!_registrations.TryGetValue(name, out var handlers))
        {
            _logger.LogDebug("No handlers registered for command {CommandName}", name);
            return;
        }

        // All rules are evaluated before any handler runs, so a handler changing the context
        // cannot change which later handlers were selected.
        var valid = new List<CommandRegistration>();
        foreach (var reg in handlers)
            if (reg.Rule == null
                || (reg.SyncContext != null
                        ? await reg.SyncContext.PostAsync(() => reg.Rule.Evaluate(context))
                        : reg.Rule.Evaluate(context)))
            {
                valid.Add(reg);
            }
            else
            {
                _logger.LogDebug(
                    "A handler was skipped for command {CommandName} (rule did not pass)", name);
            }

        // OrderByDescending is stable: with A=0, B=5, C=0 registered in that order, the run order
        // is B, A, C.
        var ordered = valid.OrderByDescending(r => r.Priority);
        // Handlers run one at a time; the first exception stops the rest and is rethrown, and
        // cancellation passes through unlogged.
        foreach (var reg in ordered)
            try
            {
                await ExecutePipelineAsync(reg, context, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Handler execution failed for command {CommandName}", name);
                throw;
            }
    }

    /// <summary>
    /// The name is normalized, so case or surrounding spaces still match; removal is by reference
    /// and leaves an empty list under the key.
    /// </summary>
    public void Deregister(string command, CommandRegistration registration)
    {
        var name = CommandNameNormalizer.Normalize(command);
        if (_registrations.TryGetValue(name, out var list))
            list.Remove(registration);
    }

    private async Task ExecutePipelineAsync(
        CommandRegistration reg,
        ICommandContext context,
        CancellationToken cancellationToken)
    {
        // Options are fetched on every handler run; when none are registered, default options are
        // used.
        var options = _serviceProvider.GetService<CommandFlowOptions>()
            ?? new CommandFlowOptions();

        var middlewareTypes = new List<Type>();
        // Middleware enabled by default runs unless skipped; any other runs only if required.
        // Options order is kept, so a skipped default type is dropped even if also required, and
        // required types absent from options are ignored.
        foreach (var descriptor in options.Middlewares)
        {
            var isSkipped = reg.SkippedMiddlewares.Contains(descriptor.MiddlewareType);
            var isRequired = reg.RequiredMiddlewares.Contains(descriptor.MiddlewareType);

            if (descriptor.EnabledByDefault)
            {
                if (!isSkipped)
                    middlewareTypes.Add(descriptor.MiddlewareType);
            }
            else if (isRequired)
            {
                middlewareTypes.Add(descriptor.MiddlewareType);
            }
        }

        // This scope supplies only the middleware and is disposed after the pipeline ends;
        // descriptor invokers open their own scope, so handler and middleware get separate scoped
        // instances.
        await using var scope = _serviceProvider.CreateAsyncScope();
        var scopedProvider = scope.ServiceProvider;

        CommandDelegate next = (ctx, ct) => InvokeHandlerAsync(reg, ctx, ct);

        // Wrapping from the end makes the first listed type outermost: for [A, B] the run goes A,
        // then B, then the handler.
        for (var i = middlewareTypes.Count - 1; i >= 0; i--)
        {
            var middlewareType = middlewareTypes[i];
            // Capturing next directly would see its final value, so each layer would call the
            // outermost one again.
            var currentNext = next;
            next = async (ctx, ct) =>
            {
                // Resolved only when its layer runs, so a middleware that never calls next keeps
                // inner middleware and the handler from being created.
                var middleware = (ICommandMiddleware)scopedProvider.GetRequiredService(middlewareType);
                await middleware.InvokeAsync(ctx, currentNext, ct);
            };
        }

        await next(context, cancellationToken);
    }

    /// <summary>
    /// Posts the handler to its captured context when there is one; otherwise calls it on the
    /// current thread.
    /// </summary>
    private static Task InvokeHandlerAsync(
        CommandRegistration reg,
        ICommandContext context,
        CancellationToken cancellationToken)
    {
        return reg.SyncContext != null
            ? reg.SyncContext.PostAsync(() => reg.Handler(context, cancellationToken))
            : reg.Handler(context, cancellationToken);
    }

    // ------------------------------------------------------------------
    // Invoker factory: raw vs typed wired from one descriptor
    // ------------------------------------------------------------------

    private Func<ICommandContext, CancellationToken, Task> BuildInvoker(
        CommandHandlerDescriptor descriptor,
        IServiceProvider sp)
    {
        // Any other Kind value throws here, while the dispatcher is being constructed.
        return descriptor.Kind switch
        {
            CommandHandlerKind.Raw =>
                BuildRawInvoker(descriptor, sp),
            CommandHandlerKind.Typed =>
                BuildTypedInvoker(descriptor, sp),
            _ => throw new ArgumentOutOfRangeException(nameof(descriptor.Kind),
                descriptor.Kind, "Unknown handler kind.")
        };
    }

    private Func<ICommandContext, CancellationToken, Task> BuildRawInvoker(
        CommandHandlerDescriptor descriptor,
        IServiceProvider sp)
    {
        // Each run opens a scope and resolves and casts the handler; the completion log is written
        // only when the handler returns without throwing.
        return async (context, cancellationToken) =>
        {
            _logger.LogDebug("Executing {HandlerType} for {Command}",
                descriptor.HandlerType.Name, descriptor.CommandName);

            var sw = Stopwatch.StartNew();
            await using var scope = sp.CreateAsyncScope();
            var handler = (ICommandHandler)scope.ServiceProvider
                .GetRequiredService(descriptor.HandlerType);

            await handler.HandleAsync(context, cancellationToken);

            sw.Stop();
            _logger.LogDebug("Completed {HandlerType} for {Command} in {ElapsedMs}ms",
                descriptor.HandlerType.Name, descriptor.CommandName, sw.ElapsedMilliseconds);
        };
    }

    private Func<ICommandContext, CancellationToken, Task> BuildTypedInvoker(
        CommandHandlerDescriptor descriptor,
        IServiceProvider sp)
    {
        // The request type is known only at runtime, so the generic core is closed over it once
        // per descriptor; the returned delegate is then called directly.
        var method = typeof(CommandDispatcher)
            .GetMethod(nameof(BuildTypedInvokerCore),
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance)!
            .MakeGenericMethod(descriptor.RequestType);

        return (Func<ICommandContext, CancellationToken, Task>)
            method.Invoke(this, [sp, descriptor])!;
    }

    private Func<ICommandContext, CancellationToken, Task>
        BuildTypedInvokerCore<TRequest>(
            IServiceProvider sp,
            CommandHandlerDescriptor descriptor)
    {
        return async (context, cancellationToken) =>
        {
            _logger.LogDebug("Executing {HandlerType} for {Command}",
                descriptor.HandlerType.Name, descriptor.CommandName);

            var sw = Stopwatch.StartNew();
            await using var scope = sp.CreateAsyncScope();
            // HandlerType must implement ICommandHandler<TRequest> for the descriptor's
            // RequestType, or this cast throws InvalidCastException at dispatch.
            var typedHandler = (ICommandHandler<TRequest>)scope.ServiceProvider
                .GetRequiredService(descriptor.HandlerType);

            await new TypedHandlerAdapter<TRequest>(typedHandler)
                .InvokeAsync(context, cancellationToken);

            sw.Stop();
            _logger.LogDebug("Completed {HandlerType} for {Command} in {ElapsedMs}ms",
                descriptor.HandlerType.Name, descriptor.CommandName, sw.ElapsedMilliseconds);
        };
    }
}
