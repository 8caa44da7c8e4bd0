namespace CyvaTia.Commands.CommandFlow.Discovery;

/// <summary>
/// Immutable metadata describing a discovered command handler.
/// </summary>
public sealed class CommandHandlerDescriptor
{
    /// <summary>
    /// The normalized command name used for dispatch.
    /// </summary>
    public required string CommandName { get; init; }

    /// <summary>
    /// The concrete type of the handler (must implement
    /// <see cref="ICommandHandler"/> or <see cref="ICommandHandler{TRequest}"/>).
    /// </summary>
    public required Type HandlerType { get; init; }

    /// <summary>
    /// Whether this is a statically-typed handler or a raw handler.
    /// </summary>
    public required CommandHandlerKind Kind { get; init; }

    /// <summary>
    /// The request type for typed handlers; <c>null</c> for raw handlers.
    /// </summary>
    public Type? RequestType { get; init; }

    /// <summary>
    /// Execution priority from the <see cref="Attributes.CommandAttribute.Priority"/>
    /// attribute. Default is <c>0</c>.
    /// </summary>
    public int Priority { get; init; }

    /// <summary>
    /// Optional policy name from the <see cref="Attributes.CommandAttribute.Policy"/>
    /// attribute. Interpretation is left to the host application.
    /// </summary>
    public string? Policy { get; init; }

    /// <summary>Inicializa un nuevo descriptor de handler de comando.</summary>
    public CommandHandlerDescriptor() { }
}
