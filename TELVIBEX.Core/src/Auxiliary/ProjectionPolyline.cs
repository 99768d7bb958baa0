/*
 * Builds a straight-segment edge through a list of points as a degree-1 B-spline, and reads such
 * an edge back into its corner points. Create places knots at 0, 1, 2 and so on, one per point.
 * TryDiscretize recovers each interior knot as a corner between two parameters.
 */
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Auxiliary;

internal static class ProjectionPolyline
{
    internal static TopoDS_Edge Create(IReadOnlyList<Pnt> points)
    {
        if (points.Count < 2)
        {
            throw new ArgumentException("A polyline needs two points.", nameof(points));
        }

        using TColgp_Array1OfPnt poles = new(1, points.Count);
        using TColStd_Array1OfReal parameters = new(1, points.Count);
        using TColStd_Array1OfInteger multiplicities = new(1, points.Count);
        for (int index = 0; index < points.Count; index++)
        {
            poles.SetValue(index + 1, points[index]);
            // Knot values are the point indices, so three points give knots 0, 1 and 2.
            parameters.SetValue(index + 1, index);
            // End multiplicity 2 clamps the curve to its first and last points. Multiplicity 1
            // inside makes each pole a corner. For 3 points the multiplicities sum to 2+1+2 = 5,
            // which is poles + degree + 1.
            multiplicities.SetValue(index + 1, index == 0 || index == points.Count - 1 ? 2 : 1);
        }
        using Geom_BSplineCurve curve = new(poles, parameters, multiplicities, 1, false);
        using BRepBuilderAPI_MakeEdge edge = new(curve);
        if (!edge.IsDone())
        {
            throw new InvalidOperationException("Projection polyline could not be created.");
        }
        return edge.Edge();
    }

    /// <summary>
    /// Appends to points rather than replacing them, so several edges can feed one list. Returns
    /// false, with the list untouched, for any curve that is not a plain polyline.
    /// </summary>
    internal static bool TryDiscretize(BRepAdaptor_Curve adaptor, double first, double last, List<Pnt> points)
    {
        if (adaptor.GetCurveType() != GeomAbs_CurveType.BSplineCurve || adaptor.Degree() != 1 || adaptor.IsPeriodic() || adaptor.IsRational())
        {
            return false;
        }
        using Geom_BSplineCurve bspline = adaptor.BSpline();
        if (bspline is null)
        {
            return false;
        }
        // The start point is only added to an empty list, so chained edges do not repeat a shared
        // joint.
        if (points.Count == 0)
        {
            points.Add(adaptor.Value(first));
        }
        for (int knotIndex = 1; knotIndex <= bspline.NbKnots(); knotIndex++)
        {
            double parameter = bspline.Knot(knotIndex);
            // Strict bounds skip knots equal to first or last: the start was handled above and the
            // end is added below.
            if (parameter > first && parameter < last)
            {
                points.Add(adaptor.Value(parameter));
            }
        }
        points.Add(adaptor.Value(last));
        return true;
    }
}
