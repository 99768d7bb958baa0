namespace TELVIBEX.Interaction.Panels;

/// <summary>
/// The Z axis controller of the program: the one made last (by the Z axis panel).
/// </summary>
public static class ZAxisControllerHost
{
    public static ZAxisController? Current { get; internal set; }
}
