/*
 * Cuts selected paths apart where they cross one another or themselves, and keeps the pieces
 * between the cut windows. Run samples each body's first wire through TrimAlgorithm helpers into
 * (length, point) pairs. It collects cut positions per body from non-adjacent edge intersections
 * and from pairwise extrema between bodies. _ComputeKeptRanges then turns each cut list into kept
 * length ranges. Every body with cuts is deselected and deleted, and each kept range is rebuilt as
 * a new path on the original layer.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Geom;
using TELVIBEX.Common;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Editors.Toolkits;

/// <summary>
/// 线交处理算法：检测选中路径中相互交叉的部分，以交叉点为中心向两侧各切除指定长度，
/// 并将保留下来的区段作为新路径（沿用原始图层）写回文档。
/// </summary>
internal static class RemoveCrossingsAlgorithm
{
    /// <summary>判定两条曲线相交（距离小于此阈值即视为接触），厘米制。</summary>
    private const double INTERSECT_TOL = 1e-4;

    /// <summary>
    /// 按节点顺序执行线交处理的批处理逻辑。
    /// </summary>
    /// <param name="orderedBodies">按用户选择顺序排列的路径节点（至少 1 个）。</param>
    /// <param name="crossingLenMm">切除的总长度，以交叉点为中心向两侧各切除一半。</param>
    /// <param name="wsCtrl">工作区控制器，用于在删除前更新选区。</param>
    /// <returns>
    /// 元组：<c>Processed</c> 成功处理的节点数；
    /// <c>Skipped</c> 因无交点或无有效几何而跳过的节点数；
    /// <c>OtherModified</c> 新创建的保留区段路径数。
    /// 若输入为空则返回 (0, 节点数, 0)。
    /// </returns>
    public static (int Processed, int Skipped, int OtherModified) Run(
        IList<Body> orderedBodies,
        double crossingLenMm,
        WorkspaceController wsCtrl)
    {
        // Null input returns (0, 0, 0), and an empty list also returns (0, 0, 0).
        if (orderedBodies is null || orderedBodies.Count < 1)
            return (0, orderedBodies?.Count ?? 0, 0);

        // 半长：切除总长的一半，从交叉中心向两侧各延伸的距离。
        double halfLen = crossingLenMm * 0.5;

        var doc = CoreContext.Current!.Document;
        var processedEntities = new Dictionary<Body, (
            TopoDS_Shape Brep,
            List<(double Length, Pnt P)> Samples,
            double TotalLength,
            bool IsClosed,
            CurveIntersectionBounds Bounds)>();

        // ── 预计算每条 Body 的采样数据 ──────────────────────────────
        foreach (var b in orderedBodies)
        {
            // A body with no located shape, no wire, fewer than two samples or a length below
            // INTERSECT_TOL is left out of processedEntities. Its cut list then stays empty, so
            // the final loop counts it as skipped.
            var brep = TrimAlgorithm._LocateInWorld(b);
            if (brep is null) continue;

            var wire = TrimAlgorithm._ExtractFirstWire(brep);
            if (wire is null) continue;

            var samples = TrimAlgorithm._SampleWire(wire, out double total, out bool isClosed);
            if (samples.Count < 2 || total < INTERSECT_TOL) continue;

            processedEntities[b] = (brep, samples, total, isClosed, CurveIntersectionBounds.FromShape(brep));
        }

        // ── 每条 Body 的切点列表 ───────────────────
        var modifiedBodiesInfo = orderedBodies.ToDictionary(b => b, _ => new List<double>());

        // ── 自相交：同一条 Body 内不相邻的边相交时，也在交点处切除 ─────────────
        foreach (var b in orderedBodies)
        {
            if (!processedEntities.TryGetValue(b, out var entityInfo)) continue;
            _AddSelfIntersectionCuts(entityInfo.Brep, entityInfo.Samples, modifiedBodiesInfo[b]);
        }

        // ── 计算所有 Body 间的交点 ──────────────────────────────
        for (int i = 0; i < orderedBodies.Count; i++)
        {
            if (!processedEntities.TryGetValue(orderedBodies[i], out var infoA)) continue;

            // Each unordered pair is tested once and only PointOnShape1 is projected, so a
            // crossing adds a cut only to the earlier body, orderedBodies[i]. For bodies [A, B]
            // crossing once, A gets one cut, and B, with no other crossings, is skipped.
            for (int j = i + 1; j < orderedBodies.Count; j++)
            {
                if (!processedEntities.TryGetValue(orderedBodies[j], out var infoB)) continue;

                // 两条 Body 包围盒间距超过容差时，几何上不可能相交，跳过
                // BRepExtrema 求解。
                if (infoA.Bounds.IsSeparatedFrom(infoB.Bounds, INTERSECT_TOL)) continue;

                // An exception from the extrema solver drops this pair without adding cuts.
                try
                {
                    var distanceOp = new BRepExtrema_DistShapeShape(infoA.Brep, infoB.Brep);
                    // Solutions are counted from 1, and every solution point becomes a cut once
                    // the minimum distance is within tolerance.
                    if (distanceOp.IsDone() &&
                        distanceOp.NbSolution() >= 1 &&
                        distanceOp.Value() <= INTERSECT_TOL)
                    {
                        for (int k = 1; k <= distanceOp.NbSolution(); k++)
                        {
                            var pt = distanceOp.PointOnShape1(k);
                            // Projections below zero are ignored.
                            var s1 = TrimAlgorithm._ProjectToSamples(infoA.Samples, pt);
                            if (s1 >= 0)
                                modifiedBodiesInfo[orderedBodies[i]].Add(s1);
                        }
                    }
                }
                catch { }
            }
        }

        // ── 切除交点处的路径 ───────────────────────────
        int actualProcessed = 0;
        int skipped = 0;
        int replacedCount = 0;

        foreach (var b in orderedBodies)
        {
            if (modifiedBodiesInfo[b].Count == 0)
            {
                skipped++;
                continue;
            }

            if (!processedEntities.TryGetValue(b, out var entityInfo))
            {
                skipped++;
                continue;
            }

            var keptRanges = _ComputeKeptRanges(
                modifiedBodiesInfo[b],
                halfLen,
                entityInfo.TotalLength,
                entityInfo.IsClosed);

            var originalLayer = b.Layer;

            // The body is dropped from the selection before SafeDelete removes it. It is deleted
            // before any replacement is added, so a body whose ranges all fail to rebuild is
            // removed and still counted as processed.
            wsCtrl.Selection.ChangeEntitySelection(Array.Empty<InteractiveEntity>(), new InteractiveEntity[] { b });
            doc.SafeDelete([b]);

            foreach (var range in keptRanges)
            {
                var keptSub = TrimAlgorithm._SampleRange(entityInfo.Samples, range.startS, range.endS, entityInfo.TotalLength, entityInfo.IsClosed);
                if (keptSub.Count < 2) continue;

                var newCurve = TrimAlgorithm._CreatePathCurve(keptSub);
                if (newCurve is null) continue;

                var newBody = Body.Create(newCurve);
                newBody.Position = new Pnt(0, 0, 0);

                // The layer is copied only when the original had one; otherwise the new body keeps
                // its default.
                if (originalLayer is not null)
                    newBody.Layer = originalLayer;

                doc.Add(newBody);
                replacedCount++;
            }

            actualProcessed++;
        }

        return (actualProcessed, skipped, replacedCount);
    }

    /// <summary>
    /// Sorts the cuts and drops any within 1e-6 of the previous kept cut. It returns the stretches
    /// of [0, totalLen] that lie outside a window of halfLen on each side of every cut.
    /// </summary>
    private static List<(double startS, double endS)> _ComputeKeptRanges(List<double> cutsRaw, double halfLen, double totalLen, bool isClosed)
    {
        var cuts = cutsRaw.OrderBy(x => x).ToList();
        var sortedCuts = new List<double>();
        foreach (var c in cuts)
        {
            if (sortedCuts.Count == 0 || c - sortedCuts[sortedCuts.Count - 1] > 1e-6)
                sortedCuts.Add(c);
        }

        var keptRanges = new List<(double, double)>();

        if (sortedCuts.Count == 0)
        {
            keptRanges.Add((0, totalLen));
        }
        else if (isClosed)
        {
            for (int i = 0; i < sortedCuts.Count; i++)
            {
                double c1 = sortedCuts[i];
                // On a closed path the last cut pairs with the first cut shifted by totalLen, so
                // one range wraps past the end. With total 100, halfLen 5 and cuts [10, 60], the
                // ranges are (15, 55) and (65, 105), and the value above totalLen goes to
                // _SampleRange together with isClosed.
                double c2 = (i + 1 < sortedCuts.Count) ? sortedCuts[i + 1] : (sortedCuts[0] + totalLen);
                
                double s1 = c1 + halfLen;
                double s2 = c2 - halfLen;
                
                // Cuts closer than 2 × halfLen leave no span between their windows, so nothing is
                // kept there.
                if (s2 > s1 + 1e-6) keptRanges.Add((s1, s2));
            }
        }
        else
        {
            // Windows are clipped to [0, totalLen] and lastEnd tracks the furthest removed point,
            // so overlapping windows merge. With total 100, halfLen 5 and cuts [30, 32, 80], the
            // kept ranges are (0, 25), (37, 75) and (85, 100).
            double lastEnd = 0;
            foreach (var c in sortedCuts)
            {
                double bl = Math.Max(0, c - halfLen);
                double br = Math.Min(totalLen, c + halfLen);
                
                if (bl > lastEnd + 1e-6)
                    keptRanges.Add((lastEnd, bl));
                
                lastEnd = Math.Max(lastEnd, br);
            }
            
            if (lastEnd < totalLen - 1e-6)
                keptRanges.Add((lastEnd, totalLen));
        }

        // Spans no longer than 0.01% of the length, with a floor of 1e-6, are dropped; for total
        // 100 the limit is 0.01.
        double minSpan = Math.Max(totalLen * 1e-4, 1e-6);
        return keptRanges.Where(r => r.Item2 - r.Item1 > minSpan).ToList();
    }

    /// <summary>
    /// 在同一条 Body 内部搜索不相邻的边之间的交点，
    /// 将其求得的参数 s 一并加入 <paramref name="cuts"/>，以便在交点处切除。
    /// 共享端点的相邻边不视为相交。
    /// </summary>
    private static void _AddSelfIntersectionCuts(
        TopoDS_Shape brep,
        List<(double Length, Pnt P)> samples,
        List<double> cuts)
    {
        // 收集线框中的所有边
        var edges = new List<TopoDS_Edge>();
        // Any exception while reading the wire or its edges ends the search with no cuts added.
        try
        {
            var wire = TrimAlgorithm._ExtractFirstWire(brep);
            if (wire is null) return;

            var edgeExp = new TopExp_Explorer(wire, TopAbs_ShapeEnum.TopAbs_EDGE);
            while (edgeExp.More())
            {
                edges.Add(TopoDS.Edge(edgeExp.Current()));
                edgeExp.Next();
            }
        }
        catch { return; }

        // With fewer than two edges there are no pairs to test.
        if (edges.Count < 2) return;

        var edgeBounds = edges.Select(edge => CurveIntersectionBounds.FromShape(edge)).ToArray();
        var edgeEndpoints = edges.Select(static edge => _GetEdgeEndpoints(edge)).ToArray();

        for (int i = 0; i < edges.Count; i++)
        {
            for (int j = i + 1; j < edges.Count; j++)
            {
                if (edgeBounds[i].IsSeparatedFrom(edgeBounds[j], INTERSECT_TOL)) continue;
                // Pairs with any endpoints within 1e-5 of each other are skipped. This covers
                // adjacent edges and, on a closed wire, the first and last edges.
                if (_EdgesShareEndpoint(edgeEndpoints[i], edgeEndpoints[j])) continue;

                try
                {
                    var dist = new BRepExtrema_DistShapeShape(edges[i], edges[j]);
                    if (!dist.IsDone() || dist.NbSolution() < 1 || dist.Value() > INTERSECT_TOL)
                        continue;

                    for (int k = 1; k <= dist.NbSolution(); k++)
                    {
                        var pt = dist.PointOnShape1(k);
                        // Only the point on edge i is projected onto the body's samples, and
                        // negative projections are ignored.
                        double s = TrimAlgorithm._ProjectToSamples(samples, pt);
                        if (s >= 0)
                            cuts.Add(s);
                    }
                }
                catch { }
            }
        }
    }

    /// <summary>获取边的两个端点坐标。</summary>
    private static Pnt[] _GetEdgeEndpoints(TopoDS_Edge edge)
    {
        // Collects every vertex the explorer yields. On any exception it returns an empty array,
        // which makes _EdgesShareEndpoint return false, so that pair is still tested.
        try
        {
            var verts = new List<Pnt>();
            var vertExp = new TopExp_Explorer(edge, TopAbs_ShapeEnum.TopAbs_VERTEX);
            while (vertExp.More())
            {
                verts.Add(BRep_Tool.Pnt(TopoDS.Vertex(vertExp.Current())));
                vertExp.Next();
            }
            return verts.ToArray();
        }
        catch { return Array.Empty<Pnt>(); }
    }

    /// <summary>判断两条边是否共享任一端点。</summary>
    private static bool _EdgesShareEndpoint(Pnt[] a, Pnt[] b)
    {
        // An empty array on either side returns false.
        foreach (var p in a)
            foreach (var q in b)
                if (p.Distance(q) < 1e-5) return true;
        return false;
    }
}
