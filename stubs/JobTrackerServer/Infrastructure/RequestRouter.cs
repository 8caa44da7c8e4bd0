using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JobTracker.Server;

/// <summary>Maps WebSocket command names to request handlers.</summary>
public sealed partial class RequestRouter
{
    private readonly Dictionary<string, Func<JsonElement, RequestContext, CommandResponse>> _handlers = [];

    public void On<TRequest, TResponse>(Func<TRequest, RequestContext, TResponse> handler)
        where TRequest : IRequestCommand<TResponse> where TResponse : CommandResponse
    {
        if (_handlers.ContainsKey(Key(typeof(TRequest).Name)))
            throw new InvalidOperationException($"{typeof(TRequest).Name} has two handlers.");
        _handlers[Key(typeof(TRequest).Name)] = (payload, ctx) =>
        {
            TRequest? request;
            try
            {
                request = payload.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                    ? Activator.CreateInstance<TRequest>()
                    : payload.Deserialize<TRequest>();
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
            {
                return ctx.Fail(ErrorType.Validation, "The request could not be read.");
            }
            if (request is null) return ctx.Fail(ErrorType.Validation, "The request could not be read.");
            return handler(request, ctx);
        };
    }

    public bool Knows(string command) => _handlers.ContainsKey(Key(command));

    /// <summary>Runs the handler for <paramref name="command"/> under the store lock.</summary>
    public CommandResponse Dispatch(string command, JsonElement payload, RequestContext ctx)
    {
        if (!_handlers.TryGetValue(Key(command), out var handler))
            return ctx.Fail(ErrorType.Validation, "Unknown command");
        lock (ctx.Store.Sync)
        {
            try
            {
                return handler(payload, ctx);
            }
            catch (Exception ex)
            {
                ctx.Pushes.Clear();
                Console.Error.WriteLine($"{command} failed: {ex}");
                return ctx.Fail(ErrorType.InternalError, "The server could not complete the request.");
            }
        }
    }

    /// <summary>GET_JOBS_REQUEST, GetJobsRequest and get_jobs_request all give the same key.</summary>
    public static string Key(string name) => name.Replace("_", string.Empty).Trim().ToUpperInvariant();

    /// <summary>UPPER_SNAKE wire name of a type name (GetJobsRequest -> GET_JOBS_REQUEST).</summary>
    public static string WireName(string typeName) => string.Join('_', WordBreak().Split(typeName)).ToUpperInvariant();

    [GeneratedRegex("(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])")]
    private static partial Regex WordBreak();

    /// <summary>Calls every static Map(RequestRouter) in this assembly.</summary>
    internal void MapAreas()
    {
        foreach (var method in AreaMethods("Map", typeof(RequestRouter))) method.Invoke(null, [this]);
        var missing = typeof(JobTracker.Shared.Networking.Topics).Assembly.GetTypes()
            .Where(t => t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequestCommand<>)))
            .Where(t => !Knows(t.Name)).Select(t => t.Name).Order().ToList();
        if (missing.Count > 0) Console.Error.WriteLine($"warning: no handler for {string.Join(", ", missing)}");
    }

    internal static IEnumerable<MethodInfo> AreaMethods(string name, Type parameter) =>
        typeof(RequestRouter).Assembly.GetTypes()
            .Where(t => t is { IsAbstract: true, IsSealed: true, IsClass: true })
            .Select(t => t.GetMethod(name, BindingFlags.Public | BindingFlags.Static, [parameter]))
            .Where(m => m is not null)!;
}
