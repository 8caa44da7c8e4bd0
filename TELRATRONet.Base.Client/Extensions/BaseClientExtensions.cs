using CyvaTia.Commands.CommandFlow.DependencyInjection;
using CyvaTia.Commands.CommandFlow.Middlewares.Defaults;
using CyvaTia.Commands.CommandMessages.Encoders;
using CyvaTia.Commands.CommandMessages.Interfaces;
using CyvaTia.Commands.CommandMessages.Parsers;
using CyvaTia.Networking.WebSocketClient;
using CyvaTia.Networking.WebSocketClient.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TELRATRONet.Base.Client.Interfaces;
using TELRATRONet.Base.Client.Services;

namespace TELRATRONet.Base.Client.Extensions;

public static class BaseClientExtensions
{
    /// <summary>
    /// Registers the transport pieces and the library's own IConnectionService; registrations the
    /// app made earlier win. The CommandDispatcher comes from AddCommandFlow.
    /// </summary>
    public static IServiceCollection AddD4RKNetBaseClient(this IServiceCollection services)
    {
        services.TryAddSingleton<IWebSocketClient, WebSocketClient>();
        services.TryAddSingleton<ICommandMessageParser, JsonCommandMessageParser>();
        services.TryAddSingleton<ICommandMessageEncoder, JsonCommandMessageEncoder>();
        services.TryAddSingleton<IConnectionService, ConnectionService>();
        return services;
    }

    /// <summary>
    /// Scans this library and runs every pushed message's handlers behind the exception middleware,
    /// so one failing handler does not keep the others from running.
    /// </summary>
    public static CommandFlowOptions UseD4RKNetClient(this CommandFlowOptions options)
    {
        options.ScanAssembly(typeof(ConnectionService).Assembly);
        if (!options.Middlewares.Any(m => m.MiddlewareType == typeof(ExceptionHandlingMiddleware)))
            options.UseMiddleware<ExceptionHandlingMiddleware>();
        return options;
    }
}
