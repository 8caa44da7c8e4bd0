namespace JobTracker.Server;

/// <summary>All in-memory state of the server stand-in; areas add their own collections in their own partial files.</summary>
public sealed partial class ServerStore
{
    public object Sync { get; } = new();
}
