using System.Net.WebSockets;
using System.Text;
using CyvaTia.Commands.CommandMessages.Encoders;

namespace JobTracker.Server;

/// <summary>Open WebSocket connections, their topics, pushes and session-ending closes.</summary>
public sealed class SocketHub
{
    private static readonly JsonCommandMessageEncoder Encoder = new();
    private readonly List<Connection> _connections = [];

    public sealed class Connection(WebSocket socket, Guid accountId, Guid sessionId)
    {
        public WebSocket Socket { get; } = socket;
        public Guid AccountId { get; } = accountId;
        public Guid SessionId { get; } = sessionId;
        public HashSet<string> Topics { get; } = new(StringComparer.Ordinal);
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public string? CloseReason { get; set; }
    }

    public Connection Add(WebSocket socket, Guid accountId, Guid sessionId)
    {
        var connection = new Connection(socket, accountId, sessionId);
        lock (_connections) _connections.Add(connection);
        return connection;
    }

    public void Remove(Connection connection)
    {
        lock (_connections) _connections.Remove(connection);
    }

    public bool IsOnline(Guid sessionId)
    {
        lock (_connections) return _connections.Any(c => c.SessionId == sessionId);
    }

    private List<Connection> Where(Func<Connection, bool> filter)
    {
        lock (_connections) return _connections.Where(filter).ToList();
    }

    public async Task SendAsync(Connection connection, string command, object? payload, IEnumerable<KeyValuePair<string, object>>? metadata)
    {
        var bytes = Encoding.UTF8.GetBytes(Encoder.Encode(command, payload!, metadata ?? []));
        await connection.SendLock.WaitAsync();
        try
        {
            if (connection.Socket.State == WebSocketState.Open)
                await connection.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException)
        {
        }
        finally
        {
            connection.SendLock.Release();
        }
    }

    /// <summary>Sends each push to the connections subscribed to its account topic.</summary>
    public async Task DeliverAsync(IEnumerable<(Guid AccountId, string Command, object Payload)> pushes)
    {
        foreach (var (accountId, command, payload) in pushes.ToList())
        {
            var topic = JobTracker.Shared.Networking.Topics.Account.Root(accountId);
            foreach (var connection in Where(c => c.AccountId == accountId && c.Topics.Contains(topic)))
                await SendAsync(connection, command, payload, null);
        }
    }

    /// <summary>Closes every connection of the sessions chosen with the exact close reason.</summary>
    public async Task CloseAsync(Func<Connection, bool> sessions, string reason)
    {
        foreach (var connection in Where(sessions))
        {
            connection.CloseReason = reason;
            await connection.SendLock.WaitAsync();
            try
            {
                if (connection.Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await connection.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None);
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException)
            {
            }
            finally
            {
                connection.SendLock.Release();
            }
        }
    }
}
