using System.Threading;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange.Dxf;

/// <summary>
/// Reads the 2D entities of an ASCII DXF stream as sketch geometry: a point table and line
/// segments between its points (curves become chains of lines), texts as text segments at their
/// insertion points. Ends that meet share one point.
/// </summary>
internal sealed class DxfSketchImporter
{
    /// <summary>
    /// The largest distance between a curve and the lines that stand for it.
    /// </summary>
    private const double CurveTolerance = 0.01;

    private readonly Dictionary<int, Pnt2d> _Points = new();
    private readonly Dictionary<int, SketchSegment> _Segments = new();
    private readonly Dictionary<(long, long), int> _PointIndices = new();

    /// <summary>
    /// False when the stream is not DXF or holds nothing usable; points and segments are then null.
    /// </summary>
    public static bool Import(Stream stream, out IDictionary<int, Pnt2d> points, out IDictionary<int, SketchSegment> segments, double scale = 1.0)
    {
        points = null;
        segments = null;
        var document = new DxfDomDocument(DxfVersion.Latest, DxfFlags.None);
        if (!document.ReadFromStream(stream, scale, CancellationToken.None))
            return false;

        var importer = new DxfSketchImporter();
        foreach (var entity in document.Entities)
            importer._Add(entity);
        if (importer._Segments.Count == 0)
            return false;

        points = importer._Points;
        segments = importer._Segments;
        return true;
    }

    private void _Add(DxfDomEntity entity)
    {
        switch (entity)
        {
            case DxfDomLine line:
                _AddChain([line.StartPoint, line.EndPoint]);
                break;
            case DxfDomCircle circle:
            {
                double start = circle.IsArc ? circle.StartAngle * Math.PI / 180.0 : 0;
                double end = circle.IsArc ? circle.EndAngle * Math.PI / 180.0 : Math.Tau;
                // Arcs run counter-clockwise from the start angle to the end angle.
                if (end <= start)
                    end += Math.Tau;
                _AddChain(DxfUtils.Tessellate(t => new Pnt2d(circle.CenterPoint.X + circle.Radius * Math.Cos(t),
                    circle.CenterPoint.Y + circle.Radius * Math.Sin(t)), start, end, CurveTolerance));
                break;
            }
            case DxfDomEllipse ellipse:
            {
                double end = ellipse.EndParameter <= ellipse.StartParameter ? ellipse.EndParameter + Math.Tau : ellipse.EndParameter;
                _AddChain(DxfUtils.Tessellate(ellipse.Sample, ellipse.StartParameter, end, CurveTolerance));
                break;
            }
            case DxfDomLwPolyline polyline:
                _AddChain(_WithBulges(polyline.Points, polyline.Bulge));
                break;
            case DxfDomPolyline polyline:
            {
                var points = polyline.Points.ToList();
                if (polyline.IsClosed && points.Count > 1 && points[0] != points[^1])
                    points.Add(points[0]);
                _AddChain(points);
                break;
            }
            case DxfDomSpline spline:
                _AddChain(_SplinePoints(spline));
                break;
            case DxfDomText text:
                if (!string.IsNullOrEmpty(text.Text))
                    _Segments.Add(_Segments.Count, new SketchSegmentText(_PointIndex(text.Position), text.Text, text.TextHeight > 0 ? text.TextHeight : 10.0));
                break;
        }
    }

    /// <summary>
    /// A line segment between each pair of neighbouring points; pieces shorter than 1e-9 are left
    /// out.
    /// </summary>
    private void _AddChain(IReadOnlyList<Pnt2d> points)
    {
        for (int i = 1; i < points.Count; i++)
        {
            if (points[i - 1].Distance(points[i]) < 1e-9)
                continue;
            _Segments.Add(_Segments.Count, new SketchSegmentLine(_PointIndex(points[i - 1]), _PointIndex(points[i])));
        }
    }

    /// <summary>
    /// The index of the point, the same for points equal to 1e-9.
    /// </summary>
    private int _PointIndex(Pnt2d point)
    {
        var key = ((long)Math.Round(point.X * 1e9), (long)Math.Round(point.Y * 1e9));
        if (!_PointIndices.TryGetValue(key, out int index))
        {
            index = _Points.Count;
            _Points.Add(index, point);
            _PointIndices.Add(key, index);
        }
        return index;
    }

    /// <summary>
    /// The vertices with the arc of each non-zero bulge (tan of a quarter of the included angle,
    /// positive counter-clockwise) put in between.
    /// </summary>
    private static List<Pnt2d> _WithBulges(Pnt2d[] vertices, double[]? bulges)
    {
        var points = new List<Pnt2d>();
        for (int i = 0; i < vertices.Length; i++)
        {
            points.Add(vertices[i]);
            double bulge = bulges != null && i < bulges.Length ? bulges[i] : 0;
            if (bulge == 0 || i + 1 >= vertices.Length)
                continue;
            Pnt2d a = vertices[i], b = vertices[i + 1];
            double chord = a.Distance(b);
            if (chord < 1e-12)
                continue;
            double angle = 4 * Math.Atan(bulge);
            double radius = chord / (2 * Math.Sin(Math.Abs(angle) / 2));
            // The centre lies on the chord's bisector, on the left for a counter-clockwise arc
            // (beyond the chord for more than half a turn, where the cosine turns negative).
            double distance = radius * Math.Cos(Math.Abs(angle) / 2) * Math.Sign(bulge);
            double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
            double nx = -(b.Y - a.Y) / chord, ny = (b.X - a.X) / chord;
            var center = new Pnt2d(mx + nx * distance, my + ny * distance);
            double start = Math.Atan2(a.Y - center.Y, a.X - center.X);
            var arc = DxfUtils.Tessellate(t => new Pnt2d(center.X + radius * Math.Cos(t), center.Y + radius * Math.Sin(t)),
                start, start + angle, CurveTolerance);
            // The arc's ends are the two vertices themselves.
            for (int j = 1; j < arc.Count - 1; j++)
                points.Add(arc[j]);
        }
        return points;
    }

    private static List<Pnt2d> _SplinePoints(DxfDomSpline spline)
    {
        int degree = spline.Degree;
        var control = spline.ControlPoints;
        var knots = spline.Knots;
        if (control.Length > degree && degree > 0 && knots.Length == control.Length + degree + 1)
        {
            return DxfUtils.Tessellate(t => DxfUtils.EvaluateSpline(degree, knots, control, spline.Weights, t),
                knots[degree], knots[control.Length], CurveTolerance);
        }
        // Without a usable knot vector the fit points (or else the control points) stand for it.
        return (spline.FitPoints.Length > 1 ? spline.FitPoints : control).ToList();
    }
}
