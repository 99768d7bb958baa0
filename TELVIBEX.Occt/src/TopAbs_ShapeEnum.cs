namespace TELVIBEX.Occt;

public enum TopAbs_ShapeEnum : int
{
    /// <summary>
    /// Values run from COMPOUND 0 down to VERTEX 7; SHAPE is 8.
    /// </summary>
    COMPOUND,
    COMPSOLID,
    SOLID,
    SHELL,
    FACE,
    WIRE,
    EDGE,
    VERTEX,
    SHAPE,

    // The same values under the kernel's prefixed names, which callers also use.
    TopAbs_COMPOUND = COMPOUND,
    TopAbs_COMPSOLID = COMPSOLID,
    TopAbs_SOLID = SOLID,
    TopAbs_SHELL = SHELL,
    TopAbs_FACE = FACE,
    TopAbs_WIRE = WIRE,
    TopAbs_EDGE = EDGE,
    TopAbs_VERTEX = VERTEX,
    TopAbs_SHAPE = SHAPE,
}
