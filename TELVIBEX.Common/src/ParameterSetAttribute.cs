namespace TELVIBEX.Common;

/// <summary>
/// Marks a <see cref="ParameterSet"/> class, a group of application settings shown together on
/// the options pages.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ParameterSetAttribute : Attribute
{
}
