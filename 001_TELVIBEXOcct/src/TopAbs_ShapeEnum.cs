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
}
