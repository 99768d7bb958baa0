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

    // The same values under the kernel's prefixed names, which callers also use.
    TopAbs_FORWARD = FORWARD,
    TopAbs_REVERSED = REVERSED,
    TopAbs_INTERNAL = INTERNAL,
    TopAbs_EXTERNAL = EXTERNAL,
}
