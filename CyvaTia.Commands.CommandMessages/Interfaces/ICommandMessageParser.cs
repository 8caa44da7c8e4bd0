using System.Diagnostics.CodeAnalysis;
using CyvaTia.Commands.CommandMessages.Models;

namespace CyvaTia.Commands.CommandMessages.Interfaces;

/// <summary>
/// Defines a contract for parsing raw command messages into structured formats.
/// </summary>
public interface ICommandMessageParser
{
    /// <summary>
    /// Parses a raw command message into a ParsedCommandMessage structure.
    /// </summary>
    /// <param name="rawMessage">The raw command message to parse.</param>
    /// <returns>A structured ParsedCommandMessage containing the parsed command and associated information.</returns>
    ParsedCommandMessage Parse(string rawMessage);
    
    /// <summary>
    /// Attempts to parse a raw command message into a ParsedCommandMessage structure.
    /// If parsing fails, returns false and provides null for the parsed message.
    /// </summary>
    /// <param name="rawMessage">The raw command message to parse.</param>
    /// <param name="result">Output parameter that will contain the parsed message if successful; otherwise, null.</param>
    /// <returns>True if parsing succeeds; otherwise, false.</returns>
    bool TryParse(string rawMessage, [NotNullWhen(true)] out ParsedCommandMessage? result);
}

/// <summary>
/// Defines a contract for parsing raw command messages into a strongly typed message.
/// </summary>
/// <typeparam name="TMessage">The type of message that the parser will produce.</typeparam>
public interface ICommandMessageParser<out TMessage>
{
    /// <summary>
    /// Parses the provided raw command message and converts it into a strongly typed message of type TMessage.
    /// </summary>
    /// <param name="rawMessage">The raw command message to be parsed.</param>
    /// <returns>The parsed message of type TMessage.</returns>
    TMessage Parse(string rawMessage);
}
