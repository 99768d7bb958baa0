/*
 * Decides whether a body's 2D display geometry is hit by a screen selection region.
 * _GetScreenPolylines maps the provider's geometry through the body transformation and the
 * viewport into screen-pixel polylines. When includeTouched is false, HitTest requires every point
 * and segment to lie inside the region. When it is true, any point, segment or enclosure that
 * touches the region is enough. A body with no projected geometry is never hit.
 */
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

internal static class SelectionRegionHitTester2D
{
    public static bool HitTest(Body body, IDisplay2DProvider provider, ViewportController viewportController, SelectionRegion2D region, bool includeTouched)
    {
        var polylines = _GetScreenPolylines(body, provider, viewportController);
        if (polylines.Count == 0)
        {
            return false;
        }

        // Window rule: a single vertex or segment outside the region rejects the whole body.
        // One-point polylines are tested by their vertex alone.
        if (!includeTouched)
        {
            foreach (var polyline in polylines)
            {
                if (polyline.Any(point => !region.Contains(point.X, point.Y)))
                {
                    return false;
                }

                for (int i = 0; i + 1 < polyline.Count; i++)
                {
                    if (!region.ContainsSegment(polyline[i].X, polyline[i].Y, polyline[i + 1].X, polyline[i + 1].Y))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        // Crossing rule: the first vertex inside the region or segment touching it decides.
        foreach (var polyline in polylines)
        {
            foreach (var point in polyline)
            {
                if (region.Contains(point.X, point.Y))
                {
                    return true;
                }
            }

            for (int i = 0; i + 1 < polyline.Count; i++)
            {
                if (region.IntersectsSegment(polyline[i].X, polyline[i].Y, polyline[i + 1].X, polyline[i + 1].Y))
                {
                    return true;
                }
            }
        }

        // 选区完全落在闭合目标内部时也视为触及。
        foreach (var regionPoint in region.Points)
        {
            // Even-odd count over all closed outlines, so a region vertex inside two nested closed
            // polylines flips twice and does not count.
            bool inside = false;
            foreach (var polyline in polylines)
            {
                if (!_IsClosed(polyline))
                {
                    continue;
                }

                if (_PointInPolygon(polyline, regionPoint.X, regionPoint.Y))
                {
                    inside = !inside;
                }
            }

            if (inside)
            {
                return true;
            }
        }

        return false;
    }

    private static System.Collections.Generic.List<System.Collections.Generic.List<(double X, double Y)>> _GetScreenPolylines(
        Body body,
        IDisplay2DProvider provider,
        ViewportController viewportController)
    {
        var result = new System.Collections.Generic.List<System.Collections.Generic.List<(double X, double Y)>>();
        var transformation = body.GetTransformation();

        // CodeBase shapes are tested as the rectangle of the provider's display bounds, ignoring
        // its polylines. The fifth point repeats the first so that _IsClosed treats the rectangle
        // as closed. Invalid bounds yield no geometry and hence no hit.
        if (body.Shape is TELVIBEX.Core.Shapes.Primitives.CodeBase)
        {
            var bounds = provider.GetDisplayBounds();
            if (!bounds.IsValid)
            {
                return result;
            }

            _AddProjectedPolyline(result, new[]
            {
                new Pnt2d(bounds.XMin, bounds.YMin),
                new Pnt2d(bounds.XMax, bounds.YMin),
                new Pnt2d(bounds.XMax, bounds.YMax),
                new Pnt2d(bounds.XMin, bounds.YMax),
                new Pnt2d(bounds.XMin, bounds.YMin)
            }, transformation, viewportController);
            return result;
        }

        var polylines = provider.GetDisplayPolylines();
        if (polylines != null)
        {
            foreach (var polyline in polylines)
            {
                _AddProjectedPolyline(result, polyline, transformation, viewportController);
            }
        }

        // Points are only a fallback when no polyline projected; each becomes its own one-point
        // polyline.
        if (result.Count == 0 && body.Shape is IDisplayPoint2DProvider pointProvider)
        {
            foreach (var point in pointProvider.GetDisplayPoints() ?? System.Array.Empty<Pnt2d>())
            {
                _AddProjectedPolyline(result, new[] { point }, transformation, viewportController);
            }
        }

        return result;
    }

    private static void _AddProjectedPolyline(
        System.Collections.Generic.List<System.Collections.Generic.List<(double X, double Y)>> target,
        System.Collections.Generic.IReadOnlyList<Pnt2d>? source,
        Trsf transformation,
        ViewportController viewportController)
    {
        if (source == null || source.Count == 0)
        {
            return;
        }

        var projected = new System.Collections.Generic.List<(double X, double Y)>(source.Count);
        foreach (var point in source)
        {
            // Each local 2D point is lifted to z = 0 and moved into world space before projection.
            // Points that PointToScreen rejects are dropped, and a polyline left with no points is
            // not added.
            var world = new Pnt(point.X, point.Y, 0).Transformed(transformation);
            if (viewportController.PointToScreen(world, out int screenX, out int screenY))
            {
                projected.Add((screenX, screenY));
            }
        }

        if (projected.Count > 0)
        {
            target.Add(projected);
        }
    }

    /// <summary>
    /// Closed means at least three points with the first and last within one pixel (squared
    /// distance ≤ 1). (0,0) and (1,0) give 1, which is closed; (0,0) and (1,1) give 2, which is
    /// open.
    /// </summary>
    private static bool _IsClosed(System.Collections.Generic.IReadOnlyList<(double X, double Y)> polyline)
    {
        if (polyline.Count < 3)
        {
            return false;
        }

        double dx = polyline[0].X - polyline[polyline.Count - 1].X;
        double dy = polyline[0].Y - polyline[polyline.Count - 1].Y;
        return dx * dx + dy * dy <= 1.0;
    }

    /// <summary>
    /// Same half-open even-odd ray cast as SelectionRegion2D.Contains, but without the boundary
    /// pass.
    /// </summary>
    private static bool _PointInPolygon(System.Collections.Generic.IReadOnlyList<(double X, double Y)> polygon, double x, double y)
    {
        bool inside = false;
        for (int i = 0, previous = polygon.Count - 1; i < polygon.Count; previous = i++)
        {
            var start = polygon[previous];
            var end = polygon[i];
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
}
