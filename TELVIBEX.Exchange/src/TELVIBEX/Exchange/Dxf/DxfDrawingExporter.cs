/*
 * Collects a drawing's geometry as entities of one DXF document and then writes that document out.
 * Export creates the exporter, lets the drawing call its renderer methods, and serializes the
 * collected entities. Each geometry call adds entities on layer "0". When the flags ask for it,
 * ellipses and splines are instead sampled into lightweight polylines. SetStyle stores the font
 * that later Text calls read for their height, while the path and group calls do nothing.
 */
using TELVIBEX.Core.Drawing;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange.Dxf;

/// <summary>
/// Renders a drawing into a DXF document: lines, circles and arcs, ellipses, splines (Bezier
/// curves as splines) and texts on layer "0". With the polygon flags, ellipses and splines are
/// written as polylines that keep within the precision of the curve.
/// </summary>
internal sealed class DxfDrawingExporter : IDrawingRenderer, IRendererCapabilities
{
    private const string Layer = "0";

    private readonly DxfDomDocument _Document;
    private readonly DxfFlags _Flags;
    private readonly double _Precision;
    private FontStyle _Font;

    private DxfDrawingExporter(DxfVersion version, DxfFlags flags, double precision)
    {
        _Document = new DxfDomDocument(version, flags);
        _Flags = flags;
        // A zero or negative precision falls back to 0.01, which serves as the tessellation
        // tolerance for polylines.
        _Precision = precision > 0 ? precision : 0.01;
    }

    /// <summary>
    /// The drawing as ASCII DXF in a new stream positioned at its start.
    /// </summary>
    public static MemoryStream Export(Core.Drawing.Drawing drawing, DxfVersion version, DxfFlags flags, double precision)
    {
        var exporter = new DxfDrawingExporter(version, flags, precision);
        drawing.Render(exporter);
        return exporter._Document.WriteToStream();
    }

    #region IRendererCapabilities

    public int BSplineCurveMaxDegree => 25;

    public int BezierCurveMaxDegree => 25;

    public bool CircleAsCurve => true;

    public bool EllipseAsCurve => true;

    #endregion

    public IRendererCapabilities Capabilities => this;

    public void Line(Pnt2d start, Pnt2d end)
    {
        _Document.Entities.Add(new DxfDomLine(Layer, start, end));
    }

    public void Circle(Pnt2d center, double radius, double startAngle, double endAngle)
    {
        // A sweep of a full turn, within 1e-9, becomes a whole circle. For example, 0 to 2π writes
        // a circle, while 0 to π writes an arc from 0° to 180°.
        if (Math.Abs(endAngle - startAngle) >= Math.Tau - 1e-9)
        {
            _Document.Entities.Add(new DxfDomCircle(Layer, center, radius));
            return;
        }
        // DXF arcs take degrees.
        _Document.Entities.Add(new DxfDomCircle(Layer, center, radius, startAngle * 180.0 / Math.PI, endAngle * 180.0 / Math.PI));
    }

    public void Ellipse(Pnt2d center, double majorRadius, double minorRadius, double rotation, double startAngle, double endAngle)
    {
        // The major axis is majorRadius turned by rotation, and the ratio is minor over major. For
        // example, radii 4 and 2 at rotation 0 give the axis (4,0) and the ratio 0.5.
        var ellipse = new DxfDomEllipse(Layer, center,
            new Pnt2d(majorRadius * Math.Cos(rotation), majorRadius * Math.Sin(rotation)), minorRadius / majorRadius);
        // A full turn leaves the parameters as DxfDomEllipse sets them.
        if (Math.Abs(endAngle - startAngle) < Math.Tau - 1e-9)
        {
            ellipse.StartParameter = startAngle;
            ellipse.EndParameter = endAngle;
        }
        if (_Flags.Has(DxfFlags.ExportEllipseAsPolygon))
        {
            // The end is moved forward by a turn when it is not past the start, so sampling runs
            // forward. For example, start 5 and end 1 sample from 5 to 1+2π.
            double end = ellipse.EndParameter <= ellipse.StartParameter ? ellipse.EndParameter + Math.Tau : ellipse.EndParameter;
            _AddPolyline(DxfUtils.Tessellate(ellipse.Sample, ellipse.StartParameter, end, _Precision));
            return;
        }
        _Document.Entities.Add(ellipse);
    }

    /// <summary>
    /// A Bezier curve of degree n is the spline on the knots 0 (n+1 times) and 1 (n+1 times).
    /// </summary>
    public void BezierCurve(Pnt2d[] knots)
    {
        int degree = knots.Length - 1;
        if (degree < 1)
            return;
        // For example, three points give degree 2 and the knots 0,0,0,1,1,1.
        var flatKnots = Enumerable.Repeat(0.0, degree + 1).Concat(Enumerable.Repeat(1.0, degree + 1)).ToArray();
        // Empty weights mark the spline as non-rational.
        _AddSpline(degree, flatKnots, knots, []);
    }

    public void BSplineCurve(int degree, double[] knots, Pnt2d[] controlPoints, double[] weights, bool isRational)
    {
        _AddSpline(degree, knots, controlPoints, isRational ? weights : []);
    }

    public void Text(string text, Pnt2d position, double rotation)
    {
        // A missing font, or a size that is not positive, gives a height of 10.
        double height = _Font != null && _Font.Size > 0 ? _Font.Size : 10.0;
        _Document.Entities.Add(new DxfDomText(Layer, position, text, height, rotation));
    }

    public void BeginPath() { }

    public void EndPath() { }

    public void BeginPathSegment() { }

    public void EndPathSegment() { }

    public void BeginGroup(string name) { }

    public void EndGroup() { }

    public void SetStyle(StrokeStyle stroke, FillStyle fill, FontStyle font)
    {
        _Font = font;
    }

    public bool RenderElement(DrawingElement element) => false;

    public bool RenderBrepShape(TopoDS_Shape shape) => false;

    private void _AddSpline(int degree, double[] knots, Pnt2d[] controlPoints, double[] weights)
    {
        // The curve is sampled only when the knot count equals the control count plus degree plus
        // one; otherwise it stays a spline even with the flag set. For example, degree 2 with 4
        // control points needs 7 knots and samples t from knots[2] to knots[4].
        if (_Flags.Has(DxfFlags.ExportSplineAsPolygon) && knots.Length == controlPoints.Length + degree + 1)
        {
            _AddPolyline(DxfUtils.Tessellate(t => DxfUtils.EvaluateSpline(degree, knots, controlPoints, weights, t),
                knots[degree], knots[controlPoints.Length], _Precision));
            return;
        }
        // The spline is always marked planar, and also rational when weights are present.
        var spline = new DxfDomSpline
        {
            Layer = Layer,
            Degree = degree,
            Knots = knots,
            ControlPoints = controlPoints,
            Weights = weights,
            Flags = DxfDomSpline.SplineFlags.IsPlanar | (weights.Length > 0 ? DxfDomSpline.SplineFlags.IsRational : DxfDomSpline.SplineFlags.None),
        };
        _Document.Entities.Add(spline);
    }

    private void _AddPolyline(List<Pnt2d> points)
    {
        // The polyline is closed only when there are more than two points and the first and last
        // lie within 1e-9, as for a fully sampled ellipse.
        bool closed = points.Count > 2 && points[0].Distance(points[^1]) < 1e-9;
        _Document.Entities.Add(new DxfDomLwPolyline(Layer, points.ToArray(), closed));
    }
}
