namespace Ezd2DxfGui
{
    /// <summary>
    /// Kind of a typed curve: CurveAnalyzer picks one, DxfWriter writes LINE, CIRCLE and ELLIPSE
    /// for the matching kinds and a POLYLINE for the rest.
    /// </summary>
    public enum CurveType
    {
        Line,
        Polyline,
        Polygon,
        Rectangle,
        Circle,
        Ellipse
    }
}
