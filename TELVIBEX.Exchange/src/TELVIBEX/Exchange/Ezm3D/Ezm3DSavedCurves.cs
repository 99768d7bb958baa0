/*
 * Turns the Frame3D and Filled3D polyline curves of an EZM3D object into an OCCT compound, with
 * one sub-compound for each non-empty list and one wire for each curve. Create wraps that compound
 * as ArchivedSurfaceTracks. TryGetPlanarTranslation runs separately and does not build geometry.
 * It checks that every curve lies at one Z height and that each frame curve, shifted in XY, traces
 * its matching 2D outline. If so, it returns the vector that moves the curves onto those outlines
 * at Z = 0.
 */
using System.IO;
using System.Threading;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange.Ezm3D;

/// <summary>
/// 将 EZM3D 已保存三维曲线记录转换为运行时几何图元。
/// 仅支持 Kind 9 的折线段记录；其他曲线类型会被拒绝。
/// </summary>
internal static class Ezm3DSavedCurves
{
    internal static ArchivedSurfaceTracks Create(EzmObjectBase source,
        CancellationToken cancellation)
    {
        // The compound is disposed when Create returns, so only the ArchivedSurfaceTracks result
        // outlives this call.
        using var geometry = CreateGeometry(source, cancellation);
        return ArchivedSurfaceTracks.FromGeometry(geometry);
    }
    internal static TopoDS_Shape CreateGeometry(EzmObjectBase source,
        CancellationToken cancellation)
    {
        using var builder = new BRep_Builder();
        using var compound = new TopoDS_Compound();
        // The compound must be initialised as empty before Append can add children to it.
        builder.MakeCompound(compound);
        // Frame3D is appended before Filled3D, and an empty list adds nothing, so the result can
        // hold zero, one or two sub-compounds.
        Append(source.Frame3D, compound, builder, cancellation);
        Append(source.Filled3D, compound, builder, cancellation);
        using var identity = new TopLoc_Location();
        // Moved with an identity location returns a separate shape with unchanged placement, and
        // that shape is what leaves this method while the local compound is disposed.
        return compound.Moved(identity);
    }

