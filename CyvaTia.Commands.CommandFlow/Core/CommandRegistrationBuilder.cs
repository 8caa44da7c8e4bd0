/*
 * Fluent wrapper that edits one CommandRegistration in place and returns itself from every method.
 * The registration is already stored in the dispatcher, so each change applies to later
 * dispatches.
 */
using CyvaTia.Commands.CommandFlow.Interfaces;
using CyvaTia.Commands.CommandFlow.Rules;

namespace CyvaTia.Commands.CommandFlow.Core;

public class CommandRegistrationBuilder(CommandRegistration registration)
{
    internal CommandRegistration Registration { get; } = registration;

    // ReSharper disable once MemberCanBePrivate.Global
    public CommandRegistrationBuilder When(Func<ICommandContext, bool> rule)
    {
        var next = CommandRules.From(rule);
        Registration.Rule = Registration.Rule != null
            ? Registration.Rule.And(next)
            : next;
        return this;
    }

    public CommandRegistrationBuilder When(ICommandRule rule)
    {
        // Only the rule's Evaluate method is kept, wrapped like any delegate rule.
        return When(rule.Evaluate);
    }

    /// <summary>
    /// Overwrites any earlier priority; the last call wins.
    /// </summary>
    public CommandRegistrationBuilder WithPriority(int priority)
    {
        Registration.Priority = priority;
        return this;
    }

    public CommandRegistrationBuilder WithTag(object tag)
    {
        Registration.Tags.Add(tag);
        return this;
    }

    public CommandRegistrationBuilder WithTags(params object[] tags)
    {
        Registration.Tags.AddRange(tags);
        return this;
    }

    /// <summary>
    /// Holds the tag through a WeakReference, so the tag can still be garbage collected.
    /// </summary>
    public CommandRegistrationBuilder WithWeakTag(object tag)
    {
        Registration.WeakTags.Add(new WeakReference(tag));
        return this;
    }

    public CommandRegistrationBuilder WhenMetadataEquals(
        string key, object value)
    {
        return When(CommandRules.MetadataEquals(key, value));
    }

    /// <summary>
    /// The set ignores a type added twice; for middleware enabled by default, a skip outweighs a
    /// require.
    /// </summary>
    public CommandRegistrationBuilder SkipMiddleware<TMiddleware>()
        where TMiddleware : ICommandMiddleware
    {
        Registration.SkippedMiddlewares.Add(typeof(TMiddleware));
        return this;
    }

    public CommandRegistrationBuilder RequireMiddleware<TMiddleware>()
        where TMiddleware : ICommandMiddleware
    {
        Registration.RequiredMiddlewares.Add(typeof(TMiddleware));
        return this;
    }
}
