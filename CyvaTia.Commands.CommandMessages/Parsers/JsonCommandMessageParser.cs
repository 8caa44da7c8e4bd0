using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyvaTia.Commands.CommandMessages.Interfaces;
using CyvaTia.Commands.CommandMessages.Models;

namespace CyvaTia.Commands.CommandMessages.Parsers;

/// <summary>
/// Provides functionality for parsing JSON-encoded command messages into structured representations.
/// </summary>
/// <remarks>
/// This class utilizes features from System.Text.Json such as JsonSerializer and JsonElement to manage JSON data
/// effectively. It implements the ICommandMessageParser interface for general parsing and offers static generic
/// methods for parsing into specific message types.
/// </remarks>
public class JsonCommandMessageParser : ICommandMessageParser
{
    /// <summary>
    /// Parses a raw command message containing JSON-encoded data and converts it into a structured representation.
    /// </summary>
    /// <param name="rawMessage">
    /// A string representing the raw command message to be parsed. This message must be valid JSON and may contain
    /// fields like "Command", "Payload" and "Metadata".
    /// </param>
    /// <returns>
    /// A ParsedCommandMessage object that encapsulates the parsed command, payload, and metadata derived from the provided JSON string.
    /// </returns>
    /// <exception cref="JsonException">
    /// Thrown when the provided raw message is not valid JSON for the GenericCommandMessage structure.
    /// </exception>
    /// <exception cref="InvalidOperationException">
    /// Thrown when deserialization results in a null value.
    /// </exception>
    public ParsedCommandMessage Parse(string rawMessage)
    {
        // Default options bind property names case-sensitively, so only "Command", "Payload" and
        // "Metadata" are read; other casings are ignored and leave the defaults. The JSON literal
        // null deserializes to null, which becomes the exception here.
        var deserialized = JsonSerializer.Deserialize<GenericCommandMessage>(rawMessage) ?? throw new InvalidOperationException("Failed to deserialize JSON.");

        // A missing Payload arrives as a default JsonElement whose ValueKind is Undefined.
        // Metadata values come back as boxed JsonElements, not CLR primitives.
        return new ParsedCommandMessage(deserialized.Command, deserialized.Payload, deserialized.Metadata);
    }

    /// <summary>
    /// Attempts to parse a JSON formatted command message and convert it into a <see cref="ParsedCommandMessage"/> object.
    /// </summary>
    /// <param name="rawMessage">
    /// The raw JSON string representing the command message to be parsed.
    /// </param>
    /// <param name="result">
    /// An output variable that will contain the parsed command message if the parsing was successful; otherwise, it will be <c>null</c>.
    /// </param>
    /// <returns>
    /// A boolean value indicating whether the parsing was successful (<c>true</c>) or not (<c>false</c>).
    /// </returns>
    public bool TryParse(string rawMessage, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ParsedCommandMessage? result)
    {
        try
        {
            var deserialized = JsonSerializer.Deserialize<GenericCommandMessage>(rawMessage);

            // The input "null" is valid JSON that deserializes to null, so it is reported as
            // failure rather than thrown.
            if (deserialized == null)
            {
                result = null;
                return false;
            }

            result = new ParsedCommandMessage(deserialized.Command, deserialized.Payload, deserialized.Metadata);
            return true; 
        }
        catch
        {
            // The bare catch also absorbs the ArgumentNullException for a null input and the
            // JsonException for malformed text, so those failures surface only as false.
            result = null;
            return false;
        }
    }

    private static object GetPayloadAsObject(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Undefined || element.ValueKind == JsonValueKind.Null)
        {
            return string.Empty;
        }

        return element;
    }

    /// <summary>
    /// Parses the provided raw JSON message into a command message of the specified type.
    /// </summary>
    /// <typeparam name="T">
    /// The type of command message to which the raw JSON string will be deserialized.
    /// </typeparam>
    /// <param name="rawMessage">
    /// The raw JSON string that represents the command message to be parsed.
    /// </param>
    /// <returns>
    /// An instance of <typeparamref name="T"/> containing the deserialized data from the raw JSON message.
    /// </returns>
    /// <exception cref="InvalidOperationException">
    /// Thrown when deserialization fails and results in a null value.
    /// </exception>
    public static T Parse<T>(string rawMessage)
    {
        // For a non-nullable value type the result is never null, so the throw is reachable only
        // when T can hold null and the input is the literal null.
        return JsonSerializer.Deserialize<T>(rawMessage) ?? throw new InvalidOperationException("Failed to deserialize JSON.");
    }

    /// <summary>
    /// Attempts to parse a raw JSON message into an object of the specified type.
    /// </summary>
    /// <typeparam name="T">
    /// The type of the object to which the raw JSON will be deserialized.
    /// </typeparam>
    /// <param name="rawMessage">
    /// A string containing the raw JSON data to be parsed.
    /// </param>
    /// <param name="result">
    /// When this method returns, contains the result of parsing <paramref name="rawMessage"/> if the operation was successful.
    /// If parsing fails, it will be set to <c>null</c>.
    /// </param>
    /// <returns>
    /// <c>true</c> if <paramref name="rawMessage"/> was successfully parsed into an instance of <typeparamref name="T"/>; 
    /// otherwise, <c>false</c>.
    /// </returns>
    public static bool TryParse<T>(string rawMessage, out T? result)
    {
        try
        {
            result = JsonSerializer.Deserialize<T>(rawMessage);
            // A literal null input returns false even though no exception occurred.
            return result is not null;
        }
        catch
        {
            // default is null for reference types and the zero value for value types, so result
            // alone cannot signal failure; check the return value.
            result = default;
            return false;
        }
    }
}

/// <summary>
/// Provides methods to parse raw JSON command messages into a structured format so that messages can be given to processors.
/// </summary>
/// <typeparam name="TMessage">
/// The type of message to be parsed, which must conform to the expected JSON structure.
/// </typeparam>
public class JsonCommandMessageParser<TMessage> : ICommandMessageParser<TMessage>
{
    /// <summary>
    /// Parses the provided JSON string into a message of the specified type.
    /// </summary>
    /// <param name="rawMessage">
    /// The JSON string representing the message to be deserialized.
    /// </param>
    /// <returns>
    /// An instance of type TMessage that represents the deserialized message.
    /// </returns>
    /// <exception cref="InvalidOperationException">
    /// Thrown when deserialization results in a null value.
    /// </exception>
    public TMessage Parse(string rawMessage)
    {
        // Same rule as the static Parse<T>: the throw only fires for the literal null input when
        // TMessage can hold null.
        return JsonSerializer.Deserialize<TMessage>(rawMessage) ?? throw new InvalidOperationException("Failed to deserialize JSON.");
    }
}
