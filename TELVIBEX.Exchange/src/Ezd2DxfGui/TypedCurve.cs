/*
 * Sorts a list of sampled points into a line, circle, ellipse, rectangle, polygon or polyline, and
 * records the geometry each kind needs. TypedCurve only holds the result. CurveAnalyzer.Analyze
 * fills it in by testing the cases in a fixed order and returning at the first match, with
 * Polyline as the fallback. The optional entity type id can loosen the tolerances or force a type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ezd2DxfGui
{
    /// <summary>
    /// Which fields are meaningful depends on Type; the center, radius and axis fields are set only
    /// for Circle and Ellipse.
    /// </summary>
    public class TypedCurve
    {
        public CurveType Type { get; set; }
        public List<Point2D> Points { get; set; } = new();
        public bool Closed { get; set; }

        // Circle: center + radius
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double Radius { get; set; }

        // Ellipse: major axis vector + minor/major ratio
        public double MajorAxisX { get; set; }
        public double MajorAxisY { get; set; }
        /// <summary>
        /// Set only for Ellipse, as the smallest sampled radius divided by the largest, so it falls
        /// between 0 and 1.
        /// </summary>
        public double MinorRatio { get; set; }

        // Layer name
        public string Layer { get; set; } = "0";
    }

    public static class CurveAnalyzer
    {
        /// <summary>
        /// Points receives the caller's list itself, not a copy. A list with fewer than two points
        /// comes back as an empty or single-point Polyline.
        /// </summary>
        public static TypedCurve Analyze(List<Point2D> pts, string layer = "0", ushort entityTypeId = 0)
        {
            var curve = new TypedCurve { Points = pts, Layer = layer };

            // Minimum points: something like a point or tiny entity
            if (pts.Count < 2)
            {
                curve.Type = CurveType.Polyline;
                return curve;
            }

            // Check if closed
            curve.Closed = pts.Count > 2 &&
                Math.Abs(pts[0].X - pts[pts.Count - 1].X) < 0.01 &&
                Math.Abs(pts[0].Y - pts[pts.Count - 1].Y) < 0.01;

            // Just a line?
            if (pts.Count == 2)
            {
                curve.Type = CurveType.Line;
                return curve;
            }

            // Check for circle: must be closed and have enough points
            if (curve.Closed && pts.Count > 8)
            {
                // The repeated closing point is dropped so it isn't counted twice in the centroid
                // and radii.
                var noLast = pts.Take(pts.Count - 1).ToList();
                var cx = noLast.Average(p => p.X);
                var cy = noLast.Average(p => p.Y);
                var radii = noLast.Select(p => Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy))).ToArray();
                var avgR = radii.Average();

                if (avgR > 0.001)
                {
                    // Deviation is relative to the mean radius: radii 9.9 to 10.1 around a mean of
                    // 10 give 0.01, which passes as a circle.
                    var maxDev = radii.Max(r => Math.Abs(r - avgR)) / avgR;

                    // Circle (tight tolerance)
                    if (maxDev < 0.02 || (entityTypeId is 3 or 4) && maxDev < 0.05)
                    {
                        curve.Type = CurveType.Circle;
                        curve.CenterX = cx;
                        curve.CenterY = cy;
                        curve.Radius = avgR;
                        return curve;
                    }
                    
                    // Ellipse: moderate deviation with enough points
                    else if ((entityTypeId is 3 or 4) || (maxDev >= 0.02 && maxDev < 0.5 && pts.Count > 20))
                    {
                        var maxR = radii.Max();
                        var minR = radii.Min();

                        // The point at max radius defines the major axis
                        var idxMax = Array.IndexOf(radii, maxR);
                        var majorX = noLast[idxMax].X - cx;
                        var majorY = noLast[idxMax].Y - cy;
                        var majorR = Math.Sqrt(majorX * majorX + majorY * majorY);

                        curve.Type = CurveType.Ellipse;
                        curve.CenterX = cx;
                        curve.CenterY = cy;
                        curve.MajorAxisX = majorX;
                        curve.MajorAxisY = majorY;
                        // majorR is measured from the same point as maxR, so this equals minR
                        // divided by maxR.
                        curve.MinorRatio = minR / majorR;
                        curve.Radius = majorR; // approximate radius
                        return curve;
                    }
                }
            }

            // Rectangle: closed, few distinct corner coordinates
            if (curve.Closed && pts.Count >= 4 && pts.Count <= 200)
            {
                // Rectangle entity type
                if (entityTypeId == 5)
                {
                    curve.Type = CurveType.Rectangle;
                    return curve;
                }
                
                // Coordinates are rounded to two decimals before counting; the closing point
                // repeats the first, so it adds no new values.
                var xVals = pts.Select(p => Math.Round(p.X, 2)).Distinct().Count();
                var yVals = pts.Select(p => Math.Round(p.Y, 2)).Distinct().Count();

                // Rectangle-like: at most 4 distinct X positions and 6 distinct Y positions
                if (xVals <= 4 && yVals <= 6 && pts.Count <= 20)
                {
                    curve.Type = CurveType.Rectangle;
                    return curve;
                }
            }

            // Polygon entity type
            if (entityTypeId == 6 && curve.Closed)
            {
                curve.Type = CurveType.Polygon;
                return curve;
            }

            // Open shape entity whose ends nearly meet: treat as closed
            if (!curve.Closed && (entityTypeId is 3 or 4 or 5 or 6))
            {
                var dx = pts[0].X - pts[pts.Count - 1].X;
                var dy = pts[0].Y - pts[pts.Count - 1].Y;
                var chordLen = Math.Sqrt(dx * dx + dy * dy);
                // Gap compared with the bounding box diagonal
                double maxRadius = 0;
                var minX = pts.Min(p => p.X); var maxX = pts.Max(p => p.X);
                var minY = pts.Min(p => p.Y); var maxY = pts.Max(p => p.Y);
                maxRadius = Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY));
                
                // A 10 by 10 extent has a diagonal of 14.14, and a gap of 0.5 gives 0.035, so the
                // shape is marked closed. If all points coincide the extent is zero and the shape
                // stays open.
                if (maxRadius > 0 && chordLen / maxRadius < 0.05)
                    curve.Closed = true;
            }

            // Closed shapes that matched nothing above also end up here as polylines.
            curve.Type = CurveType.Polyline;
            return curve;
        }
    }
}
