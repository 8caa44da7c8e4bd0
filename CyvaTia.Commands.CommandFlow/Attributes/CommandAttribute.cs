/*
 * Marks a class as a command with a name, an integer priority, a disabled flag and an optional
 * policy string.
 */
namespace CyvaTia.Commands.CommandFlow.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class CommandAttribute : Attribute
{
    public string Name { get; }
    public int Priority { get; init; }
    public bool Disabled { get; init; }
    public string? Policy { get; init; }

    /// <summary>
    /// Leaves Name null.
    /// </summary>
    public CommandAttribute() {}
    public CommandAttribute(string name) => Name = name;
}
