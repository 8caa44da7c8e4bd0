using CyvaTia.Commands.CommandFlow.Discovery;
using CyvaTia.Commands.CommandFlow.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace CyvaTia.Commands.CommandFlow.DependencyInjection;

/// <summary>
/// Configuration object for <see cref="CommandFlowServiceCollectionExtensions.AddCommandFlow"/>.
/// </summary>
public sealed class CommandFlowOptions
{
    /// <summary>
    /// Assemblies that will be scanned for command handlers.
    /// </summary>
    public IList<Assembly> AssembliesToScan { get; } = new List<Assembly>();

    /// <summary>
    /// Whether the scanner should honour <see cref="Attributes.CommandAttribute"/>.
    /// Default is <c>true</c>.
    /// </summary>
    public bool EnableAttributeDiscovery { get; set; } = true;

    /// <summary>
    /// Whether the scanner falls back to name conventions when no attribute is present.
    /// Default is <c>true</c>.
    /// </summary>
    public bool EnableConventionFallback { get; set; } = true;

    /// <summary>
    /// Whether multiple handlers may share the same command name.
    /// When multiple handlers are registered for a name, they are all discovered.
    /// Default is <c>true</c>.
    /// </summary>
    public bool AllowMultipleHandlersPerCommand { get; set; } = true;

    /// <summary>Throw if two handlers resolve to the same command name during scanning.</summary>
    public bool ThrowOnDuplicateCommandNames { get; set; } = false;

    /// <summary>Lifetime used when registering discovered command handler types in DI.
    /// Use <see cref="Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton"/> for WPF.</summary>
    public ServiceLifetime HandlerLifetime { get; set; } = ServiceLifetime.Singleton;

    /// <summary>
    /// Lifetime used when registering <see cref="Core.CommandDispatcher"/> in DI.
    /// The dispatcher is added with <c>TryAdd</c>, so a dispatcher registered
    /// beforehand takes precedence.
    /// </summary>
    public ServiceLifetime DispatcherLifetime { get; set; } = ServiceLifetime.Singleton;

    /// <summary>Optional convention function that derives a command name from a type.</summary>
    public Func<Type, string>? NamingConvention { get; set; }

    /// <summary>
    /// Adds a command handler middleware to the options.
    /// </summary>
    /// <typeparam name="TMiddleware">The middleware type to add.</typeparam>
    /// <param name="enabledByDefault">Whether the middleware should be applied to all commands by default.</param>
    /// <returns>The configuration options.</returns>
    public CommandFlowOptions UseMiddleware<TMiddleware>(bool enabledByDefault = true) where TMiddleware : class, ICommandMiddleware
    {
        // No duplicate check here; calling twice with the same type adds two descriptors.
        Middlewares.Add(new MiddlewareDescriptor(typeof(TMiddleware), enabledByDefault));
        return this;
    }

    /// <summary>
    /// List of command handler middlewares to register.
    /// </summary>
    public List<MiddlewareDescriptor> Middlewares { get; } = new List<MiddlewareDescriptor>();

    /// <summary>Adds and returns an assembly for scanning.</summary>
    public CommandFlowOptions ScanAssembly(Assembly assembly)
    {
        AssembliesToScan.Add(assembly);
        return this;
    }

    /// <summary>Adds the assembly containing <typeparamref name="T"/> for scanning.</summary>
    public CommandFlowOptions ScanAssemblyContaining<T>() =>
        ScanAssembly(typeof(T).Assembly);
}

/// <summary>
/// Represents a command flow middleware configuration.
/// </summary>
public sealed class MiddlewareDescriptor
{
    /// <summary>
    /// The type of middleware.
    /// </summary>
    public Type MiddlewareType { get; }

    /// <summary>
    /// Whether the middleware is enabled by default.
    /// </summary>
    public bool EnabledByDefault { get; }

    /// <summary>
    /// Creates a new instance of <see cref="MiddlewareDescriptor"/>.
    /// </summary>
    /// <param name="middlewareType">The type of middleware.</param>
    /// <param name="enabledByDefault">Whether the middleware is enabled by default.</param>
    public MiddlewareDescriptor(Type middlewareType, bool enabledByDefault)
    {
        MiddlewareType = middlewareType;
        EnabledByDefault = enabledByDefault;
    }
}
