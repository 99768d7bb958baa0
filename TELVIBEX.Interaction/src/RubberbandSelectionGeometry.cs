/*
 * Turns a rubberband pointer trace into a preview polyline and, when possible, a simple polygon.
 * The preview only drops consecutive duplicate points. The polygon path also drops a closing
 * repeat and points lying between their neighbours on a line. It then rejects traces with fewer
 * than three points, repeated vertices, zero area or crossing edges. The geometry uses decimal, so
 * products of int coordinates cannot overflow.
 */
namespace TELVIBEX.Interaction;

internal static class RubberbandSelectionGeometry
{
    public static List<(int X, int Y)> CreatePreviewPolyline(IReadOnlyList<(int X, int Y)>? points)
    {
        var preview = new List<(int X, int Y)>(points?.Count ?? 0);
        if (points is null)
            return preview;

        foreach (var point in points)
        {
            // Only adjacent repeats are dropped, so (1,1),(1,1),(2,2),(1,1) becomes
            // (1,1),(2,2),(1,1).
            if (preview.Count != 0 && preview[^1] == point)
                continue;
            preview.Add(point);
        }
        return preview;
    }

    public static bool TryCreateSafePolygon(
        IReadOnlyList<(int X, int Y)>? points,
        out List<(int X, int Y)> polygon)
    {
        polygon = CreatePreviewPolyline(points);
        // A trace that ends where it started would otherwise list its first point twice and fail
        // the uniqueness check below.
        if (polygon.Count > 1 && polygon[^1] == polygon[0])
            polygon.RemoveAt(polygon.Count - 1);

        _RemoveRedundantCollinearPoints(polygon);
        if (polygon.Count < 3)
            return false;

        var unique = new HashSet<(int X, int Y)>();
        foreach (var point in polygon)
        {
            // A vertex revisited out of sequence means the outline touches itself, so the polygon
            // is rejected.
            if (!unique.Add(point))
                return false;
        }

        // Zero area, for example every remaining point on one line, is rejected.
        if (_SignedAreaTwice(polygon) == 0m)
            return false;

        return !_HasSelfIntersection(polygon);
    }

    static void _RemoveRedundantCollinearPoints(List<(int X, int Y)> polygon)
    {
        bool changed;
        do
        {
            changed = false;
            if (polygon.Count < 3)
                return;

            for (int i = 0; i < polygon.Count; i++)
            {
                var previous = polygon[(i + polygon.Count - 1) % polygon.Count];
                var current = polygon[i];
                var next = polygon[(i + 1) % polygon.Count];
                // A point is removed only when it lies on the segment between its neighbours, such
                // as (1,0) between (0,0) and (2,0). A collinear spike that reverses direction is
                // kept. The scan restarts after each removal, so the new neighbours are checked
                // again.
                if (_Orientation(previous, current, next) == 0m && _IsBetween(previous, current, next))
                {
                    polygon.RemoveAt(i);
                    changed = true;
                    break;
                }
            }
        }
        while (changed);
    }

    static decimal _SignedAreaTwice(IReadOnlyList<(int X, int Y)> polygon)
    {
        var area = 0m;
        for (int i = 0; i < polygon.Count; i++)
        {
            var current = polygon[i];
            var next = polygon[(i + 1) % polygon.Count];
            area += (decimal)current.X * next.Y - (decimal)next.X * current.Y;
        }
        return area;
    }

    static bool _HasSelfIntersection(IReadOnlyList<(int X, int Y)> polygon)
    {
        for (int i = 0; i < polygon.Count; i++)
        {
            var firstEnd = (i + 1) % polygon.Count;
            for (int j = i + 1; j < polygon.Count; j++)
            {
                var secondEnd = (j + 1) % polygon.Count;
                // Edges that share an endpoint always touch, so adjacent pairs are skipped,
                // including the last edge paired with the first.
                if (i == secondEnd || firstEnd == j)
                    continue;
                if (_SegmentsIntersect(polygon[i], polygon[firstEnd], polygon[j], polygon[secondEnd]))
                    return true;
            }
        }
        return false;
    }

    static bool _SegmentsIntersect(
        (int X, int Y) a,
        (int X, int Y) b,
        (int X, int Y) c,
        (int X, int Y) d)
    {
        var o1 = _Orientation(a, b, c);
        var o2 = _Orientation(a, b, d);
        var o3 = _Orientation(c, d, a);
        var o4 = _Orientation(c, d, b);

        // Proper crossing: each segment's endpoints lie strictly on opposite sides of the other
        // segment.
        if (_OppositeSigns(o1, o2) && _OppositeSigns(o3, o4))
            return true;
        // Touching and overlapping cases: an endpoint that lies on the other segment counts as an
        // intersection.
        if (o1 == 0m && _IsBetween(a, c, b)) return true;
        if (o2 == 0m && _IsBetween(a, d, b)) return true;
        if (o3 == 0m && _IsBetween(c, a, d)) return true;
        return o4 == 0m && _IsBetween(c, b, d);
    }

    static decimal _Orientation((int X, int Y) a, (int X, int Y) b, (int X, int Y) point)
        => ((decimal)b.X - a.X) * (point.Y - a.Y) -
           ((decimal)b.Y - a.Y) * (point.X - a.X);

    static bool _OppositeSigns(decimal left, decimal right)
        => left > 0m && right < 0m || left < 0m && right > 0m;

    /// <summary>
    /// Bounding-box test, which is meaningful only once the point is known to be collinear with
    /// start and end.
    /// </summary>
    static bool _IsBetween((int X, int Y) start, (int X, int Y) point, (int X, int Y) end)
        => point.X >= Math.Min(start.X, end.X) && point.X <= Math.Max(start.X, end.X) &&
           point.Y >= Math.Min(start.Y, end.Y) && point.Y <= Math.Max(start.Y, end.Y);
}
