using TELRATRONet.Base.Client.Enums;

namespace TELRATRONet.Base.Client.Models;

/// <summary>The connection's new state; Reason carries the server's close description when it ended the connection.</summary>
public sealed record ConnectionStateChanged(ConnectionState Current, string Reason = "");
