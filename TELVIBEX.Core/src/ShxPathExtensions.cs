/*
 * Converts an SHX glyph path into segment objects, narrowing double coordinates to float PointF. A
 * line keeps its two endpoints, and an arc keeps its center, radius and angles. Any other path
 * type yields nothing, giving an empty sequence.
 */
using System.Collections.Generic;
using IxMilia.Shx;
using TELVIBEX.Core.Shapes;

public static class ShxPathExtensions
{
    /// <summary>
    /// An iterator, so the conversion runs only when the result is enumerated.
    /// </summary>
    public static IEnumerable<ShxGeoSegment> ToGeometries(this ShxGlyphPath path)
    {
        switch (path)
        {
            case ShxLine line:
                var geoLine = new ShxGeoLine
                {
                    P1 = new System.Drawing.PointF((float)line.P1.X, (float)line.P1.Y),
                    P2 = new System.Drawing.PointF((float)line.P2.X, (float)line.P2.Y)
                };
                yield return geoLine;
                break;
            // The angles are copied as they are, with no unit conversion.
            case ShxArc arc:
                var geoArc = new ShxGeoArc
                {
                    Center = new System.Drawing.PointF((float)arc.Center.X, (float)arc.Center.Y),
                    Radius = (float)arc.Radius,
                    StartAngle = (float)arc.StartAngle,
                    EndAngle = (float)arc.EndAngle
                };
                yield return geoArc;
                break;
        }
    }
}
