using System.Windows;
using TELVIBEX.Core;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// Finds the point a pointer position snaps to: a vertex or a point on an edge of the shape
/// under the pointer (within the selection tolerance, measured on screen), or a grid point of
/// the working plane. Derived handlers choose the order and keep CurrentInfo.
/// </summary>
public abstract class SnapBase : ISnapHandler
{
    private const int EdgeSamples = 64;
    private SnapInfo _CurrentInfo = SnapInfo.Empty;

    public WorkspaceController WorkspaceController { get; internal set; } = null!;

    public SnapModes SupportedModes { get; set; }

    public SnapInfo CurrentInfo
    {
        get => _CurrentInfo;
        set => _CurrentInfo = value ?? SnapInfo.Empty;
    }

    /// <summary>
    /// Forgets the last snap (a new pointer position is about to be snapped).
    /// </summary>
    public void Reset()
    {
        CurrentInfo = SnapInfo.Empty;
    }

    public bool NeedActiveSubshapes(SubshapeType subshapeType)
    {
        return subshapeType switch
        {
            SubshapeType.Edge => (SupportedModes & (SnapModes.Edge | SnapModes.Vertex)) != 0,
            SubshapeType.Face => (SupportedModes & SnapModes.Face) != 0,
            _ => false
        };
    }

    /// <summary>
    /// The pixel distance within which a vertex or edge catches the pointer.
    /// </summary>
    protected double PixelTolerance(ViewportController view)
    {
        int tolerance = InteractiveContext.Current?.Parameters.Get<ViewportParameterSet>().SelectionPixelTolerance ?? 2;
        return Math.Max(1, tolerance) * view.DpiScale * 3;
    }

    /// <summary>
    /// Snaps to the detected shape: its nearest vertex on screen when vertices are supported,
    /// else the nearest point of its edges. Mode None when nothing is close enough.
    /// </summary>
    protected (SnapModes, Pnt, Geom_Curve?) Snap(Point screenPoint, TopoDS_Shape? shape, AIS_InteractiveObject? aisObject, Ax1? pickAxis)
    {
        var view = WorkspaceController?.ActiveViewControlller;
        if (shape == null || view == null)
            return (SnapModes.None, Pnt.Origin, null);
        double tolerance = PixelTolerance(view);

        if ((SupportedModes & SnapModes.Vertex) != 0)
        {
            double best = double.MaxValue;
            Pnt bestPoint = Pnt.Origin;
            using var explorer = new TopExp_Explorer(shape, TopAbs_ShapeEnum.VERTEX);
            for (; explorer.More(); explorer.Next())
            {
                var point = BRep_Tool.Pnt(TopoDS.Vertex(explorer.Current()));
                double distance = _ScreenDistance(view, point, screenPoint);
                if (distance < best)
                {
                    best = distance;
                    bestPoint = point;
                }
            }
            if (best <= tolerance)
                return (SnapModes.Vertex, bestPoint, null);
        }

        if ((SupportedModes & SnapModes.Edge) != 0)
        {
            double best = double.MaxValue;
            Pnt bestPoint = Pnt.Origin;
            TopoDS_Edge? bestEdge = null;
            using var explorer = new TopExp_Explorer(shape, TopAbs_ShapeEnum.EDGE);
            for (; explorer.More(); explorer.Next())
            {
                var edge = TopoDS.Edge(explorer.Current());
                using var curve = new BRepAdaptor_Curve(edge);
                double first = curve.FirstParameter(), last = curve.LastParameter();
                if (!double.IsFinite(first) || !double.IsFinite(last))
                    continue;
                for (int i = 0; i <= EdgeSamples; i++)
                {
                    var point = curve.Value(first + (last - first) * i / EdgeSamples);
                    double distance = _ScreenDistance(view, point, screenPoint);
                    if (distance < best)
                    {
                        best = distance;
                        bestPoint = point;
                        bestEdge = edge;
                    }
                }
            }
            if (bestEdge != null && best <= tolerance)
            {
                double first = 0, last = 0;
                return (SnapModes.Edge, bestPoint, BRep_Tool.Curve(bestEdge, ref first, ref last));
            }
        }
        return (SnapModes.None, Pnt.Origin, null);
    }

    private static double _ScreenDistance(ViewportController view, Pnt point, Point screenPoint)
    {
        if (!view.PointToScreen(point, out int x, out int y))
            return double.MaxValue;
        double dx = x - screenPoint.X, dy = y - screenPoint.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// The grid point of the working plane nearest to the screen pixel; false when the pixel's
    /// line of sight misses the plane.
    /// </summary>
    protected bool ProjectToGrid(Viewport? viewport, int x, int y, out Pnt point)
    {
        point = Pnt.Origin;
        if (viewport == null || WorkspaceController == null)
            return false;
        var workspace = WorkspaceController.Workspace;
        var plane = workspace.WorkingPlane;
        var view = WorkspaceController.GetViewportController(viewport);
        if (!view.ScreenToPoint(plane, x, y, out Pnt onPlane))
            return false;
        var uv = plane.Parameters(onPlane);
        double stepX = workspace.GridStepX > 0 ? workspace.GridStepX : 1;
        double stepY = workspace.GridStepY > 0 ? workspace.GridStepY : 1;
        point = plane.Value(new Pnt2d(Math.Round(uv.X / stepX) * stepX, Math.Round(uv.Y / stepY) * stepY));
        return point.Finite();
    }
}
