using TELVIBEX.Occt;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// Text segment for completed sketches - renders text at a position point
/// </summary>
[SerializeType]
public class SketchSegmentText : SketchSegment
{
    /// <summary>
    /// The text string to render
    /// </summary>
    public string Text { get; set; } = "";
    
    /// <summary>
    /// Text height
    /// </summary>
    public double Height { get; set; } = 10.0;
    
    public SketchSegmentText()
    {
        // One slot so PositionPoint and Clone can read Points[0]; its index stays 0 until
        // assigned.
        Points = new int[1];
    }
    
    public SketchSegmentText(int positionPointIndex, string text = "", double height = 10.0)
    {
        Points = [positionPointIndex];
        Text = text;
        Height = height;
    }
    
    /// <summary>
    /// Text segments don't have start/end points - they're positioned at a single point
    /// </summary>
    public override int StartPoint => -1;
    public override int EndPoint => -1;
    
    /// <summary>
    /// The position point index (where text is rendered)
    /// </summary>
    public int PositionPoint => Points[0];
    
    /// <summary>
    /// The copy refers to the same position point index and keeps the same text and height.
    /// </summary>
    public override SketchSegment Clone() => Clone(new SketchSegmentText(Points[0], Text, Height));

    /// <summary>
    /// Callers must handle a null curve for text segments.
    /// </summary>
    public override Geom2d_Curve? MakeCurve(Dictionary<int, Pnt2d> points)
    {
        return null; // Text has no curve
    }
}
