/*
 * Axis flags are X=1, Y=2 and Z=4, and the combined members OR them together, so XYZAxes is 7.
 */
namespace TELVIBEX.Occt;

public enum Prs3d_DatumAxes : int
{
    XAxis = 0x01,
    YAxis = 0x02,
    ZAxis = 0x04,
    XYAxes = XAxis | YAxis,
    YZAxes = YAxis | ZAxis,
    XZAxes = XAxis | ZAxis,
    XYZAxes = XAxis | YAxis | ZAxis,

    /// <summary>
    /// Aliases of the plural combination members.
    /// </summary>
    XYAxis = XYAxes,
    YZAxis = YZAxes,
    XZAxis = XZAxes,
    XYZAxis = XYZAxes,
}
