namespace TELVIBEX.Occt;

public enum TopAbs_State : int
{
    INSIDE,
    OUTSIDE,
    ON,
    /// <summary>
    /// UNKNOWN is 3; default(TopAbs_State) is INSIDE, not UNKNOWN.
    /// </summary>
    UNKNOWN,

    // The same values under the kernel's prefixed names, which callers also use.
    TopAbs_IN = INSIDE,
    TopAbs_OUT = OUTSIDE,
    TopAbs_ON = ON,
    TopAbs_UNKNOWN = UNKNOWN,
}
