/*
 * Inverts another rule: Evaluate returns true exactly when the wrapped rule returns false.
 */
using CyvaTia.Commands.CommandFlow.Interfaces;

namespace CyvaTia.Commands.CommandFlow.Rules;

public class NotRule : ICommandRule
{
    private readonly ICommandRule _rule;

    public NotRule(ICommandRule rule)
    {
        _rule = rule;
    }

    public bool Evaluate(ICommandContext context) =>
        !_rule.Evaluate(context);
}
