using CyvaTia.Commands.CommandFlow.Interfaces;

namespace CyvaTia.Commands.CommandFlow.Invocation;

/// <summary>
/// Wraps a statically-typed <see cref="ICommandHandler{TRequest}"/>,
/// deserializing the JSON payload into <typeparamref name="TRequest"/>
/// once inside the handler boundary.
/// </summary>
internal sealed class TypedHandlerAdapter<TRequest>
{
    private readonly ICommandHandler<TRequest> _handler;

    public TypedHandlerAdapter(ICommandHandler<TRequest> handler)
    {
        _handler = handler;
    }

    /// <summary>
    /// PayloadAs throws on malformed JSON, so deserialization errors surface inside the handler
    /// pipeline.
    /// </summary>
    public async Task InvokeAsync(ICommandContext context, CancellationToken cancellationToken)
    {
        var request = context.PayloadAs<TRequest>();
        await _handler.HandleAsync(request, context, cancellationToken);
    }
}
