using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// A segment of a sketch: it names its points by their index in the sketch's point table and
/// makes its curve from their positions.
/// </summary>
[SerializeType]
public abstract class SketchSegment
{
    /// <summary>
    /// The indices of the segment's points in the sketch's point table.
    /// </summary>
    [SerializeMember]
    public int[] Points { get; set; } = [];

    public virtual int StartPoint => Points.Length > 0 ? Points[0] : -1;

    public virtual int EndPoint => Points.Length > 0 ? Points[^1] : -1;

    public abstract SketchSegment Clone();

    /// <summary>
    /// Completes a copy made by a subclass: it gets its own copy of the point indices.
    /// </summary>
    protected SketchSegment Clone(SketchSegment copy)
    {
        copy.Points = (int[])Points.Clone();
        return copy;
    }

    /// <summary>
    /// The segment's curve through the given point positions; null when it has none.
    /// </summary>
    public abstract Geom2d_Curve? MakeCurve(Dictionary<int, Pnt2d> points);
}
