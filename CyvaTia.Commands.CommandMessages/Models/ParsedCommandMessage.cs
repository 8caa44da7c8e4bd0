using System.Text.Json;

namespace CyvaTia.Commands.CommandMessages.Models;

/// <summary>
/// Represents a parsed command message.
/// </summary>
public sealed record ParsedCommandMessage
{
    /// <summary>
    /// Initializes a new parsed command message.
    /// </summary>
    /// <param name="command">The command string.</param>
    /// <param name="payload">The payload of the command, represented as a <see cref="JsonElement"/>.</param>
    /// <param name="metadata">Optional metadata associated with the command message. Defaults to an empty dictionary if not provided.</param>
    public ParsedCommandMessage(string command, JsonElement payload, Dictionary<string, object>? metadata = null)
    {
        Command = command;
        Payload = payload;
        // Null becomes a new empty dictionary, so this constructor never leaves Metadata null. A
        // non-null dictionary is stored as the same instance, so the caller's later changes show
        // through.
        Metadata = metadata ?? [];
    }

    /// <summary>
    /// The command string.
    /// </summary>
    public string Command { get; init; }

    /// <summary>
    /// The payload of the command.
    /// </summary>
    public JsonElement Payload { get; init; }

    /// <summary>
    /// Optional metadata associated with the command message.
    /// </summary>
    public Dictionary<string, object> Metadata { get; init; }
}
