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
}
