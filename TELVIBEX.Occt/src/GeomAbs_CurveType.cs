namespace TELVIBEX.Occt
{
    public enum GeomAbs_CurveType : int
    {
        /// <summary>General Line</summary>
        Line = 0,
        /// <summary>General Circle</summary>
        Circle = 1,
        /// <summary>General Ellipse</summary>
        Ellipse = 2,
        /// <summary>General Hyperbola</summary>
        Hyperbola = 3,
        /// <summary>General Parabola</summary>
        Parabola = 4,
        /// <summary>Bezier Curve</summary>
        BezierCurve = 5,
        /// <summary>BSpline Curve</summary>
        BSplineCurve = 6,
        /// <summary>
        /// The offset curve is numbered 7. GeomAbs_SurfaceType numbers its offset member 9, so the
        /// two types do not map by number.
        /// </summary>
        OffsetCurve = 7,
        /// <summary>Other Curve.</summary>
        OtherCurve = 8,

        // The same values under the kernel's prefixed names, which callers also use.
        GeomAbs_Line = Line,
        GeomAbs_Circle = Circle,
        GeomAbs_Ellipse = Ellipse,
        GeomAbs_Hyperbola = Hyperbola,
        GeomAbs_Parabola = Parabola,
        GeomAbs_BezierCurve = BezierCurve,
        GeomAbs_BSplineCurve = BSplineCurve,
        GeomAbs_OffsetCurve = OffsetCurve,
        GeomAbs_OtherCurve = OtherCurve,
    }
}
