namespace CyvaTia.Commands.CommandFlow.Interfaces;

/// <summary>
/// Base class for middleware that only needs to act when the payload can be
/// deserialized into a known <typeparamref name="TRequest"/> type.
/// <para>
/// Commands whose payload does not match are passed through unchanged,
/// eliminating the boilerplate type-check from every such middleware.
/// </para>
/// </summary>
/// <typeparam name="TRequest">
/// The expected payload type. If deserialization fails or returns <c>null</c>
/// the middleware silently passes the context through to the next delegate.
/// </typeparam>
public abstract class CommandMiddleware<TRequest> : ICommandMiddleware
{
    /// <inheritdoc />
    public Task InvokeAsync(
        ICommandContext context,
        CommandDelegate next,
        CancellationToken cancellationToken)
    {
        // Payloads that fail to deserialize or deserialize to null skip the typed overload and go
        // straight to next.
        if (context.TryPayloadAs<TRequest>(out var request))
            return InvokeAsync(request, context, next, cancellationToken);

        // Pass-through keeps the pipeline moving; derived logic never sees unmatched commands.
        return next(context, cancellationToken);
    }

    /// <summary>
    /// Handles the command with a successfully deserialized <paramref name="request"/>.
    /// <para>
    /// Implement your middleware logic here and call
    /// <c>await next(context, cancellationToken)</c> to continue the pipeline.
    /// </para>
    /// </summary>
    /// <param name="request">The deserialized payload.</param>
    /// <param name="context">The current command context.</param>
    /// <param name="next">The next element in the middleware pipeline.</param>
    /// <param name="cancellationToken">A token used to propagate cancellation.</param>
    protected abstract Task InvokeAsync(
        TRequest request,
        ICommandContext context,
        CommandDelegate next,
        CancellationToken cancellationToken);
}
