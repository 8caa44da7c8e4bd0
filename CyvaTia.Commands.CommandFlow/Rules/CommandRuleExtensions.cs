using CyvaTia.Commands.CommandFlow.Interfaces;

namespace CyvaTia.Commands.CommandFlow.Rules;

/// <summary>
/// Extension methods that compose rules into trees and bridge work onto a SynchronizationContext.
/// </summary>
public static class CommandRuleExtensions
{
    /// <summary>
    /// Short-circuits: second is not evaluated when first returns false.
    /// </summary>
    public static ICommandRule And(this ICommandRule first, ICommandRule second) =>
        new AndRule(first, second);

    /// <summary>
    /// Short-circuits: second is not evaluated when first returns true.
    /// </summary>
    public static ICommandRule Or(this ICommandRule first, ICommandRule second) =>
        new OrRule(first, second);

    public static ICommandRule Not(this ICommandRule rule) =>
        new NotRule(rule);

    // --- Dispatcher-thread helpers ------------------------------------------

    /// <summary>
    /// Posts <paramref name="func"/> to <paramref name="ctx"/> and returns a <see cref="Task{T}"/>
    /// that completes with its result.
    /// </summary>
    public static Task<T> PostAsync<T>(
        this SynchronizationContext ctx,
        Func<T> func)
    {
        TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
        // Post is fire-and-forget, so exceptions from func are captured into the task rather than
        // raised on the context thread.
        ctx.Post(_ =>
        {
            try { tcs.SetResult(func()); }
            catch (Exception ex) { tcs.SetException(ex); }
        }, null);
        return tcs.Task;
    }

    /// <summary>
    /// Posts a <paramref name="func"/> to <paramref name="ctx"/> and returns a <see cref="Task"/>
    /// that completes when the async function finishes.
    /// </summary>
    public static Task PostAsync(
        this SynchronizationContext ctx,
        Func<Task> func)
    {
        TaskCompletionSource tcs = new TaskCompletionSource();
        // The callback is async void; every exception must be caught here or it would surface on
        // the context instead of the returned task.
        ctx.Post(async _ =>
        {
            try
            {
                // The continuation after the await may run off the context thread, so only func's
                // first synchronous part is guaranteed to run on ctx.
                await func().ConfigureAwait(false);
                tcs.SetResult();
            }
            catch (Exception ex) { tcs.SetException(ex); }
        }, null);
        return tcs.Task;
    }
}

public static class CommandRules
{
    /// <summary>
    /// Each access builds a new rule instance.
    /// </summary>
    public static ICommandRule Always => new DelegateRule(_ => true);
    public static ICommandRule Never => new DelegateRule(_ => false);
    
    public static ICommandRule HasMetadataKey(string key) =>
        new DelegateRule(ctx => ctx.Metadata.ContainsKey(key));

    /// <summary>
    /// Uses object.Equals, so boxed values compare by value, for example 5 equals 5, but an int 5
    /// does not equal a long 5.
    /// </summary>
    public static ICommandRule MetadataEquals(string key, object value) =>
        new DelegateRule(ctx => ctx.Metadata.TryGetValue(key, out var v) && Equals(v, value));

    public static ICommandRule MetadataMatches(string key, Func<object?, bool> predicate) =>
        new DelegateRule(ctx => ctx.Metadata.TryGetValue(key, out var v) && predicate(v));

    /// <summary>
    /// A null or whitespace-only payload fails this rule.
    /// </summary>
    public static ICommandRule HasNonEmptyPayload =>
        new DelegateRule(ctx => !string.IsNullOrWhiteSpace(ctx.Payload));

    /// <summary>
    /// Returns a rule that evaluates to true when the specified synchronous delegate predicate returns true.
    /// </summary>
    public static ICommandRule From(Func<ICommandContext, bool> predicate) => new DelegateRule(predicate);
}
