/*
 * Finds a snap point on workspace guide lines near a screen position. The pointer is first placed
 * on the drawing plane. Each horizontal and vertical guide line is then intersected with the
 * plane, and the result is measured in squared screen pixels. Crossings of the guides that passed
 * this test are checked the same way. A crossing within tolerance takes precedence over a single
 * guide point. Mode maps the found kind to a snap mode, and PixelTolerance supplies the radius.
 */
using System.Windows;
using TELVIBEX.Occt;
namespace TELVIBEX.Interaction;

internal static class GuidePointSnap
{
    internal static bool TryFind(WorkspaceController? owner, ViewportController? view, Pln plane,
        Point screen, double tolerance, out DrawingSnapPoint result)
        => TryFind(owner, view, plane, screen, tolerance, out result, null);

    internal static bool TryFind(WorkspaceController? owner, ViewportController? view, Pln plane,
        Point screen, double tolerance, out DrawingSnapPoint result,
        PointerPlaneProjection? projection)
    {
        result = default;
        var workspace = owner?.Workspace;
        // Gives up when there is no workspace, when the view belongs to another controller, during
        // a guide drag, or when the tolerance is negative or not finite.
        if (workspace is null || view is null || view.WorkspaceController != owner ||
            workspace.IsDraggingGuide || !double.IsFinite(tolerance) || tolerance < 0d)
            return false;
        double[] horizontals = workspace.HorizontalGuides;
        double[] verticals = workspace.VerticalGuides;
        if (horizontals.Length == 0 && verticals.Length == 0) return false;
        Pnt raw;
        // A supplied projection is reused only if it matches this view and screen point; otherwise
        // the view projects the rounded pixel coordinates.
        if (projection?.Matches(view, screen) == true)
        { if (!projection.TryGetPoint(plane, out raw))
                return false; }
        else if (!view.ScreenToPoint(plane, Convert.ToInt32(screen.X), Convert.ToInt32(screen.Y),
            out raw))
            return false;
        if (!WorkspaceGridMath.Finite(raw)) return false;

        Ax1 axis = plane.Axis;
        var normal = axis.Direction;
        // Distances are compared squared, so a tolerance of 8 px gives a limit of 64.
        double limit = tolerance * tolerance;
        // Separate bests are kept for single guides and for crossings; both start at the limit, so
        // only points within tolerance can win.
        double bestDistance = limit;
        double best = limit;
        var bestGuide = default(DrawingSnapPoint);
        var result1 = default(DrawingSnapPoint);
        var guides = new List<double>();
        var verticalAxes = new List<double>();
        foreach (double value in horizontals)
        {
            // ProjectLine keeps a guide only if its plane point lies within tolerance on screen,
            // and it updates bestGuide as a side effect.
            if (!double.IsFinite(value) || !ProjectLine(new Pnt(0d, value, 0d),
                new Vec(1d, 0d, 0d)))
                continue;
            guides.Add(value);
        }

        foreach (double value in verticals)
        {
            if (!double.IsFinite(value) || !ProjectLine(new Pnt(value, 0d, 0d),
                new Vec(0d, 1d, 0d)))
                continue;
            verticalAxes.Add(value);
        }

        // Only guides that passed the screen test are combined, and each crossing must itself lie
        // on the plane and be within tolerance.
        foreach (double x in verticalAxes)
        foreach (double y in guides)
        {
            var point = new Pnt(x, y, 0d);
            // Using <= lets a later crossing at an equal distance replace an earlier one.
            if (ScreenDistance(point, out double distance) && distance <= best)
            {
                result1 = new DrawingSnapPoint(point, DrawingSnapKind.GuideIntersection);
                best = distance;
            }
        }

        result = result1.Kind != DrawingSnapKind.None ? result1 : bestGuide;
        return result.Kind != DrawingSnapKind.None;

        bool ProjectLine(Pnt origin, Vec direction)
        {
            double normalDot = normal.X * direction.X + normal.Y * direction.Y +
                normal.Z * direction.Z;
            double parameter;
            // A line parallel to the plane is usable only if it lies in the plane; it then snaps
            // to the point on the line nearest the raw pointer point.
            if (Math.Abs(normalDot) <= 1e-12)
            {
                if (plane.Distance(origin) > Precision.Confusion()) return false;
                parameter = new Vec(origin, raw).Dot(direction);
            }
            else
            {
                // Otherwise the line meets the plane at t = n·(plane origin − line origin) / n·d.
                var delta = new Vec(origin, plane.Location);
                parameter = (normal.X * delta.X + normal.Y * delta.Y + normal.Z * delta.Z) /
                    normalDot;
            }
            var point = origin.Translated(direction.Multiplied(parameter));
            if (!ScreenDistance(point, out double distance)) return false;
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                bestGuide = new DrawingSnapPoint(point, DrawingSnapKind.Guide);
            }

            return true;
        }

        bool ScreenDistance(Pnt point, out double distance)
        {
            // Fails for non-finite points, points off the plane, or points that cannot be mapped
            // to the screen; succeeds only within the limit.
            distance = double.PositiveInfinity;
            if (!WorkspaceGridMath.Finite(point) ||
                plane.Distance(point) > Precision.Confusion() ||
                !view.PointToScreen(point, out int x, out int y)) return false;
            double dx = x - screen.X, dy = y - screen.Y;
            distance = dx * dx + dy * dy;
            return double.IsFinite(distance) && distance <= limit;
        }
    }

    /// <summary>
    /// GuideIntersection maps to Vertex when supported; otherwise Edge is used if supported, else
    /// Vertex.
    /// </summary>
    internal static SnapModes Mode(DrawingSnapKind kind, SnapModes supported)
        => kind == DrawingSnapKind.GuideIntersection &&
            supported.HasFlag(SnapModes.Vertex) ? SnapModes.Vertex :
            supported.HasFlag(SnapModes.Edge) ? SnapModes.Edge : SnapModes.Vertex;

    /// <summary>
    /// Selection tolerance scaled by DPI and widened by half, e.g. 4 × 1.25 × 1.5 = 7.5 pixels.
    /// </summary>
    internal static double PixelTolerance(ViewportController view) =>
        InteractiveContext.Current.Parameters.Get<ViewportParameterSet>()
            .SelectionPixelTolerance * view.DpiScale * 1.5;
}
