/*
 * Signature of one pipeline step: the next middleware or the handler itself.
 */
namespace CyvaTia.Commands.CommandFlow.Interfaces;

public delegate Task CommandDelegate(
    ICommandContext context,
    CancellationToken cancellationToken);
