using CyvaTia.Commands.CommandFlow.Attributes;
using CyvaTia.Commands.CommandFlow.Core;
using CyvaTia.Commands.CommandFlow.Discovery;
using CyvaTia.Commands.CommandFlow.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace CyvaTia.Commands.CommandFlow.DependencyInjection;

/// <summary>
/// Extension methods for <see cref="IServiceCollection"/>.
/// </summary>
public static class CommandFlowServiceCollectionExtensions
{
    /// <summary>
    /// Adds all CommandFlow services to the DI container and scans the configured
    /// assemblies for command handlers.
    /// </summary>
    public static IServiceCollection AddCommandFlow(
        this IServiceCollection services,
        Action<CommandFlowOptions>? configure = null)
    {
        var options = new CommandFlowOptions();
        configure?.Invoke(options);

        var middlewareType = typeof(ICommandMiddleware);

        // Scan assemblies for middleware types; [GlobalMiddleware] marks them enabled by default
        foreach (var assembly in options.AssembliesToScan)
        {
            System.Type[] allTypes;
            try
            {
                allTypes = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                allTypes = ex.Types.Where(t => t != null).ToArray()!;
            }

            foreach (var type in allTypes)
            {
                if (type == null || type.IsAbstract || type.IsInterface || type.IsGenericTypeDefinition || (!type.IsPublic && !type.IsNestedPublic))
                    continue;

                // Middleware added explicitly via UseMiddleware keeps its own enabledByDefault;
                // scanning only adds types not already listed.
                if (middlewareType.IsAssignableFrom(type))
                {
                    // Prevent duplicates in options.Middlewares
                    if (options.Middlewares.Any(m => m.MiddlewareType == type))
                        continue;

                    var isGlobal = type.GetCustomAttribute<GlobalMiddlewareAttribute>(inherit: false) != null;

                    options.Middlewares.Add(new MiddlewareDescriptor(type, isGlobal));
                }
            }
        }

        // Register options as singleton so the dispatcher can reference them.
        services.AddSingleton(options);

        // Register all discovered middleware types in DI
        foreach (var middleware in options.Middlewares)
        {
            // TryAdd keeps a registration the host made earlier for the same middleware type.
            services.TryAddTransient(middleware.MiddlewareType);
        }

        // Discover handlers and register their descriptor singletons.
        var scanner = new CommandHandlerScanner();
        var descriptors = scanner.Scan(options.AssembliesToScan, options);

        foreach (var descriptor in descriptors)
        {
            // One descriptor singleton per handler, resolved together as IEnumerable by the
            // dispatcher.
            services.AddSingleton(descriptor);
        }

        // Also register each unique handler type so DI can construct them.
        var registered = new HashSet<System.Type>();
        foreach (var descriptor in descriptors)
        {
            // A handler type is added to DI once even if it appears in several descriptors.
            if (registered.Add(descriptor.HandlerType))
            {
                // Plain Add, so handler registrations made earlier by the host are not replaced
                // but supplemented.
                services.Add(new ServiceDescriptor(
                    descriptor.HandlerType,
                    descriptor.HandlerType,
                    options.HandlerLifetime));
            }
        }

        // Register the dispatcher with the discovered handler descriptors.
        services.TryAdd(new ServiceDescriptor(
            typeof(CommandDispatcher),
            sp => new CommandDispatcher(
                sp.GetRequiredService<IEnumerable<CommandHandlerDescriptor>>(),
                sp,
                sp.GetService<ILogger<CommandDispatcher>>()),
            options.DispatcherLifetime));

        return services;
    }
}
