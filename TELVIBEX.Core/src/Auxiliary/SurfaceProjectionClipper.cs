/*
 * Projects the edges and free vertices of a shape onto a surface through a SurfaceMappingProjector
 * and gathers the results in one compound. Each edge is sampled in world space at nine parameters,
 * then bisected wherever the curve or its projection bends or the hit status changes. Consecutive
 * hits form a run, a miss ends it, and each run is thinned by Simplify into a polygon wire mapped
 * back through the inverse of toWorld. Vertices that lie on no edge become single projected
 * vertices, and their world positions and traversal indices are returned through the out lists.
 */
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using System;
using System.Collections.Generic;

namespace TELVIBEX.Core.Auxiliary;

internal static class SurfaceProjectionClipper
{
    internal static TopoDS_Shape Project(
        TopoDS_Shape source,
        Trsf toWorld,
        SurfaceMappingProjector projector,
        out IReadOnlyList<Pnt> sourcePoints,
        out IReadOnlyList<int> sourceIndices)
    {
        var points = new List<Pnt>();
        var indices = new List<int>();
        sourcePoints = points;
        sourceIndices = indices;
        if (source == null || source.IsNull())
            throw new InvalidOperationException("没有可投影的几何。");

        var toLocal = toWorld.Inverted();
        using var builder = new BRep_Builder();
        var result = new TopoDS_Compound();
        try
        {
            builder.MakeCompound(result);
            int evaluations = 0;
            // Every projector call goes through Hit, so the 300000 cap counts edge samples and
            // vertex projections together. A non-finite coordinate throws before reaching the
            // projector, and a failed projection yields null.
            Pnt? Hit(Pnt world)
            {
                if (++evaluations > 300000)
                    throw new InvalidOperationException("投影采样超过 x86 单对象限制，请减少图形数量。");
                if (!double.IsFinite(world.X) || !double.IsFinite(world.Y) || !double.IsFinite(world.Z))
                    throw new InvalidOperationException("投影坐标无效。");
                return projector.TryProject(world, out Pnt uv) ? uv : null;
            }

            int edgeCount = 0;
            int segments = 0;
            foreach (var edge in source.Edges(true))
            {
                if (++edgeCount > 50000)
                    throw new InvalidOperationException("投影曲线过多，请分批处理。");
                if (BRep_Tool.Degenerated(edge)) continue;
                var curve = new BRepAdaptor_Curve(edge);
                var run = new List<Pnt>();
                // A run becomes a wire only with at least two points, so a lone hit is dropped.
                // Segments are summed across all edges after simplification, so the 50000 cap
                // covers the whole shape.
                void Flush()
                {
                    if (run.Count > 1)
                    {
                        var polyline = Simplify(run);
                        segments += polyline.Count - 1;
                        if (segments > 50000)
                            throw new InvalidOperationException("投影分段过多，请简化模型或图形。");
                        using var wire = new BRepBuilderAPI_MakePolygon();
                        foreach (var point in polyline) wire.Add(point.Transformed(toLocal));
                        if (wire.IsDone()) builder.Add(result, wire.Wire());
                    }
                    run.Clear();
                }
                // A null ends the run. A point within 1e-9 of the last kept one is ignored, so a
                // repeated sample adds no zero-length segment.
                void Append(Pnt? point)
                {
                    if (point == null) { Flush(); return; }
                    if (run.Count == 0 || run[^1].Distance(point.Value) > 1e-9)
                        run.Add(point.Value);
                }
                Sample Evaluate(double t)
                {
                    Pnt world = curve.Value(t).Transformed(toWorld);
                    return new Sample(t, world, Hit(world));
                }
                // Splits further while the path through the middle is longer than 0.01, the middle
                // sits more than 0.0015 off the world chord, hit status changes over a
                // non-negligible span or, with all three samples hit, the projected chord exceeds
                // 0.5 or bends by more than 0.0015.
                void Refine(Sample a, Sample b, int depth)
                {
                    double midT = a.T + (b.T - a.T) / 2;
                    var middle = Evaluate(midT);
                    double bend = a.Source.Distance(middle.Source) + middle.Source.Distance(b.Source);
                    bool mixed = a.Hit.HasValue != middle.Hit.HasValue || middle.Hit.HasValue != b.Hit.HasValue;
                    bool divergent = bend > 0.01 || middle.Source.Distance(Mid(a.Source, b.Source)) > 0.0015 ||
                        (mixed && bend > 1e-8);
                    if (a.Hit != null && middle.Hit != null && b.Hit != null)
                        divergent |= a.Hit.Value.Distance(b.Hit.Value) > 0.5 ||
                            middle.Hit.Value.Distance(Mid(a.Hit.Value, b.Hit.Value)) > 0.0015;
                    if (divergent && depth < 32)
                    {
                        Refine(a, middle, depth + 1);
                        Refine(middle, b, depth + 1);
                    }
                    else
                    {
                        // Still divergent after 32 levels counts as a clip: the projector records
                        // it and the run is broken, so no straight wire joins the two sides.
                        if (divergent)
                        {
                            projector.RecordProjectionClip();
                            Append(null);
                        }
                        // If all three samples hit, the middle is dropped as straight enough. Near
                        // a miss it is kept, so a run ends as close to the boundary as sampling
                        // reached.
                        if (mixed || a.Hit == null || middle.Hit == null || b.Hit == null) Append(middle.Hit);
                        Append(b.Hit);
                    }
                }
                try
                {
                    double first = curve.FirstParameter();
                    double last = curve.LastParameter();
                    if (edge.Orientation() == TopAbs_Orientation.REVERSED)
                        (first, last) = (last, first);
                    if (!double.IsFinite(first) || !double.IsFinite(last))
                        throw new InvalidOperationException("投影曲线参数无效。");

                    var previous = Evaluate(first);
                    Append(previous.Hit);
                    // The first sample is appended separately because Refine only appends the far
                    // end of each interval.
                    for (int i = 1; i <= 8; i++)
                    {
                        var current = Evaluate(first + (last - first) * i / 8.0);
                        Refine(previous, current, 0);
                        previous = current;
                    }
                    Flush();
                }
                finally { curve.Dispose(); }
            }

            int vertexIndex = 0;
            // Avoiding EDGE visits only vertices outside any edge. vertexIndex counts every visit,
            // hit or not.
            using var explorer = new TopExp_Explorer(source, TopAbs_ShapeEnum.VERTEX, TopAbs_ShapeEnum.EDGE);
            while (explorer.More())
            {
                var worldPoint = BRep_Tool.Pnt(explorer.Current().ToVertex()).Transformed(toWorld);
                var uv = Hit(worldPoint);
                if (uv != null)
                    using (var made = new BRepBuilderAPI_MakeVertex(uv.Value.Transformed(toLocal)))
                    {
                        builder.Add(result, made.Vertex());
                        points.Add(worldPoint);
                        indices.Add(vertexIndex);
                    }
                vertexIndex++;
                explorer.Next();
            }
            if (result.NbChildren() == 0)
                throw new InvalidOperationException("图形完全位于工件投影范围之外，请移动图形或调整大小。");
            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    private static Pnt Mid(Pnt a, Pnt b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);

    private readonly record struct Sample(double T, Pnt Source, Pnt? Hit);

    /// <summary>
    /// Iterative Douglas–Peucker with an explicit stack. A span keeps only its ends when every
    /// inner point is within 0.0015 of the chord and the chord is at most 0.5 long. Otherwise it
    /// splits at the last new worst point beyond 0.0015, or at the middle index when it is only
    /// long. For example, five collinear points spanning 2 split at index 2, and each half of
    /// length 1 splits at its middle, so all five are kept.
    /// </summary>
    private static List<Pnt> Simplify(List<Pnt> points)
    {
        var keep = new bool[points.Count];
        keep[0] = keep[^1] = true;
        var stack = new Stack<(int A, int B)>();
        stack.Push((0, points.Count - 1));
        while (stack.Count > 0)
        {
            var (a, b) = stack.Pop();
            if (b - a < 2) continue;
            var pa = points[a]; var pb = points[b];
            double dx = pb.X - pa.X, dy = pb.Y - pa.Y, dz = pb.Z - pa.Z;
            double lengthSquared = dx * dx + dy * dy + dz * dz;
            int split = (a + b) / 2;
            double worst = 0;
            for (int i = a + 1; i < b; i++)
            {
                var p = points[i];
                double t = lengthSquared < 1e-20 ? 0 :
                    Math.Clamp(((p.X - pa.X) * dx + (p.Y - pa.Y) * dy + (p.Z - pa.Z) * dz) / lengthSquared, 0, 1);
                double distance = p.Distance(new Pnt(pa.X + t * dx, pa.Y + t * dy, pa.Z + t * dz));
                if (distance > worst) { worst = distance; if (distance > 0.0015) split = i; }
            }
            if (worst <= 0.0015 && lengthSquared <= 0.25) continue;
            keep[split] = true;
            stack.Push((a, split));
            stack.Push((split, b));
        }
        var reduced = new List<Pnt>();
        for (int i = 0; i < points.Count; i++) if (keep[i]) reduced.Add(points[i]);
        return reduced;
    }
}
