/*
 * Walks every type in the given assemblies, keeps public concrete classes that implement the typed
 * or raw handler interface, and turns each into a CommandHandlerDescriptor carrying a command
 * name, request type, priority and policy. The name comes from the attribute first, then
 * options.NamingConvention, then the built-in convention when fallback is on. A type that ends up
 * with no name is dropped. Two sets shared across all assemblies make sure each type is kept once
 * and, when multiple handlers per name are disallowed, each name is used once. Results keep the
 * order in which types were scanned.
 */
using CyvaTia.Commands.CommandFlow.Core.Naming;
using System.Reflection;
using CyvaTia.Commands.CommandFlow.Attributes;
using CyvaTia.Commands.CommandFlow.Interfaces;
using CyvaTia.Commands.CommandFlow.DependencyInjection;

namespace CyvaTia.Commands.CommandFlow.Discovery;

/// <summary>
/// Scans one or more assemblies for concrete command handler types
/// and produces <see cref="CommandHandlerDescriptor"/>s.
/// </summary>
internal sealed class CommandHandlerScanner
{
    private static readonly Type RawHandlerInterface = typeof(ICommandHandler);
    private static readonly Type TypedHandlerOpenInterface = typeof(ICommandHandler<>);

    public IReadOnlyList<CommandHandlerDescriptor> Scan(
        IEnumerable<Assembly> assemblies,
        CommandFlowOptions options)
    {
        var results = new List<CommandHandlerDescriptor>();
        var registeredTypes = new HashSet<Type>();
        // Ordinal comparison on normalized names, so names that differ only in case are treated as
        // distinct.
        var registeredNames = new HashSet<string>(StringComparer.Ordinal);

        foreach (var assembly in assemblies)
        {
            Type[] allTypes;
            try{
                allTypes = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex){
                // When some types fail to load, the ones that did load are still scanned, with the
                // null entries removed.
                allTypes = ex.Types.Where(t=>t!=null).ToArray()!;
            }

            foreach (var type in allTypes)
            {
                if (!IsCandidate(type))
                {
                    continue;
                }

                // Types implementing neither handler interface get null here and are skipped.
                var kind = DetermineKind(type);
                if (kind is null)
                {
                    continue;
                }

                CommandAttribute? attr = null;
                if (options.EnableAttributeDiscovery)
                {
                    // With inherit: false, an attribute on a base class is ignored. With attribute
                    // discovery off, attr stays null, so Priority becomes 0 and Policy null.
                    attr = type.GetCustomAttribute<CommandAttribute>(inherit: false);
                }

                // Disabled handlers are skipped entirely.
                if (attr?.Disabled == true)
                {
                    continue;
                }

                var requestType = ExtractRequestType(type, kind.Value);
                var commandName = ResolveCommandName(type, attr, requestType, options);

                if (commandName is null)
                {
                    continue;
                }

                // Duplicate-name guard
                if (!options.AllowMultipleHandlersPerCommand && !registeredTypes.Contains(type) && !registeredNames.Add(commandName))
                {
                    // Reached when names must be unique and an earlier, different type already
                    // holds this name; the first handler scanned keeps it, and the exception names
                    // the later type's assembly.
                    if (options.ThrowOnDuplicateCommandNames)
                    {
                        throw new InvalidOperationException(
                            $"Duplicate command name '{commandName}' discovered in assembly " +
                            $"'{assembly.GetName().Name}'. Handler '{type.FullName}' conflicts " +
                            $"with a previously registered handler. Set " +
                            $"AllowMultipleHandlersPerCommand = true to allow multiple handlers " +
                            $"per command, or ThrowOnDuplicateCommandNames = false to skip silently.");
                    }
                    // Without throwing, the later handler is left out and is never registered.
                    continue;
                }

                // Runs after the name check; a repeated type bypasses that check and is
                // dropped here.
                if (!registeredTypes.Add(type))
                {
                    continue;
                }

                results.Add(new CommandHandlerDescriptor
                {
                    CommandName = commandName,
                    HandlerType = type,
                    Kind        = kind.Value,
                    RequestType = requestType,
                    Priority    = attr?.Priority ?? 0,
                    Policy      = attr?.Policy
                });
            }
        }

        return results;
    }

    // -------------------------------------------------------------------------

    private static bool IsCandidate(Type type)
        => type is not null
           && !type.IsAbstract
           && !type.IsInterface
           && !type.IsGenericTypeDefinition
           && (type.IsPublic || type.IsNestedPublic);

    private static CommandHandlerKind? DetermineKind(Type type)
    {
        var interfaces = type.GetInterfaces();

        var isTyped = interfaces.Any(i =>
            i.IsGenericType &&
            i.GetGenericTypeDefinition() == TypedHandlerOpenInterface);

        // Typed is checked first, so a class implementing both the generic and the raw interface
        // is classified as Typed.
        if (isTyped)
        {
            return CommandHandlerKind.Typed;
        }

        var isRaw = interfaces.Any(i => i == RawHandlerInterface);

        return isRaw ? CommandHandlerKind.Raw : null;
    }

    private static Type? ExtractRequestType(Type type, CommandHandlerKind kind)
    {
        if (kind != CommandHandlerKind.Typed)
        {
            return null;
        }

        // First cannot come up empty, because the Typed kind is assigned only when such an
        // interface exists. If a class implements it for several request types, only the one
        // GetInterfaces lists first becomes the request type.
        var typedInterface = type.GetInterfaces().First(i =>
            i.IsGenericType &&
            i.GetGenericTypeDefinition() == TypedHandlerOpenInterface);

        return typedInterface.GetGenericArguments()[0];
    }

    private static string? ResolveCommandName(
        Type handlerType,
        CommandAttribute? attr,
        Type?  requestType,
        CommandFlowOptions options)
    {
        // A name that is null, empty or whitespace counts as absent, and resolution falls through
        // to the conventions.
        if (!string.IsNullOrWhiteSpace(attr?.Name))
        {
            return CommandNameNormalizer.Normalize(attr.Name);
        }

        // Custom naming convention takes precedence over built-in conventions
        if (options.NamingConvention is not null)
        {
            // Typed handlers pass their request type to the convention, not the handler class. For
            // example, a handler of ICommandHandler<SaveFile> passes SaveFile.
            var type = requestType ?? handlerType;
            return CommandNameNormalizer.Normalize(options.NamingConvention(type));
        }

        // With no attribute name and no custom convention, turning fallback off leaves the type
        // unnamed, so Scan skips it.
        if (!options.EnableConventionFallback)
        {
            return null;
        }

        if (requestType is null)
        {
            // Raw handler: derive from the handler class name
            return CommandNameNormalizer.ToCommandName(handlerType.Name);
        }

        // Typed handler: derive from the request type name
        return CommandNameNormalizer.ToCommandName(requestType.Name);
    }
}
