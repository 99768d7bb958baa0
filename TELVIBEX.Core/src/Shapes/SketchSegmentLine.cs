using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// A straight segment of a sketch from its start point to its end point.
/// </summary>
[SerializeType]
public class SketchSegmentLine : SketchSegment
{
    public SketchSegmentLine()
    {
        Points = new int[2];
    }

    public SketchSegmentLine(int startPoint, int endPoint)
    {
        Points = [startPoint, endPoint];
    }

    public override SketchSegment Clone() => Clone(new SketchSegmentLine(Points[0], Points[1]));

    /// <summary>
    /// Null when a point is missing or both points coincide.
    /// </summary>
    public override Geom2d_Curve? MakeCurve(Dictionary<int, Pnt2d> points)
    {
        if (!points.TryGetValue(StartPoint, out var start) || !points.TryGetValue(EndPoint, out var end))
            return null;
        double length = start.Distance(end);
        if (length < 1e-12)
            return null;
        var line = new Geom2d_Line(start, new Dir2d((end.X - start.X) / length, (end.Y - start.Y) / length));
        return new Geom2d_TrimmedCurve(line, 0, length);
    }
}
