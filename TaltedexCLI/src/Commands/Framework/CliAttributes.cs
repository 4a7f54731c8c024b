namespace TaltedexCLI.Commands.Framework;

/// <summary>
/// Marks a class whose [CliCommand] methods become the commands of one branch named <paramref name="name"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CliGroupAttribute(string name) : Attribute
{
    public string Name { get; } = name;
    public string? Description { get; set; }
    public int Order { get; set; }
}

/// <summary>
/// Marks a method of a [CliGroup] class as a command; the method returns the exit code.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class CliCommandAttribute(string name, string description) : Attribute
{
    public string Name { get; } = name;
    public string Description { get; } = description;
}

/// <summary>
/// Describes the positional argument that fills the method parameter at <paramref name="index"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CliArgumentAttribute(int index, string name, string description) : Attribute
{
    public int Index { get; } = index;
    public string Name { get; } = name;
    public string Description { get; } = description;
}
