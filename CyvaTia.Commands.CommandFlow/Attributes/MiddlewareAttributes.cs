/*
 * These class attributes let a handler type opt out of or into specific middleware types. The
 * dispatcher copies the Skip and Require types into a registration's sets when it registers a
 * handler descriptor.
 */
namespace CyvaTia.Commands.CommandFlow.Attributes;

/// <summary>
/// AllowMultiple lets one handler list several middleware types, one attribute each.
/// </summary>
[AttributeUsage(
    AttributeTargets.Class,
    AllowMultiple = true,
    Inherited = false)]
public sealed class SkipMiddlewareAttribute : Attribute
{
    public Type MiddlewareType { get; }

    public SkipMiddlewareAttribute(Type middlewareType)
    {
        MiddlewareType = middlewareType;
    }
}

[AttributeUsage(
    AttributeTargets.Class,
    AllowMultiple = true,
    Inherited = false)]
public sealed class RequireMiddlewareAttribute : Attribute
{
    public Type MiddlewareType { get; }

    public RequireMiddlewareAttribute(Type middlewareType)
    {
        MiddlewareType = middlewareType;
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class GlobalMiddlewareAttribute : Attribute { }
