/*
 * Turns any predicate over the command context into a rule; Evaluate calls the stored delegate on
 * every evaluation, so nothing is cached.
 */
using CyvaTia.Commands.CommandFlow.Interfaces;

namespace CyvaTia.Commands.CommandFlow.Rules;

public class DelegateRule : ICommandRule
{
    private readonly Func<ICommandContext, bool> _predicate;

    public DelegateRule(Func<ICommandContext, bool> predicate)
    {
        _predicate = predicate;
    }

    public bool Evaluate(ICommandContext context) => _predicate(context);
}
