/*
 * Supports point picking and area measurement for 2D shapes in display coordinates. HitTest
 * handles only shapes that provide display geometry. It tests CodeBase shapes against their
 * bounding rectangle. For other shapes it checks closeness to polyline segments first, then
 * whether the point lies inside closed polylines, then closeness to individual display points.
 * BoundingArea returns the bounds area, or double.MaxValue when bounds are missing or invalid, so
 * unmeasurable shapes compare as largest.
 */
namespace TELVIBEX.Interaction;

internal static class SelectionGeometry2D
{
    /// <summary>
    /// This is a squared distance, equal to a linear distance of 1e-8. It serves both as the floor
    /// for the hit tolerance and as the gap allowed when deciding whether a polyline is closed.
    /// </summary>
    private const double CloseToleranceSquared = 1e-16;

    public static bool HitTest(TELVIBEX.Core.Shapes.Shape shape,
        double x,
        double y,
        double tolerance)
    {
        if (shape is not TELVIBEX.Core.Shapes.IDisplay2DProvider provider)
            return false;

        if (shape is TELVIBEX.Core.Shapes.Primitives.CodeBase)
        {
            var bounds = provider.GetDisplayBounds();
            return bounds.IsValid
                && x >= bounds.XMin && x <= bounds.XMax
                && y >= bounds.YMin && y <= bounds.YMax;
        }

        // Hit tests compare squared distances, so no square root is needed. A tolerance of 0.5
        // becomes 0.25, and a zero tolerance is raised to 1e-16 so a point exactly on a segment
        // still hits.
        double safeTolerance = Math.Max(tolerance * tolerance, CloseToleranceSquared);
        var polylines = provider.GetDisplayPolylines();
        bool insideClosed = false;

        if (polylines is not null)
        {
            foreach (var curve in polylines)
            {
                if (curve is null || curve.Length < 2)
                    continue;

                for (int i = 0; i + 1 < curve.Length; i++)
                {
                    if (_DistanceToSegmentSquared(x, y, curve[i], curve[i + 1]) <= safeTolerance)
                        return true;
                }

                // The flag toggles rather than being set. A point inside both loops of a ring
                // (outer and hole) ends up outside, which gives even-odd filling. A hit on a
                // segment has already returned before this check.
                if (_IsClosed(curve) && _PointInPolygon(curve, x, y))
                    insideClosed = !insideClosed;
            }
        }

        if (insideClosed)
            return true;

        // Loose display points are checked only after every polyline has missed.
        if (shape is TELVIBEX.Core.Shapes.IDisplayPoint2DProvider pointProvider
            && pointProvider.GetDisplayPoints() is { } points)
        {
            foreach (var point in points)
            {
                double dx = x - point.X;
                double dy = y - point.Y;
                if (dx * dx + dy * dy <= safeTolerance)
                    return true;
            }
        }

        return false;
    }

    public static double BoundingArea(TELVIBEX.Core.Shapes.Shape shape)
    {
        if (shape is not TELVIBEX.Core.Shapes.IDisplay2DProvider provider)
            return double.MaxValue;

        var bounds = provider.GetDisplayBounds();
        return bounds.IsValid
            ? bounds.Width * bounds.Height
            : double.MaxValue;
    }

    private static bool _IsClosed(System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d> polyline)
    {
        // Fewer than three points cannot enclose any area.
        if (polyline.Count < 3)
            return false;

        double dx = polyline[0].X - polyline[^1].X;
        double dy = polyline[0].Y - polyline[^1].Y;
        return dx * dx + dy * dy <= CloseToleranceSquared;
    }

    private static bool _PointInPolygon(System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d> polygon,
        double x,
        double y)
    {
        bool inside = false;
        // Casts a ray toward +x and counts the edges it crosses. Because j trails i, the closing
        // edge from the last point to the first is tested too. The division is safe because
        // straddling edges always have different Y values. For the square (0,0),(2,0),(2,2),(0,2)
        // and the point (1,1), crossings fall at x=2 and x=0, and only 2 exceeds 1, so the point
        // is inside.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            if ((pi.Y > y) != (pj.Y > y))
            {
                double crossingX = pi.X + (y - pi.Y) * (pj.X - pi.X) / (pj.Y - pi.Y);
                if (x < crossingX)
                    inside = !inside;
            }
        }

        return inside;
    }

    private static double _DistanceToSegmentSquared(double x,
        double y,
        TELVIBEX.Occt.Pnt2d a,
        TELVIBEX.Occt.Pnt2d b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double lengthSquared = dx * dx + dy * dy;
        // Projects the point onto the segment and clamps t to [0,1] so the nearest point stays on
        // the segment. A degenerate segment uses endpoint a. For a=(0,0), b=(4,0) and the point
        // (5,3), t=20/16=1.25 is clamped to 1, so the nearest point is (4,0) and the result is
        // 1+9=10.
        double t = lengthSquared <= 1e-18
            ? 0
            : Math.Clamp(((x - a.X) * dx + (y - a.Y) * dy) / lengthSquared, 0, 1);
        double px = a.X + t * dx;
        double py = a.Y + t * dy;
        double qx = x - px;
        double qy = y - py;
        return qx * qx + qy * qy;
    }
}
