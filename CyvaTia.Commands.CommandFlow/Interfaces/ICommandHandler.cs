/*
 * Two handler shapes: a raw one taking only the context, and a generic one that also receives a
 * typed request; the dispatcher picks by kind.
 */
namespace CyvaTia.Commands.CommandFlow.Interfaces;

public interface ICommandHandler
{
    Type RequestType { get; }
    Task HandleAsync(ICommandContext ctx, CancellationToken cancellationToken = default);
}

public interface ICommandHandler<in TRequest>
{
    Task HandleAsync(
        TRequest request,
        ICommandContext context,
        CancellationToken cancellationToken = default);
}
