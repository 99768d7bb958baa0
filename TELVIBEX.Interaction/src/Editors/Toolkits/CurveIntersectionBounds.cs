/*
 * Holds an axis-aligned box taken from a shape and tests whether two such boxes lie more than a
 * tolerance apart on any axis. A default instance carries no box, and every test that involves it
 * reports "not separated".
 */
using TELVIBEX.Core;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Editors.Toolkits;

/// <summary>
/// 曲线求交前的包围盒预判：两个盒子在任一轴上相隔超过容差时，两条曲线不可能相交，
/// 可跳过代价较高的精确求交。
/// </summary>
internal readonly struct CurveIntersectionBounds
{
    /// <summary>
    /// False in a default struct, which is how "no box" is represented.
    /// </summary>
    private readonly bool _HasBox;
    private readonly double _XMin, _YMin, _ZMin, _XMax, _YMax, _ZMax;

    private CurveIntersectionBounds(double xMin, double yMin, double zMin, double xMax, double yMax, double zMax)
    {
        _HasBox = true;
        _XMin = xMin; _YMin = yMin; _ZMin = zMin;
        _XMax = xMax; _YMax = yMax; _ZMax = zMax;
    }

    /// <summary>
    /// 形状的轴对齐包围盒；形状为空或盒子为空时不带盒子，此时与任何对象都不算分离。
    /// </summary>
    public static CurveIntersectionBounds FromShape(TopoDS_Shape shape)
    {
        using var box = shape?.BoundingBox();
        // A null shape leaves box null, and a void box has no extents; both cases return the
        // box-less default.
        if (box is null || box.IsVoid()) return default;
        double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
        box.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
        return new CurveIntersectionBounds(xMin, yMin, zMin, xMax, yMax, zMax);
    }

    /// <summary>
    /// 两个盒子在某一轴上的间距大于 tolerance 时为 true。缺少盒子的一方无法判定，返回 false，
    /// 由精确求交决定。
    /// </summary>
    public bool IsSeparatedFrom(CurveIntersectionBounds other, double tolerance)
    {
        if (!_HasBox || !other._HasBox) return false;
        // Boxes that touch or overlap within tolerance are not separated. Example on X with [0,1]
        // and [1.05,2]: with tolerance 0.1, 1.05 > 1.1 is false, so X does not separate them; with
        // tolerance 0.01, 1.05 > 1.01 is true, so they are separated.
        return _XMin > other._XMax + tolerance || other._XMin > _XMax + tolerance
            || _YMin > other._YMax + tolerance || other._YMin > _YMax + tolerance
            || _ZMin > other._ZMax + tolerance || other._ZMin > _ZMax + tolerance;
    }
}
