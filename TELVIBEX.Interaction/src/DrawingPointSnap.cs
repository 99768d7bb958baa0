using System.Windows;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
namespace TELVIBEX.Interaction;

/// <summary>
/// Snap points of the 2D drawing under the pointer: the end, middle and circle centre of each
/// edge, the centre of each shape and the nearest point on an edge, then the guides.
/// </summary>
internal static class DrawingPointSnap
{
    internal static bool TryFind(WorkspaceController? owner, ViewportController? view, Pln plane,
        Point screen, double tolerance, bool vertex, bool midpoint, bool center, bool edge,
        out DrawingSnapPoint result, PointerPlaneProjection? projection)
    {
        result = default;
        var model = owner?.Workspace?.Model;
        // There is no snap without a view of this workspace, or with a non-finite or negative
        // tolerance.
        if (model is null || view is null || view.WorkspaceController != owner ||
            !double.IsFinite(tolerance) || tolerance < 0d)
            return false;
        Pnt raw;
        if (projection?.Matches(view, screen) == true)
        { if (!projection.TryGetPoint(plane, out raw))
                return false; }
        else if (!view.ScreenToPoint(plane, Convert.ToInt32(screen.X), Convert.ToInt32(screen.Y),
            out raw))
            return false;
        if (!WorkspaceGridMath.Finite(raw)) return false;

        // Distances are squared pixels. A point of the drawing wins over the nearest point on an
        // edge, which is only looked for when no point is in reach.
        double limit = tolerance * tolerance;
        double best = limit;
        var found = default(DrawingSnapPoint);
        var edges = new List<TopoDS_Edge>();
        foreach (var body in model.OfType<Body>())
        {
            // Hidden bodies, bodies on hidden layers, 3D shapes and the shape being drawn are left
            // out.
            if (!body.IsVisible || body.Layer?.IsVisible == false || body.Shape is not Shape2D shape ||
                shape is ICreationPreview { IsCreationPreview: true })
                continue;
            var brep = body.GetTransformedBRep();
            if (brep is null || brep.IsNull()) continue;
            if (center)
            {
                using var box = new Bnd_Box();
                BRepBndLib.Add(brep, box);
                if (!box.IsVoid())
                {
                    var min = box.CornerMin();
                    var max = box.CornerMax();
                    Offer(new Pnt((min.X + max.X) / 2d, (min.Y + max.Y) / 2d, (min.Z + max.Z) / 2d),
                        DrawingSnapKind.Center);
                }
            }
            foreach (var item in brep.Edges(true, true))
            {
                edges.Add(item);
                using var curve = new BRepAdaptor_Curve(item);
                double first = curve.FirstParameter(), last = curve.LastParameter();
                if (!double.IsFinite(first) || !double.IsFinite(last)) continue;
                if (vertex)
                {
                    Offer(curve.Value(first), DrawingSnapKind.Endpoint);
                    Offer(curve.Value(last), DrawingSnapKind.Endpoint);
                }
                if (midpoint)
                    Offer(curve.Value((first + last) / 2d), DrawingSnapKind.Midpoint);
                if (center && curve.GetCurveType() == GeomAbs_CurveType.Circle)
                {
                    using var circle = curve.Circle();
                    Offer(circle.Location(), DrawingSnapKind.CircleCenter);
                }
            }
        }

        if (found.Kind == DrawingSnapKind.None && edge && edges.Count > 0)
        {
            using var pointer = new BRepBuilderAPI_MakeVertex(raw);
            using var distance = new BRepExtrema_DistShapeShape();
            distance.LoadS2(pointer.Vertex());
            foreach (var item in edges)
            {
                distance.LoadS1(item);
                if (distance.Perform() && distance.IsDone() && distance.NbSolution() > 0)
                    Offer(distance.PointOnShape1(1), DrawingSnapKind.Nearest);
            }
        }

        if (found.Kind != DrawingSnapKind.None)
        {
            result = found;
            return true;
        }
        return GuidePointSnap.TryFind(owner, view, plane, screen, tolerance, out result, projection);

        void Offer(Pnt point, DrawingSnapKind kind)
        {
            // Points off the plane or not shown on screen are dropped; ties go to the later point.
            if (!WorkspaceGridMath.Finite(point) || plane.Distance(point) > Precision.Confusion() ||
                !view.PointToScreen(point, out int x, out int y)) return;
            double dx = x - screen.X, dy = y - screen.Y;
            double squared = dx * dx + dy * dy;
            if (!double.IsFinite(squared) || squared > best) return;
            best = squared;
            found = new DrawingSnapPoint(point, kind);
        }
    }
}
