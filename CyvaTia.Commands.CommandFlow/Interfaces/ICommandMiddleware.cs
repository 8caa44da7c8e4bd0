/*
 * Pipeline step that receives the context and decides whether to call next.
 */
namespace CyvaTia.Commands.CommandFlow.Interfaces;

public interface ICommandMiddleware
{
    Task InvokeAsync(
        ICommandContext context,
        CommandDelegate next,
        CancellationToken cancellationToken);
}
