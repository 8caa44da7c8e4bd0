/*
 * Per-command data passed to rules, middleware and handlers: raw payload with typed conversion,
 * read-only metadata and mutable items.
 */
using System.Diagnostics.CodeAnalysis;

namespace CyvaTia.Commands.CommandFlow.Interfaces;

public interface ICommandContext
{
    string Payload { get; }

    T PayloadAs<T>();
    bool TryPayloadAs<T>([NotNullWhen(true)] out T? value);

    IReadOnlyDictionary<string, object> Metadata { get; }
    IDictionary<string, object> Items { get; }
}
