namespace TELVIBEX.Core.Drawing
{
  /// <summary>
  /// Rendering capabilities.
  /// </summary>
  public interface IRendererCapabilities
  {
    /// <summary>
    /// Max degree of BSpline curve supported.
    /// Higher degree will be approximated with polylines.
    /// </summary>
    int BSplineCurveMaxDegree => 0;

    /// <summary>
    /// Max degree of Bezier curve supported.
    /// Higher degree will be approximated with polylines.
    /// </summary>
    int BezierCurveMaxDegree => 0;

    /// <summary>
    /// Indicates whether circle is supported to be rendered as conic curve.
    /// </summary>
    bool CircleAsCurve => false;

    /// <summary>
    /// Indicates whether circular arc is supported to be rendered as conic curve.
    /// </summary>
    bool CircularArcAsCurve => CircleAsCurve;

    /// <summary>
    /// Indicates whether ellipse is supported to be rendered as conic curve.
    /// </summary>
    bool EllipseAsCurve => false;

    /// <summary>
    /// Indicates whether elliptical arc is supported to be rendered as conic curve.
    /// </summary>
    bool EllipticalArcAsCurve => EllipseAsCurve;
  }
}
