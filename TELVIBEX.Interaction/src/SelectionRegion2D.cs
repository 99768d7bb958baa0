/*
 * Holds a screen-space polygon and answers three queries against it: whether it contains a point,
 * contains a segment, or touches a segment. All tests use a 1e-9 tolerance. The constructor
 * converts the integer pixel points to doubles once and caches the bounding box. Contains is the
 * base test, and the two segment tests build on it plus the edge-intersection helpers. Each loop
 * pairs the last vertex with the first, so the polygon is always closed.
 */
using System.Linq;

namespace TELVIBEX.Interaction;

/// <summary>
/// 框选用的屏幕空间多边形，兼容旧矩形和新的自由拖拽区域。
/// </summary>
internal sealed class SelectionRegion2D
{
    private readonly (double X, double Y)[] _Points;

    public SelectionRegion2D(System.Collections.Generic.IEnumerable<(int X, int Y)> points)
    {
        _Points = points.Select(point => ((double)point.X, (double)point.Y)).ToArray();
        // Enumerable.Min and Max throw on an empty sequence, so empty input gets a degenerate box
        // at the origin instead.
        if (_Points.Length == 0)
        {
            MinX = MinY = MaxX = MaxY = 0;
            return;
        }

        MinX = _Points.Min(point => point.X);
        MinY = _Points.Min(point => point.Y);
        MaxX = _Points.Max(point => point.X);
        MaxY = _Points.Max(point => point.Y);
    }

    public System.Collections.Generic.IReadOnlyList<(double X, double Y)> Points => _Points;
    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }

    public bool Contains(double x, double y)
    {
        // Fewer than three vertices enclose no area, so every point is outside.
        if (_Points.Length < 3)
        {
            return false;
        }

        // Boundary pass first: a point collinear with an edge and inside that edge's box lies on
        // it and counts as inside, which the ray test alone could count either way.
        for (int i = 0, previous = _Points.Length - 1; i < _Points.Length; previous = i++)
        {
            var start = _Points[previous];
            var end = _Points[i];
            if (System.Math.Abs(_Cross(start.X, start.Y, end.X, end.Y, x, y)) <= 1e-9 &&
                _OnSegment(start.X, start.Y, end.X, end.Y, x, y))
            {
                return true;
            }
        }

        // Even-odd ray cast toward +X: each edge straddling y flips the result when its crossing
        // x2 lies right of x. For the square (0,0),(10,0),(10,10),(0,10) and the point (5,5), the
        // edge at x2=10 flips the result and the edge at x2=0 does not, so the point is inside.
        bool inside = false;
        for (int i = 0, previous = _Points.Length - 1; i < _Points.Length; previous = i++)
        {
            var start = _Points[previous];
            var end = _Points[i];
            // The strict comparison skips horizontal edges and counts a shared vertex once. It
            // also guarantees that end.Y differs from start.Y in the division below.
            if ((start.Y > y) == (end.Y > y))
            {
                continue;
            }

            double x2 = start.X + ((y - start.Y) * (end.X - start.X) / (end.Y - start.Y));
            if (x < x2)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    public bool ContainsSegment(double ax, double ay, double bx, double by)
    {
        // Both endpoints must be inside or on the boundary, and the segment must then cross no
        // edge. This keeps out segments that leave and re-enter through a concave notch.
        if (!Contains(ax, ay) || !Contains(bx, by))
        {
            return false;
        }

        for (int i = 0, previous = _Points.Length - 1; i < _Points.Length; previous = i++)
        {
            var start = _Points[previous];
            var end = _Points[i];
            if (_SegmentsProperlyIntersect(ax, ay, bx, by, start.X, start.Y, end.X, end.Y))
            {
                return false;
            }
        }

        return true;
    }

    public bool IntersectsSegment(double ax, double ay, double bx, double by)
    {
        if (_Points.Length < 3)
        {
            return false;
        }

        // An endpoint inside or on the boundary already counts as a touch; otherwise any edge
        // crossing or contact does.
        if (Contains(ax, ay) || Contains(bx, by))
        {
            return true;
        }

        for (int i = 0, previous = _Points.Length - 1; i < _Points.Length; previous = i++)
        {
            var start = _Points[previous];
            var end = _Points[i];
            if (_SegmentsIntersect(ax, ay, bx, by, start.X, start.Y, end.X, end.Y))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Unlike _SegmentsProperlyIntersect, this also reports touching and collinear overlap, where
    /// an endpoint lies on the other segment.
    /// </summary>
    private static bool _SegmentsIntersect(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        double cross1 = _Cross(ax, ay, bx, by, cx, cy);
        double cross2 = _Cross(ax, ay, bx, by, dx, dy);
        double cross3 = _Cross(cx, cy, dx, dy, ax, ay);
        double cross4 = _Cross(cx, cy, dx, dy, bx, by);

        if (((cross1 > 1e-9 && cross2 < -1e-9) || (cross1 < -1e-9 && cross2 > 1e-9)) &&
            ((cross3 > 1e-9 && cross4 < -1e-9) || (cross3 < -1e-9 && cross4 > 1e-9)))
        {
            return true;
        }

        return (System.Math.Abs(cross1) <= 1e-9 && _OnSegment(ax, ay, bx, by, cx, cy)) ||
               (System.Math.Abs(cross2) <= 1e-9 && _OnSegment(ax, ay, bx, by, dx, dy)) ||
               (System.Math.Abs(cross3) <= 1e-9 && _OnSegment(cx, cy, dx, dy, ax, ay)) ||
               (System.Math.Abs(cross4) <= 1e-9 && _OnSegment(cx, cy, dx, dy, bx, by));
    }

    /// <summary>
    /// Only strict crossings count here. A segment running along a region edge, or ending on one,
    /// does not break containment.
    /// </summary>
    private static bool _SegmentsProperlyIntersect(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        double cross1 = _Cross(ax, ay, bx, by, cx, cy);
        double cross2 = _Cross(ax, ay, bx, by, dx, dy);
        double cross3 = _Cross(cx, cy, dx, dy, ax, ay);
        double cross4 = _Cross(cx, cy, dx, dy, bx, by);
        return ((cross1 > 1e-9 && cross2 < -1e-9) || (cross1 < -1e-9 && cross2 > 1e-9)) &&
               ((cross3 > 1e-9 && cross4 < -1e-9) || (cross3 < -1e-9 && cross4 > 1e-9));
    }

    /// <summary>
    /// Twice the signed area of triangle a, b, p: its sign gives the side of line a→b that p is on,
    /// and zero means collinear. For a=(0,0), b=(10,0), p=(5,3): 10·3 − 0·5 = 30.
    /// </summary>
    private static double _Cross(double ax, double ay, double bx, double by, double px, double py) =>
        (bx - ax) * (py - ay) - (by - ay) * (px - ax);

    /// <summary>
    /// This is only a box check; callers pair it with a near-zero _Cross, so together the two mean
    /// p lies on segment ab.
    /// </summary>
    private static bool _OnSegment(double ax, double ay, double bx, double by, double px, double py) =>
        px >= System.Math.Min(ax, bx) - 1e-9 &&
        px <= System.Math.Max(ax, bx) + 1e-9 &&
        py >= System.Math.Min(ay, by) - 1e-9 &&
        py <= System.Math.Max(ay, by) + 1e-9;
}
