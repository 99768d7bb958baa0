namespace TELVIBEX.Occt;

public enum TopAbs_Orientation : int
{
    /// <summary>
    /// FORWARD is 0 and therefore the default orientation.
    /// </summary>
    FORWARD,
    REVERSED,
    INTERNAL,
    EXTERNAL,
}
