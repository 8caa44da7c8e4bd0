using System.Text.Json;
using System.Text.Json.Serialization;
using CyvaTia.Commands.CommandMessages.Interfaces;
using CyvaTia.Commands.CommandMessages.Models;

namespace CyvaTia.Commands.CommandMessages.Encoders;

/// <summary>
/// Provides methods to encode command messages into JSON format using JSON serialization techniques.
/// </summary>
/// <remarks>
/// This encoder supports serialization of command messages with dynamic payloads and includes options for metadata 
/// and the ability to utilize enumeration types for commands. The encoding is performed using System.Text.Json.
/// </remarks>
public class JsonCommandMessageEncoder : ICommandMessageEncoder
{
    /// <summary>
    /// Encodes a command message along with its associated payload and metadata into a JSON string using the <see cref="GenericCommandMessage"/> class.
    /// </summary>
    /// <param name="command">
    /// The command identifier as a string that specifies the action to be performed.
    /// </param>
    /// <param name="payload">
    /// The data to be sent along with the command; this data will be serialized to JSON format.
    /// </param>
    /// <param name="metadata">
    /// A collection of key-value pairs representing metadata to be included with the command message; if null, the metadata will be initialized as an empty dictionary.
    /// </param>
    /// <returns>
    /// A JSON string representing the encoded command message, containing the command identifier, serialized payload, and metadata.
    /// </returns>
    public string Encode(string command, object payload, IEnumerable<KeyValuePair<string, object>> metadata)
    {
        // A null payload is stored as a JsonElement of kind Null, because a default JsonElement
        // cannot be serialized and would make the final Serialize throw. Non-null payloads are
        // written using their runtime type, since the declared type is object. Copying metadata
        // into a Dictionary throws ArgumentException on duplicate keys.
        var message = new GenericCommandMessage
        {
            Command = command,
            Payload = payload == null
                ? JsonSerializer.SerializeToElement<object?>(value: null, options: null)
                : JsonSerializer.SerializeToElement(payload, options: null),
            Metadata = metadata is null
                ? []
                : new Dictionary<string, object>(metadata)
        };

        // Default options write the names Command, Payload and Metadata unchanged, matching the
        // case-sensitive names the parser expects.
        return JsonSerializer.Serialize(message);
    }

    /// <summary>
    /// Encodes a command message represented by an enumeration type along with its associated payload and metadata into a JSON string.
    /// </summary>
    /// <param name="command">
    /// The command represented as an instance of the Enum type that specifies the intended action.
    /// </param>
    /// <param name="payload">
    /// The data to be sent along with the command, which will be serialized to JSON format.
    /// </param>
    /// <param name="metadata">
    /// A collection of key-value pairs representing additional metadata to be included with the command message.
    /// </param>
    /// <returns>
    /// A JSON string representing the encoded command message, which includes the command name, serialized payload, and metadata.
    /// </returns>
    public string Encode(Enum command, object payload, IEnumerable<KeyValuePair<string, object>> metadata)
    {
        // ToString gives the member name, a comma-joined list for flag combinations (for example
        // Read | Write becomes "Read, Write"), or the number when no member matches.
        return Encode(command.ToString(), payload, metadata);
    }

    /// <summary>
    /// Encodes a given message instance into a JSON string format.
    /// </summary>
    /// <typeparam name="T">The type of the message being encoded, which can be any object type.</typeparam>
    /// <param name="message">The message to be encoded into JSON.</param>
    /// <returns>A string containing the JSON representation of the input message.</returns>
    public static string Encode<T>(T message)
    {
        // Serialization follows the compile-time type T, so properties present only on a derived
        // runtime type are left out.
        return JsonSerializer.Serialize(message);
    }
}

/// <summary>
/// Provides methods for encoding command messages into JSON format.
/// </summary>
/// <typeparam name="TMessage">
/// The type of command message to be encoded.
/// </typeparam>
public class JsonCommandMessageEncoder<TMessage> : ICommandMessageEncoder<TMessage>
{
    /// <summary>
    /// Encodes a command message of type TMessage into its JSON string representation.
    /// </summary>
    /// <param name="message">
    /// The command message to encode, which can be of any type.
    /// </param>
    /// <returns>
    /// A string containing the JSON representation of the provided message.
    /// </returns>
    public string Encode(TMessage message)
    {
        return JsonSerializer.Serialize(message);
    }
}
