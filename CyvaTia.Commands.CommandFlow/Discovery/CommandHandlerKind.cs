/*
 * Chooses whether the dispatcher builds a raw context invoker or a typed one.
 */
namespace CyvaTia.Commands.CommandFlow.Discovery;

public enum CommandHandlerKind { Raw, Typed }
