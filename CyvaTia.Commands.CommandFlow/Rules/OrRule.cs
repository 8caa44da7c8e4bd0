/*
 * Combines two rules so the result is true when either is; the right rule is evaluated only when
 * the left returns false.
 */
using CyvaTia.Commands.CommandFlow.Interfaces;

namespace CyvaTia.Commands.CommandFlow.Rules;

public class OrRule : ICommandRule
{
    private readonly ICommandRule _left;
    private readonly ICommandRule _right;

    public OrRule(ICommandRule left, ICommandRule right)
    {
        _left = left;
        _right = right;
    }

    public bool Evaluate(ICommandContext context) =>
        _left.Evaluate(context) || _right.Evaluate(context);
}
