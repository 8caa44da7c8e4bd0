/*
 * Lifecycle states that ConnectionService reports through its StateChanged event.
 */
namespace TELRATRONet.Base.Client.Enums;

public enum ConnectionState
{
    Disconnected,
    Opening,
    Connected,
    Retrying
}
