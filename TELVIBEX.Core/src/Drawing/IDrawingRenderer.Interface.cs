using TELVIBEX.Occt;

namespace TELVIBEX.Core.Drawing
{
  /// <summary>
  /// Receives the primitives of a drawing: lines, conics and free-form curves in the drawing
  /// plane, grouped into paths and groups, drawn with the last style set.
  /// </summary>
  public interface IDrawingRenderer
  {
    /// <summary>
    /// What the renderer draws as curves; the rest is handed to it as polylines.
    /// </summary>
    IRendererCapabilities Capabilities { get; }

    void Line(Pnt2d start, Pnt2d end);

    /// <summary>
    /// A circle, or the arc from startAngle to endAngle (radians, counter-clockwise).
    /// </summary>
    void Circle(Pnt2d center, double radius, double startAngle, double endAngle);

    void Ellipse(Pnt2d center, double majorRadius, double minorRadius, double rotation, double startAngle, double endAngle);

    void BezierCurve(Pnt2d[] knots);

    void BSplineCurve(int degree, double[] knots, Pnt2d[] controlPoints, double[] weights, bool isRational);

    void Text(string text, Pnt2d position, double rotation);

    void BeginPath();

    void EndPath();

    void BeginPathSegment();

    void EndPathSegment();

    void BeginGroup(string name);

    void EndGroup();

    void SetStyle(StrokeStyle stroke, FillStyle fill, FontStyle font);

    /// <summary>
    /// Draws the element in the renderer's own way; false lets the element draw itself.
    /// </summary>
    bool RenderElement(DrawingElement element);

    /// <summary>
    /// Draws a shape in the renderer's own way; false lets the helper hand its edges over.
    /// </summary>
    bool RenderBrepShape(TopoDS_Shape shape);
  }

  /// <summary>
  /// Hands out the BReps a drawing element renders.
  /// </summary>
  public interface IBrepSource
  {
    IEnumerable<TopoDS_Shape> GetBreps();
  }
}
