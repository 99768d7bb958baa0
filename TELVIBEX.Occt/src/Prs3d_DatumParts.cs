/*
 * Datum part indices 0 to 10, with None last at 10.
 */
namespace TELVIBEX.Occt;

public enum Prs3d_DatumParts : int
{
    Origin,
    XAxis,
    YAxis,
    ZAxis,
    XArrow,
    YArrow,
    ZArrow,
    XOYAxis,
    YOZAxis,
    XOZAxis,
    None,
}
