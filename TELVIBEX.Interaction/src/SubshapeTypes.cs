namespace TELVIBEX.Interaction;

/// <summary>
/// The kinds of subshape a visual can be activated for, and a subshape selection can pick.
/// </summary>
[Flags]
public enum SubshapeTypes
{
    None = 0,
    Vertex = 1 << 0,
    Edge = 1 << 1,
    Wire = 1 << 2,
    Face = 1 << 3,
    All = Vertex | Edge | Wire | Face
}
