/*
 * Limits the tolerance loss of a general affine transform on a solid. For each vertex, edge and
 * face of the source it raises the tolerance of the transformed counterpart, then re-attaches
 * parameter curves on spline and Bézier faces. Preserve needs a BRepBuilderAPI_GTransform whose
 * result is already built, because it looks up every modified subshape through it.
 */
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Topology;

/// <summary>
/// Preserves B-Rep continuity after OCCT applies a global affine transform by widening the
/// tolerances of the modified vertices, edges and faces and re-binding their parameter curves.
/// </summary>
internal static class SolidAffineBoundaryRepair
{
    internal static void Preserve(TopoDS_Shape original, BRepBuilderAPI_GTransform transform,
        gp_GTrsf affine, double maximumStretch)
    {
        if (!double.IsFinite(maximumStretch) || maximumStretch <= 0d)
            throw new ArgumentOutOfRangeException(nameof(maximumStretch));
        using var builder = new BRep_Builder();
        double linearMagnitude = 0d;
        // The largest absolute entry of the 3x3 linear part stands for the transform's scale; the
        // translation is ignored.
        for (int r = 1; r <= 3; r++)
            for (int c = 1; c <= 3; c++)
                linearMagnitude = Math.Max(linearMagnitude, Math.Abs(affine.Value(r, c)));
        if (!double.IsFinite(linearMagnitude) || linearMagnitude <= 0d)
            throw new ArgumentException("The affine transform has no finite scale.", nameof(affine));
        // This is the ratio of the requested stretch to that scale, never below 1. Example: a
        // uniform scale of 2 with maximumStretch 3 gives 1.5, and with maximumStretch 2 it gives
        // 1.
        double handwrittenScale = Math.Max(1d, maximumStretch / linearMagnitude);

        foreach (TopoDS_Vertex vertex in original.Vertices(skipNull: true))
        {
            using var changed = transform.ModifiedShape(vertex);
            // The new tolerance is the larger of the source tolerance times maximumStretch and the
            // transformed tolerance times the factor above. For example, a source tolerance of
            // 1e-7 with a stretch of 2 yields at least 2e-7.
            builder.UpdateVertex(changed.ToVertex(),
                Math.Max(BRep_Tool.Tolerance(vertex) * maximumStretch,
                    BRep_Tool.Tolerance(changed.ToVertex()) * handwrittenScale));
        }
        foreach (TopoDS_Edge edge in original.Edges(skipNull: true))
        {
            using var changed = transform.ModifiedShape(edge);
            builder.UpdateEdge(changed.ToEdge(),
                Math.Max(BRep_Tool.Tolerance(edge) * maximumStretch,
                    BRep_Tool.Tolerance(changed.ToEdge()) * handwrittenScale));
        }

        foreach (TopoDS_Face originalFaceShape in original.Faces(skipNull: true))
        {
            using var changedFaceShape = transform.ModifiedShape(originalFaceShape);
            using TopoDS_Face changedFace = changedFaceShape.ToFace();
            builder.UpdateFace(changedFace,
                Math.Max(BRep_Tool.Tolerance(originalFaceShape) * maximumStretch,
                    BRep_Tool.Tolerance(changedFace) * handwrittenScale));
            using var originalSurface = BRep_Tool.Surface(originalFaceShape);
            // Only spline and Bézier faces get their parameter curves rebound.
            if (originalSurface is not (Geom_BSplineSurface or Geom_BezierSurface))
                continue;
            foreach (TopoDS_Edge edge in originalFaceShape.Edges(skipNull: true))
            {
                // Seam edges carry two parameter curves on one face, so they are skipped.
                if (BRep_Tool.IsClosed(edge, originalFaceShape)) continue;
                double first = 0d, last = 0d;
                using var curve = BRep_Tool.Curve(edge, ref first, ref last);
                if (!BRep_Tool.Degenerated(edge) && curve is not (Geom_BSplineCurve or Geom_BezierCurve))
                    continue;
                // This call overwrites first and last, so the range set below is that of the
                // parameter curve.
                var pcurve = BRep_Tool.CurveOnSurface(edge, originalFaceShape, ref first, ref last);
                if (pcurve is null) continue;
                try
                {
                    using var changedEdgeShape = transform.ModifiedShape(edge);
                    TopoDS_Edge changedEdge = changedEdgeShape.ToEdge();
                    try
                    {
                        // Reuses the source face's UV curve on the transformed edge and face.
                        builder.UpdateEdge(changedEdge, pcurve, changedFace,
                            BRep_Tool.Tolerance(edge) * maximumStretch);
                        builder.Range(changedEdge, changedFace, first, last);
                    }
                    finally { changedEdge.Dispose(); }
                }
                finally { pcurve.Dispose(); }
            }
        }
    }
}
