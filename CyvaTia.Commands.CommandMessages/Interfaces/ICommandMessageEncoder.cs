namespace CyvaTia.Commands.CommandMessages.Interfaces;

/// <summary>
/// Represents an encoder responsible for encoding command messages into a serialized form.
/// </summary>
public interface ICommandMessageEncoder
{
    /// <summary>
    /// Encodes a command message along with additional payload and metadata into a serialized string format.
    /// </summary>
    /// <param name="command">The command identifier for the message to be encoded.</param>
    /// <param name="payload">The data to be associated with the command. This can be null if no data is needed.</param>
    /// <param name="metadata">Additional information to be included with the command message. This can be null if no metadata is needed.</param>
    /// <returns>A string representing the encoded command message.</returns>
    string Encode(string command, object payload, IEnumerable<KeyValuePair<string, object>> metadata);

    /// <summary>
    /// Encodes a command message along with additional payload and metadata into a serialized string format.
    /// </summary>
    /// <param name="command">The command identifier for the message to be encoded. This can be an enum type.</param>
    /// <param name="payload">The data to be associated with the command. This can be null if no data is needed.</param>
    /// <param name="metadata">Additional information to be included with the command message. This can be null if no metadata is needed.</param>
    /// <returns>A string representing the encoded command message.</returns>
    public string Encode(Enum command, object payload, IEnumerable<KeyValuePair<string, object>> metadata);
}

/// <summary>
/// Defines a contract for encoding command messages of a specified type.
/// </summary>
/// <typeparam name="T">The type of the message to be encoded.</typeparam>
public interface ICommandMessageEncoder<in T>
{
    /// <summary>
    /// Encodes a command message of type T into a string format.
    /// </summary>
    /// <param name="message">The command message to encode.</param>
    /// <returns>A string representation of the encoded command message.</returns>
    string Encode(T message);
}
