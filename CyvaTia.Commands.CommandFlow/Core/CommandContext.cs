/*
 * Holds a command's raw string payload, a read-only metadata view and a mutable Items dictionary,
 * and deserializes the payload as JSON when asked. TryPayloadAs wraps PayloadAs so that a thrown
 * exception or a null result becomes false instead of reaching the caller.
 */
using CyvaTia.Commands.CommandFlow.Interfaces;
using System.Collections.ObjectModel;

namespace CyvaTia.Commands.CommandFlow.Core;

/// <summary>
/// Default implementation of <see cref="ICommandContext"/>.
/// </summary>
public class CommandContext : ICommandContext
{
    /// <summary>
    /// Shared by every context built without metadata, so those contexts don't each allocate their
    /// own empty dictionary.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object> EmptyMetadata =
        new ReadOnlyDictionary<string, object>(new Dictionary<string, object>());

    /// <summary>Initialises a context, optionally with a pre-populated metadata bag.</summary>
    public CommandContext(
        string? payload,
        Dictionary<string, object>? metadata = null)
    {
        Payload  = payload;
        // ReadOnlyDictionary wraps the caller's dictionary rather than copying it, so later
        // changes the caller makes to it show through Metadata.
        Metadata = metadata is null ? EmptyMetadata : new ReadOnlyDictionary<string, object>(metadata);
    }

    /// <inheritdoc />
    public string? Payload { get; }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, object> Metadata { get; }

    /// <inheritdoc />
    public IDictionary<string, object> Items { get; } = new Dictionary<string, object>();

    /// <inheritdoc />
    public T? PayloadAs<T>() =>
        System.Text.Json.JsonSerializer.Deserialize<T>(Payload!);

    /// <inheritdoc />
    public bool TryPayloadAs<T>([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out T? value)
    {
        try
        {
            value = PayloadAs<T>();
            // A JSON payload of null deserializes to null without throwing; this check reports
            // that case as false too.
            return value is not null;
        }
        catch
        {
            // Reached on malformed JSON or on a null Payload, since deserializing a null string
            // throws.
            value = default;
            return false;
        }
    }
}
