using System.Text.Json;

namespace CyvaTia.Commands.CommandMessages.Models;

/// <summary>
/// Represents a generic command message that encapsulates a command,
/// its associated payload, and optional metadata.
/// </summary>
public class GenericCommandMessage
{
    /// <summary>
    /// Gets or sets the name of the command being represented in the message.
    /// This property typically indicates the action or operation
    /// intended to be performed.
    /// </summary>
    public string Command { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the payload associated with the command message.
    /// The payload contains the actual data that is being communicated,
    /// structured as a JSON element, which allows for flexibility in
    /// representing various types of information.
    /// </summary>
    public JsonElement Payload { get; set; }

    /// <summary>
    /// Gets or sets metadata associated with the command message.
    /// This dictionary may contain key-value pairs representing
    /// additional information that can provide context about the
    /// command or assist in processing it.
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = [];
}
