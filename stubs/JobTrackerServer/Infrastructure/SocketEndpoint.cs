using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using CyvaTia.Commands.CommandMessages.Parsers;
using JobTracker.Shared.Networking;
using TELRATRONet.Base.Shared.Subscriptions;

namespace JobTracker.Server;

/// <summary>The /ws/ endpoint: Bearer-authenticated upgrade, {"Command","Payload","Metadata"} envelopes, replies echo Metadata.</summary>
public static class SocketEndpoint
{
    private static readonly JsonCommandMessageParser Parser = new();

    public static async Task HandleAsync(HttpContext http)
    {
        if (!http.WebSockets.IsWebSocketRequest)
        {
            http.Response.StatusCode = 400;
            return;
        }
        var store = http.RequestServices.GetRequiredService<ServerStore>();
        var router = http.RequestServices.GetRequiredService<RequestRouter>();
        RequestContext? auth;
        lock (store.Sync) auth = store.Authenticate(http);
        if (auth is null)
        {
            http.Response.StatusCode = 401;
            return;
        }
        var accountId = auth.AccountId;
        var sessionId = auth.DeviceSessionId;
        using var socket = await http.WebSockets.AcceptWebSocketAsync();
        var connection = store.Hub.Add(socket, accountId, sessionId);
        try
        {
            var buffer = new byte[64 * 1024];
            while (socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, http.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close) break;
                if (result.MessageType != WebSocketMessageType.Text) continue;
                if (!Parser.TryParse(Encoding.UTF8.GetString(message.ToArray()), out var parsed) || string.IsNullOrWhiteSpace(parsed.Command))
                    continue;
                await HandleMessageAsync(store, router, connection, parsed.Command, parsed.Payload, parsed.Metadata);
            }
            if (socket.State == WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, connection.CloseReason ?? string.Empty, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            store.Hub.Remove(connection);
        }
    }

    private static async Task HandleMessageAsync(ServerStore store, RequestRouter router, SocketHub.Connection connection,
        string command, JsonElement payload, Dictionary<string, object> metadata)
    {
        var correlationId = metadata.TryGetValue("CorrelationId", out var value) ? value?.ToString() ?? string.Empty : string.Empty;
        RequestContext? ctx;
        string? ended;
        lock (store.Sync)
        {
            ended = store.SessionEndReason(connection.SessionId);
            ctx = ended is null ? store.ContextFor(connection.AccountId, connection.SessionId, correlationId) : null;
        }
        if (ctx is null)
        {
            await store.Hub.CloseAsync(c => c == connection, ended ?? JobTracker.Shared.Security.DeviceSessionCloseReasons.Expired);
            return;
        }
        CommandResponse response;
        var key = RequestRouter.Key(command);
        if (key == RequestRouter.Key(nameof(SubscribeAction)))
        {
            var topics = Read<SubscribeAction>(payload)?.Topics ?? [];
            var own = Topics.Account.Root(connection.AccountId);
            if (topics.Count == 0 || topics.Any(t => t != own))
                response = ctx.Fail(ErrorType.AccessDenied, "You can only subscribe to your own account.");
            else
            {
                connection.Topics.Add(own);
                response = ctx.Ok();
            }
        }
        else if (key == RequestRouter.Key(nameof(UnsubscribeAction)))
            response = ctx.Ok();
        else
            response = router.Dispatch(command, payload, ctx);
        await store.Hub.SendAsync(connection, command, response, metadata);
        await store.FinishAsync(ctx);
    }

    private static T? Read<T>(JsonElement payload)
    {
        try
        {
            return payload.ValueKind == JsonValueKind.Object ? payload.Deserialize<T>() : default;
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