    private static void Append(IReadOnlyList<EzmEntity> curves,
        TopoDS_Compound geometry, BRep_Builder builder,
        CancellationToken cancellation)
    {
        if (curves.Count == 0)
            return;
        using var curveCompound = new TopoDS_Compound();
        builder.MakeCompound(curveCompound);
        foreach (var curve in curves)
        {
            // Only kind 9 curves with at least two vertices and no matrix are accepted; any other
            // curve aborts the whole conversion instead of being skipped.
            if (curve.Kind != 9 || curve.VertexCount < 2 ||
                curve.Matrix != null)
                throw new InvalidDataException(
                    "此 EZM3D 已存三维曲线类型尚未支持转换。");

            using var polygonBuilder = new BRepBuilderAPI_MakePolygon();
            for (var i = 0; i < curve.VertexCount; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                var vertex = curve.Vertex(i);
                // The first vertex must have Type 1 and every later vertex Type 0, so types 1,0,0
                // pass and 1,0,2 throws.
                if (vertex.Type != (i == 0 ? 1 : 0))
                    throw new InvalidDataException(
                        "此 EZM3D 已存三维轨迹包含非折线段。");
                var p = vertex.Position;
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) ||
                    !double.IsFinite(p.Z))
                    throw new InvalidDataException(
                        "EZM3D 已存三维轨迹坐标无效。");
                polygonBuilder.Add(new Pnt(p.X, p.Y, p.Z));
            }
            // The wire is closed only when the curve is flagged closed and its endpoints are more
            // than 1e-8 apart, so a last vertex that already repeats the first adds no extra
            // segment.
            if (curve.CurveProperties is { Closed: not 0 } &&
                Distance(curve.Vertex(0).Position,
                    curve.Vertex(curve.VertexCount - 1).Position) > .00000001)
                polygonBuilder.Close();
            // The builder reports not done when it produced no edge, for example when all points
            // coincide.
            if (!polygonBuilder.IsDone())
                throw new InvalidDataException(
                    "EZM3D 已存三维轨迹缺少有效线段。");
            using var wire = polygonBuilder.Wire();
            builder.Add(curveCompound, wire);
        }
        builder.Add(geometry, curveCompound);
    }

    /// <summary>
    /// Mismatches return false rather than throwing; only cancellation throws here.
    /// </summary>
    internal static bool TryGetPlanarTranslation(EzmObjectBase source,
        IReadOnlyList<Pnt2d[]> outlines, CancellationToken cancellation,
        out Vec flatten)
    {
        flatten = default;
        // Both lists must be non-empty, and there must be exactly one outline for each frame
        // curve.
        if (source.Filled3D.Count == 0 || source.Frame3D.Count == 0 ||
            source.Frame3D.Count != outlines.Count)
            return false;
        var firstSourceOutline = outlines[0];
        if (firstSourceOutline.Length < 2)
            return false;
        var firstVertex = source.Frame3D[0].Vertex(0);
        var firstSource = firstVertex.Position;
        // Example: a first frame vertex at (12, 5, 3) and a first outline point at (2, 1) give a
        // delta of (10, 4), and later a flatten vector of (-10, -4, -3).
        var deltaX = firstSource.X - firstSourceOutline[0].X;
        var deltaY = firstSource.Y - firstSourceOutline[0].Y;
        // Every frame curve is capped at 4096 vertices before any translated array is allocated.
        foreach (var curve in source.Frame3D)
            if (curve.VertexCount > 4096)
                return false;

        for (var frameIndex = 0; frameIndex < outlines.Count; frameIndex++)
        {
            cancellation.ThrowIfCancellationRequested();
            var sourceOutline = outlines[frameIndex];
            var sourceCurve = source.Frame3D[frameIndex];
            if (sourceOutline.Length is < 2 or > 4096)
                return false;
            var translated = new Pnt2d[sourceCurve.VertexCount];
            for (var i = 0; i < translated.Length; i++)
            {
                firstVertex = sourceCurve.Vertex(i);
                var position = firstVertex.Position;
                // Every frame vertex must share the first vertex's Z within 1e-7.
                if (Math.Abs(position.Z - firstSource.Z) > .0000001)
                    return false;
                translated[i] = new Pnt2d(position.X - deltaX,
                    position.Y - deltaY);
            }
            // The start points must coincide, and the check runs in both directions, so each
            // polyline's vertices lie within 0.05 of the other polyline.
            if (translated[0].Distance(sourceOutline[0]) > .0000001 ||
                !FollowsOutline(translated, sourceOutline, .05, cancellation) ||
                !FollowsOutline(sourceOutline, translated, .05, cancellation))
                return false;
        }
        // Filled3D curves are checked only for Z height; their XY positions are not compared with
        // the outlines.
        foreach (var curve in source.Filled3D)
            for (var i = 0; i < curve.VertexCount; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                firstVertex = curve.Vertex(i);
                if (Math.Abs(firstVertex.Position.Z - firstSource.Z) >
                    .0000001)
                    return false;
            }
        flatten = new Vec(-deltaX, -deltaY, -firstSource.Z);
        return true;
    }

    /// <summary>
    /// Returns true when every point lies within tolerance of some segment of outline. An empty
    /// points array gives true, and an outline with one point has no segments, so it gives false
    /// for any point.
    /// </summary>
    private static bool FollowsOutline(Pnt2d[] points, Pnt2d[] outline,
        double tolerance, CancellationToken cancellation)
    {
        var tolerance2 = tolerance * tolerance;
        foreach (var point in points)
        {
            cancellation.ThrowIfCancellationRequested();
            var found = false;
            for (var i = 1; i < outline.Length; i++)
            {
                var from = outline[i - 1];
                var to = outline[i];
                var dx = to.X - from.X;
                var dy = to.Y - from.Y;
                var length2 = dx * dx + dy * dy;
                // The point is projected onto the segment, with the ratio clamped to [0, 1], and a
                // zero-length segment uses its start point. Example: for segment (0,0)-(10,0) and
                // point (4, 0.03), ratio = 0.4 and the distance is 0.03, which is within 0.05.
                var ratio = length2 == 0
                    ? 0
                    : Math.Clamp(((point.X - from.X) * dx + (point.Y - from.Y) * dy) / length2, 0, 1);
                var distanceX = point.X - from.X - ratio * dx;
                var distanceY = point.Y - from.Y - ratio * dy;
                if (distanceX * distanceX + distanceY * distanceY <=
                    tolerance2)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
                return false;
        }
        return true;
    }
    /// <summary>
    /// Euclidean 3D distance, used only to decide whether a closed curve needs an extra closing
    /// segment.
    /// </summary>
    private static double Distance(EzmPoint a, EzmPoint b) =>
        new Pnt(a.X, a.Y, a.Z).Distance(new Pnt(b.X, b.Y, b.Z));
}
