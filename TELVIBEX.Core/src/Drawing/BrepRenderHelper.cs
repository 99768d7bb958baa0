using TELVIBEX.Occt;

namespace TELVIBEX.Core.Drawing
{
  /// <summary>
  /// Hands a BRep to a renderer edge by edge: lines as lines, circles and ellipses as conics where
  /// the renderer draws them, everything else as polylines through points along the curve.
  /// </summary>
  public static class BrepRenderHelper
  {
    /// <summary>
    /// Points per full turn, and per free-form edge, when a curve is drawn as a polyline.
    /// </summary>
    private const int PolylineSegments = 64;

    /// <summary>
    /// Renders the shape's edges in the XY plane; false when the shape is null or an edge could
    /// not be read.
    /// </summary>
    public static bool RenderShape(IDrawingRenderer renderer, TopoDS_Shape shape)
    {
      if (renderer == null || shape == null)
        return false;
      // A renderer that draws shapes itself gets the whole shape.
      if (renderer.RenderBrepShape(shape))
        return true;
      bool result = true;
      for (var explorer = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_EDGE); explorer.More(); explorer.Next())
      {
        try
        {
          RenderEdge(renderer, TopoDS.Edge(explorer.Current()));
        }
        catch (Exception)
        {
          result = false;
        }
      }
      return result;
    }

    private static void RenderEdge(IDrawingRenderer renderer, TopoDS_Edge edge)
    {
      if (BRep_Tool.Degenerated(edge))
        return;
      var capabilities = renderer.Capabilities;
      var adaptor = new BRepAdaptor_Curve(edge);
      var type = adaptor.GetCurveType();
      double first = adaptor.FirstParameter(), last = adaptor.LastParameter();
      bool reversed = edge.Orientation() == TopAbs_Orientation.TopAbs_REVERSED;
      if (type == GeomAbs_CurveType.GeomAbs_Line)
      {
        var a = adaptor.Value(first);
        var b = adaptor.Value(last);
        if (reversed)
          (a, b) = (b, a);
        renderer.Line(new Pnt2d(a.X, a.Y), new Pnt2d(b.X, b.Y));
        return;
      }
      if (type == GeomAbs_CurveType.GeomAbs_Circle && capabilities != null)
      {
        bool full = Math.Abs(last - first - 2 * Math.PI) < 1e-9;
        if (full ? capabilities.CircleAsCurve : capabilities.CircularArcAsCurve)
        {
          var circle = adaptor.Circle();
          var center = circle.Location();
          // The circle's own start direction turns its parameters into angles in the plane.
          var xDirection = circle.XAxis().Direction;
          double offset = Math.Atan2(xDirection.Y, xDirection.X);
          // A circle whose axis points down runs clockwise in the plane.
          double sense = circle.Axis().Direction.Z < 0 ? -1 : 1;
          double start = offset + sense * first, end = offset + sense * last;
          if (sense < 0)
            (start, end) = (end, start);
          renderer.Circle(new Pnt2d(center.X, center.Y), circle.Radius(), start, end);
          return;
        }
      }
      if (type == GeomAbs_CurveType.GeomAbs_Ellipse && capabilities != null)
      {
        bool full = Math.Abs(last - first - 2 * Math.PI) < 1e-9;
        if (full ? capabilities.EllipseAsCurve : capabilities.EllipticalArcAsCurve)
        {
          var ellipse = adaptor.Ellipse();
          var center = ellipse.Location();
          var xDirection = ellipse.XAxis().Direction;
          double rotation = Math.Atan2(xDirection.Y, xDirection.X);
          double sense = ellipse.Axis().Direction.Z < 0 ? -1 : 1;
          double start = sense * first, end = sense * last;
          if (sense < 0)
            (start, end) = (end, start);
          renderer.Ellipse(new Pnt2d(center.X, center.Y), ellipse.MajorRadius(), ellipse.MinorRadius(), rotation, start, end);
          return;
        }
      }
      // Anything else: a polyline through points spread evenly over the parameter range.
      int count = type is GeomAbs_CurveType.GeomAbs_Circle or GeomAbs_CurveType.GeomAbs_Ellipse
        ? Math.Max(2, (int)Math.Ceiling(PolylineSegments * Math.Abs(last - first) / (2 * Math.PI)))
        : PolylineSegments;
      var points = new Pnt2d[count + 1];
      for (int i = 0; i <= count; i++)
      {
        var p = adaptor.Value(first + (last - first) * i / count);
        points[reversed ? count - i : i] = new Pnt2d(p.X, p.Y);
      }
      renderer.BeginPath();
      for (int i = 1; i < points.Length; i++)
        renderer.Line(points[i - 1], points[i]);
      renderer.EndPath();
    }
  }
}
