namespace TELVIBEX.Interaction;

/// <summary>Names the command that a static command method carries out.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string name) => Name = name;

    public string Name { get; }
}
