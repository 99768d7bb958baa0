namespace TELVIBEX.Common;

/// <summary>
/// Marks a static, parameterless method that registers its type (an editor, a tool) when the
/// application scans an assembly for registrations.
/// </summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
public sealed class AutoRegisterAttribute : Attribute
{
}
