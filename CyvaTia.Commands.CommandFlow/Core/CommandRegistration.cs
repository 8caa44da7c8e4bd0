/*
 * Holds one registered handler: its delegate, an optional gating rule, the SynchronizationContext
 * captured at registration, a priority (default 0, higher runs first), tag lists, and the
 * middleware type sets the dispatcher reads when building the pipeline.
 */
using CyvaTia.Commands.CommandFlow.Interfaces;
using CyvaTia.Commands.CommandFlow.Rules;

namespace CyvaTia.Commands.CommandFlow.Core;

public class CommandRegistration(
    Func<ICommandContext, CancellationToken, Task> handler,
    ICommandRule? rule,
    SynchronizationContext? syncContext)
{
    public ICommandRule? Rule { get; set; } = rule;
    public Func<ICommandContext, CancellationToken, Task> Handler { get; } = handler;
    public SynchronizationContext? SyncContext { get; } = syncContext;
    public int Priority { get; set; } = 0;
    public List<object> Tags { get; } = [];
    public List<WeakReference> WeakTags { get; } = [];
    public HashSet<Type> SkippedMiddlewares { get; } = [];
    public HashSet<Type> RequiredMiddlewares { get; } = [];
}
