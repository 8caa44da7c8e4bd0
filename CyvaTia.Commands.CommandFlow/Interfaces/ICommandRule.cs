/*
 * Predicate checked before a handler runs; false skips that handler.
 */
namespace CyvaTia.Commands.CommandFlow.Interfaces;

public interface ICommandRule
{
    bool Evaluate(ICommandContext context);
}
