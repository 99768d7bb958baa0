/*
 * Cuts flattened text geometry into pieces along X and moves each piece so its centre sits at the
 * origin, ready for placement on a rotary axis. The public entry points choose the cut positions:
 * field width, measured character gaps, equal counts, explicit cuts, bounds, or calibrated bands.
 * They then send the shape down one of three paths: edges only, free vertices only, or both
 * together when mixed geometry is preserved. Edges are either copied whole into a segment or
 * turned into XY polylines and clipped per band, while free vertices are assigned to bands by X.
 * Every segment keeps NativeFragment pairs linking each source sub-shape to its moved copy, and
 * ClipSourceTracks applies the same half-open X clipping to laser tracks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// Splits a flattened text BRep into rotary chunks. Text has no story/field
/// anchors, so chunks cannot be defined as [start, end) body spans; each field
/// width becomes a cut position on the text's X axis.
///
/// Edge geometry is split by edge X extents or, for band clipping, by
/// discretized polylines clipped to each band. Free vertices (bitmap point
/// clouds) are assigned to bands by their X position.
/// </summary>
public static class RotaryTextSplitter
{
    // ── Curve discretization parameters ──
    private const double CurveSplitDeflectionMm = 0.005;
    /// <summary>
    /// A chord longer than this is always split again, even when the curve midpoint lies on it.
    /// This keeps long, nearly straight spans from collapsing into one segment that would later be
    /// clipped with too little resolution.
    /// </summary>
    private const double CurveSplitMaxChordMm = 0.5;
    /// <summary>
    /// The recursion stops at this depth whether or not the tolerances are met, so one edge yields
    /// at most 2^20 polyline steps.
    /// </summary>
    private const int CurveSplitMaxDepth = 20;

    /// <summary>
    /// The result of every split. Shape lives in local coordinates: content is translated by
    /// SourceToSegment so that CenterXMm and the shared Y midpoint land on the origin. XMin, XMax,
    /// window and clip bounds all stay in source coordinates.
    /// </summary>
    public sealed class TextSegment
    {
        /// <summary>Native source fragments carried by this exposure segment.</summary>
        internal IReadOnlyList<NativeFragment> Fragments { get; init; } =
            Array.Empty<NativeFragment>();

        /// <summary>Segment geometry, translated to the segment's local origin.</summary>
        public TopoDS_Shape Shape { get; init; }

        /// <summary>
        /// Always a pure translation by (-centre X, -Y midpoint, 0) in this class.
        /// SplitMixedAtBands inverts it to bring a part back to source position before applying a
        /// common translation.
        /// </summary>
        public Trsf SourceToSegment { get; init; } = Trsf.Identity;

        /// <summary>True when stroke Z should be flattened to the plane.</summary>
        public bool FlattenStrokeZ { get; init; }

        /// <summary>Segment width along X.</summary>
        public double WidthMm { get; init; }

        /// <summary>Exposure center in source text coordinates (mm).</summary>
        public double CenterXMm { get; init; }

        /// <summary>
        /// Source X extent of the content actually kept. For clipped bands this is the clipped
        /// polyline or vertex extent, which can be narrower than the window.
        /// </summary>
        public double XMin { get; init; }
        public double XMax { get; init; }

        /// <summary>Hold window and clip bounds in source coordinates.</summary>
        public double WindowMin { get; init; }
        public double WindowMax { get; init; }
        public double ClipMin { get; init; }
        public double ClipMax { get; init; }

        /// <summary>
        /// Every segment built in this class leaves this at its default of true.
        /// </summary>
        public bool HasExposure { get; init; } = true;
    }

    /// <summary>One native split interval. The center is geometric, not text quota.</summary>
    public sealed class SplitBand
    {
        public double WindowMin { get; init; }
        public double WindowMax { get; init; }
        public double ClipMin { get; init; }
        public double ClipMax { get; init; }
        /// <summary>
        /// Taken from the window, not the clip range. A window of [10, 20] with a clip of [8, 22]
        /// gives 15. It is used as the segment centre whenever bands are centred on the band rather
        /// than on the content.
        /// </summary>
        public double CenterXMm => (WindowMin + WindowMax) / 2.0;
    }
    /// <summary>
    /// Pairs a source EDGE/VERTEX of the original text BRep with its geometry
    /// in segment coordinates.
    /// </summary>
    internal sealed record NativeFragment(TopoDS_Shape Source, TopoDS_Shape Geometry);

    /// <summary>
    /// Splits flat text into rotary segments by field width or, with
    /// <paramref name="byCharacter"/>, by measured character clusters. A positive
    /// <paramref name="charCount"/> falls back to equal-width bands when the
    /// measured count differs.
    /// </summary>
    public static List<TextSegment> Split(
        TopoDS_Shape flatTextBRep,
        double      fieldWidthMm,
        bool        byCharacter = false,
        int         charCount   = 0,
        bool        preserveMixedGeometry = false)
    {
        // Chooses a path from the geometry type, then either keeps whole edges (a single field or
        // character clusters) or clips edge polylines into equal-width bands. A null or empty
        // shape gives an empty list.
        var result = new List<TextSegment>();
        if (flatTextBRep == null || flatTextBRep.IsNull()) return result;

        // Free vertices (bitmap points) are split on their own; mixed
        // geometry is split band by band.
        var freeVerts = CollectFreeVertices(flatTextBRep);
        // The mixed path is taken only when it is requested and the shape holds both free vertices
        // and edges.
        if (preserveMixedGeometry && freeVerts.Count > 0 && HasEdges(flatTextBRep))
            return SplitMixed(flatTextBRep, fieldWidthMm, byCharacter, charCount, null);
        // Outside the mixed path, any free vertex sends the whole shape down the vertex path, and
        // its edges take no part in the split.
        if (freeVerts.Count > 0)
            return SplitVertices(freeVerts, fieldWidthMm, byCharacter, charCount);

        // Collect every non-degenerate edge with its X extent.
        var edgeBoxes = new List<(TopoDS_Edge Edge, double Mid, double MinX, double MaxX)>();
        // Infinities let the first valid edge box set every bound. They also let a later check
        // detect that no box was added.
        double wholeXMin = double.PositiveInfinity, wholeXMax = double.NegativeInfinity;
        double wholeYMin = double.PositiveInfinity, wholeYMax = double.NegativeInfinity;
        // Walks every edge in the shape at any depth, with no sub-shape type excluded.
        using (var edge = new TopExp_Explorer(
            flatTextBRep, TopAbs_ShapeEnum.TopAbs_EDGE, TopAbs_ShapeEnum.TopAbs_SHAPE))
        {
            while (edge.More())
            {
                var e = edge.Current().ToEdge();
                // Degenerated edges are skipped, so they neither add a box nor widen the
                // whole-text extent.
                if (!BRep_Tool.Degenerated(e))
                {
                    var b = new Bnd_Box();
                    BRepBndLib.Add(e, b);
                    // A void box would put infinities into the extents, so such edges are left out
                    // entirely.
                    if (!b.IsVoid())
                    {
                        double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
                        b.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
                        // The midpoint is what SplitByCount uses to assign each whole edge to a
                        // band.
                        double mid = (xMin + xMax) / 2.0;
                        edgeBoxes.Add((e, mid, xMin, xMax));
                        if (xMin < wholeXMin) wholeXMin = xMin;
                        if (xMax > wholeXMax) wholeXMax = xMax;
                        if (yMin < wholeYMin) wholeYMin = yMin;
                        if (yMax > wholeYMax) wholeYMax = yMax;
                    }
                }
                edge.Next();
            }
        }

        // No usable edge means no segment at all, not a single empty segment.
        if (edgeBoxes.Count == 0) return result;

        double wholeWidth = wholeXMax - wholeXMin;
        // One shared Y midpoint for all segments keeps every piece on the same baseline after
        // translation.
        double yMid = (wholeYMin + wholeYMax) / 2.0;

        // With a positive charCount, the gap clustering is trusted only when it finds exactly that
        // many clusters. For example, charCount 4 with 3 measured clusters falls back to 4
        // equal-width bands by edge midpoint. With charCount 0 the measured clusters are returned
        // as they are.
        if (byCharacter)
        {
            if (charCount >= 1)
            {
                var measured = SplitByCharacter(edgeBoxes, yMid);
                if (measured.Count == charCount) return measured;
                return SplitByCount(edgeBoxes, wholeXMin, wholeXMax, yMid, charCount);
            }
            else
                return SplitByCharacter(edgeBoxes, yMid);
        }

        // A non-positive field width, or text that already fits within one field (with 1e-6
        // slack), gives one segment of whole, unclipped edges.
        if (fieldWidthMm <= 1e-6 || wholeWidth <= fieldWidthMm + 1e-6)
        {
            result.Add(MakeSegment(
                edgeBoxes, 0, edgeBoxes.Count, wholeXMin, wholeXMax, yMid));
            return result;
        }

        // Width 25 with field 10 gives ceil(2.5) = 3 fields. The -1e-9 keeps a quotient such as
        // 3.0000000001 from rounding up to 4.
        int fieldCount = (int)Math.Ceiling(wholeWidth / fieldWidthMm - 1e-9);
        if (fieldCount < 1) fieldCount = 1;

        // Fields are evenly spread over the content rather than set to fieldWidthMm. Width 25 in 3
        // fields gives bands of about 8.333 mm each.
        double fieldW = wholeWidth / fieldCount;
        var bounds = new List<double>(fieldCount + 1);
        for (int i = 0; i <= fieldCount; i++)
            bounds.Add(wholeXMin + i * fieldW);
        // The last bound is set exactly to wholeXMax, so accumulated rounding cannot leave a
        // sliver of geometry outside the final band.
        bounds[fieldCount] = wholeXMax;

        // This path clips edges at the band bounds rather than keeping them whole.
        return BuildSegmentsByBands(edgeBoxes, bounds, yMid);
    }

    // Distributes edges into charCount equal-width bands by edge midpoint X.
    private static List<TextSegment> SplitByCount(
        List<(TopoDS_Edge Edge, double Mid, double MinX, double MaxX)> edges,
        double wholeXMin,
        double wholeXMax,
        double yMid,
        int charCount)
    {
        // Each edge goes whole to the first band whose upper bound is at or above its midpoint. A
        // segment's extent is the full MinX and MaxX of its edges, so neighbouring segments can
        // overlap. Bands that receive no edge are skipped, so fewer than charCount segments may
        // come back.
        var segments = new List<TextSegment>();
        double width = wholeXMax - wholeXMin;
        // Zero-width content or a count of one cannot be divided, so everything becomes one
        // segment.
        if (width <= 1e-6 || charCount <= 1)
        {
            segments.Add(MakeSegment(edges, 0, edges.Count, wholeXMin, wholeXMax, yMid));
            return segments;
        }
        double quota = width / charCount;
        // Sorts the caller's list in place. The single forward sweep below depends on this order.
        edges.Sort((a, b) => a.Mid.CompareTo(b.Mid));

        int charIdx = 0;
        for (int k = 0; k < charCount; k++)
        {
            // An infinite bound on the last band catches every remaining edge. With width 30 and
            // charCount 3 the bounds are 10, 20 and infinity, and an edge with midpoint
            // 10.0000000005 still lands in the first band because of the 1e-9 slack.
            double bound = (k == charCount - 1) ? double.PositiveInfinity : wholeXMin + (k + 1) * quota;
            int start = charIdx;
            double sMinX = double.PositiveInfinity;
            double sMaxX = double.NegativeInfinity;
            for (; charIdx < edges.Count && edges[charIdx].Mid <= bound + 1e-9; charIdx++)
            {
                if (edges[charIdx].MinX < sMinX) sMinX = edges[charIdx].MinX;
                if (edges[charIdx].MaxX > sMaxX) sMaxX = edges[charIdx].MaxX;
            }
            if (charIdx > start)
                segments.Add(MakeSegment(edges, start, charIdx, sMinX, sMaxX, yMid));
        }
        return segments;
    }

    // 按字符：gap 检测聚类
    private static List<TextSegment> SplitByCharacter(
        List<(TopoDS_Edge Edge, double Mid, double MinX, double MaxX)> edges, double yMid)
    {
        // Groups whole edges into clusters separated by gaps wider than an adaptive threshold.
        // Each cluster becomes one segment with its full edge extent. An empty list yields no
        // segments.
        var segments = new List<TextSegment>();

        // 按 MinX 排序
        edges.Sort((a, b) => a.MinX.CompareTo(b.MinX));

        // 计算自适应 Gap 阈值
        var gaps = new List<double>();
        // The gap is measured from the furthest right extent reached so far, not from the previous
        // edge. An edge nested inside a wide stroke therefore does not create a false gap, and
        // overlaps (negative gaps) or gaps under 1e-6 are not recorded.
        double currentMaxX = edges.Count > 0 ? edges[0].MaxX : 0;
        for (int i = 1; i < edges.Count; i++)
        {
            double gap = edges[i].MinX - currentMaxX;
            if (gap > 1e-6) gaps.Add(gap);
            if (edges[i].MaxX > currentMaxX) currentMaxX = edges[i].MaxX;
        }
        // An empty gap list gives an infinite threshold, so all edges form one cluster.
        double threshold = CalculateGapThreshold(gaps);

        int clusterStart = 0;
        double curMaxX = edges.Count > 0 ? edges[0].MaxX : 0;
        double curMinX = edges.Count > 0 ? edges[0].MinX : 0;
        double clusterMaxX = curMaxX;

        // Runs one past the last edge so the final open cluster is closed by the same branch.
        for (int i = 1; i <= edges.Count; i++)
        {
            // A new cluster starts only when the next edge begins more than the threshold beyond
            // the cluster's reach so far.
            if (i == edges.Count || edges[i].MinX - curMaxX > threshold)
            {
                // Close cluster
                segments.Add(MakeSegment(edges, clusterStart, i, curMinX, clusterMaxX, yMid));
                if (i == edges.Count) break;
                clusterStart = i;
                curMaxX = edges[i].MaxX;
                curMinX = edges[i].MinX;
                clusterMaxX = edges[i].MaxX;
            }
            else
            {
                // curMaxX and clusterMaxX are updated under the same conditions, so they always
                // hold the same value.
                if (edges[i].MaxX > curMaxX) curMaxX = edges[i].MaxX;
                if (edges[i].MinX < curMinX) curMinX = edges[i].MinX;
                if (edges[i].MaxX > clusterMaxX) clusterMaxX = edges[i].MaxX;
            }
        }

        return segments;
    }

    /// <summary>
    /// Sorts the gaps in place and looks for the largest jump between neighbouring gap sizes.
    /// Example: gaps 0.1, 0.12, 0.15, 1.2, 1.3 have the biggest jump, 1.05, between 0.15 and 1.2.
    /// That exceeds 30% of 1.3 (0.39), so the threshold is their midpoint, 0.675. A single gap has
    /// no jump and yields half its own size, so that gap still splits.
    /// </summary>
    private static double CalculateGapThreshold(List<double> gaps)
    {
        if (gaps == null || gaps.Count == 0) return double.PositiveInfinity;
        gaps.Sort();
        double maxConsecutiveDiff = 0;
        double bestSplit = double.PositiveInfinity;
        for (int i = 1; i < gaps.Count; i++)
        {
            double diff = gaps[i] - gaps[i - 1];
            if (diff > maxConsecutiveDiff)
            {
                maxConsecutiveDiff = diff;
                bestSplit = (gaps[i] + gaps[i - 1]) / 2.0;
            }
        }
        double maxGap = gaps[gaps.Count - 1];
        // 如果最大间隙突变不超过最大间隙的 30%，说明没有显著的字符间隔。
        // 此时阈值取最大间隙的 0.5 倍。
        if (maxConsecutiveDiff > maxGap * 0.3) return bestSplit;
        return maxGap * 0.5;
    }

    /// <summary>
    /// Discrete contour cutting. <paramref name="cutPositions"/> list absolute X positions
    /// where we want to split the text.
    /// </summary>
    public static List<TextSegment> SplitAtPositions(
        TopoDS_Shape flatBRep,
        IEnumerable<double> cutPositions,
        bool preserveMixedGeometry = false)
    {
        // Works like Split, but the cut positions are given directly. Cuts outside the content, or
        // within 1e-6 of either end, are ignored.
        var result = new List<TextSegment>();
        if (flatBRep == null || flatBRep.IsNull()) return result;

        var freeVerts = CollectFreeVertices(flatBRep);
        if (preserveMixedGeometry && freeVerts.Count > 0 && HasEdges(flatBRep))
            return SplitMixed(flatBRep, 0, false, 0, cutPositions?.ToList() ?? new List<double>());
        if (freeVerts.Count > 0)
            return SplitVerticesAtPositions(freeVerts, cutPositions);

        var edgeBoxes = new List<(TopoDS_Edge Edge, double Mid, double MinX, double MaxX)>();
        double wholeXMin = double.PositiveInfinity, wholeXMax = double.NegativeInfinity;
        double wholeYMin = double.PositiveInfinity, wholeYMax = double.NegativeInfinity;
        using (var edge = new TopExp_Explorer(
            flatBRep, TopAbs_ShapeEnum.TopAbs_EDGE, TopAbs_ShapeEnum.TopAbs_SHAPE))
        {
            while (edge.More())
            {
                var e = edge.Current().ToEdge();
                if (!BRep_Tool.Degenerated(e))
                {
                    var b = new Bnd_Box();
                    BRepBndLib.Add(e, b);
                    if (!b.IsVoid())
                    {
                        double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
                        b.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
                        double mid = (xMin + xMax) / 2.0;
                        edgeBoxes.Add((e, mid, xMin, xMax));
                        if (xMin < wholeXMin) wholeXMin = xMin;
                        if (xMax > wholeXMax) wholeXMax = xMax;
                        if (yMin < wholeYMin) wholeYMin = yMin;
                        if (yMax > wholeYMax) wholeYMax = yMax;
                    }
                }
                edge.Next();
            }
        }
        if (edgeBoxes.Count == 0) return result;

        double yMid = (wholeYMin + wholeYMax) / 2.0;

        // 构建有效且排序好的切割边界列表，包含 wholeXMin 和 wholeXMax
        var validCuts = new List<double>();
        if (cutPositions != null)
        {
            foreach (var pos in cutPositions)
            {
                // A cut within 1e-6 of an end would only produce an empty or sliver band, so such
                // cuts are dropped.
                if (pos > wholeXMin + 1e-6 && pos < wholeXMax - 1e-6)
                    validCuts.Add(pos);
            }
        }
        validCuts.Sort();

        // 去重
        for (int i = validCuts.Count - 1; i > 0; i--)
        {
            if (validCuts[i] - validCuts[i - 1] < 1e-6)
                validCuts.RemoveAt(i);
        }

        // With no usable cut the text stays as one segment of whole, unclipped edges.
        if (validCuts.Count == 0)
        {
            result.Add(MakeSegment(edgeBoxes, 0, edgeBoxes.Count, wholeXMin, wholeXMax, yMid));
            return result;
        }

        // The content ends are added around the cuts, so n cuts give n + 1 bands.
        var bounds = new List<double>(validCuts.Count + 2) { wholeXMin };
        bounds.AddRange(validCuts);
        bounds.Add(wholeXMax);

        return BuildSegmentsByBands(edgeBoxes, bounds, yMid);
    }

    /// <summary>
    /// Whole-geometry X span of the edges and free vertices, evaluated before
    /// bands or count quotas are derived.
    /// </summary>
    public static bool TryGetContentXBounds(
        TopoDS_Shape flatBRep,
        out double xMin,
        out double xMax,
        bool preserveMixedGeometry = false)
    {
        // Reports the X span the split paths would use. Outside mixed mode, free vertices alone
        // define it and edges are ignored, matching Split's vertex path. In mixed mode, edges and
        // vertices are combined. It returns false when nothing is found, leaving both outputs at
        // zero.
        xMin = 0;
        xMax = 0;
        if (flatBRep == null || flatBRep.IsNull()) return false;

        var freeVerts = CollectFreeVertices(flatBRep);
        // The vertex-only branch is taken when vertices exist and either mixed mode is off or the
        // shape has no edges.
        if (freeVerts.Count > 0 && (!preserveMixedGeometry || !HasEdges(flatBRep)))
        {
            xMin = freeVerts.Min(v => v.X);
            xMax = freeVerts.Max(v => v.X);
            return xMax >= xMin;
        }

        // In mixed mode, the vertex extent seeds the edge scan below, so the result covers both
        // kinds of geometry.
        double minX = freeVerts.Count > 0 ? freeVerts.Min(v => v.X) : double.PositiveInfinity;
        double maxX = freeVerts.Count > 0 ? freeVerts.Max(v => v.X) : double.NegativeInfinity;
        using (var edge = new TopExp_Explorer(
            flatBRep, TopAbs_ShapeEnum.TopAbs_EDGE, TopAbs_ShapeEnum.TopAbs_SHAPE))
        {
            while (edge.More())
            {
                var e = edge.Current().ToEdge();
                if (!BRep_Tool.Degenerated(e))
                {
                    var b = new Bnd_Box();
                    BRepBndLib.Add(e, b);
                    if (!b.IsVoid())
                    {
                        double eMin = 0, eYMin = 0, eZMin = 0, eMax = 0, eYMax = 0, eZMax = 0;
                        b.Get(ref eMin, ref eYMin, ref eZMin, ref eMax, ref eYMax, ref eZMax);
                        if (eMin < minX) minX = eMin;
                        if (eMax > maxX) maxX = eMax;
                    }
                }
                edge.Next();
            }
        }
        // Still inverted means neither a vertex nor a non-void edge box was found.
        if (maxX < minX) return false;
        xMin = minX;
        xMax = maxX;
        return true;
    }

    /// <summary>
    /// Clips the text into the given X bounds; each band keeps the edge
    /// portions that lie inside it.
    /// </summary>
    public static List<TextSegment> SplitAtBounds(
        TopoDS_Shape flatBRep,
        IReadOnlyList<double> bounds,
        bool centerOnBand = false)
    {
        // Bounds are cleaned (non-finite values removed, sorted, near-duplicates within 1e-9
        // merged) and then used as consecutive band limits. Any free vertex selects the vertex
        // path, and this method has no mixed mode.
        var result = new List<TextSegment>();
        if (flatBRep == null || flatBRep.IsNull() || bounds == null || bounds.Count < 2)
            return result;

        var ordered = bounds
            .Where(v => !double.IsNaN(v) && !double.IsInfinity(v))
            .OrderBy(v => v)
            .ToList();
        // Backwards removal keeps the indices still to be compared valid.
        for (int i = ordered.Count - 1; i > 0; i--)
            if (ordered[i] - ordered[i - 1] < 1e-9) ordered.RemoveAt(i);
        // Two distinct bounds are needed to form even one band.
        if (ordered.Count < 2) return result;

        var vertices = CollectFreeVertices(flatBRep);
        if (vertices.Count > 0)
        {
            // Only the Y extent matters here. It gives the shared baseline, while X placement
            // comes from the bands.
            GetVertexBounds(vertices, out double _, out double _,
                out double yLow, out double yHigh);
            return BuildVertexSegmentsByBands(
                vertices, ordered, (yLow + yHigh) / 2.0, centerOnBand);
        }

        var edgeBoxes = new List<(TopoDS_Edge Edge, double Mid, double MinX, double MaxX)>();
        double wholeYMin = double.PositiveInfinity, wholeYMax = double.NegativeInfinity;
        using (var edge = new TopExp_Explorer(
            flatBRep, TopAbs_ShapeEnum.TopAbs_EDGE, TopAbs_ShapeEnum.TopAbs_SHAPE))
        {
            while (edge.More())
            {
                var e = edge.Current().ToEdge();
                if (!BRep_Tool.Degenerated(e))
                {
                    var b = new Bnd_Box();
                    BRepBndLib.Add(e, b);
                    if (!b.IsVoid())
                    {
                        double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
                        b.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
                        edgeBoxes.Add((e, (xMin + xMax) / 2.0, xMin, xMax));
                        if (yMin < wholeYMin) wholeYMin = yMin;
                        if (yMax > wholeYMax) wholeYMax = yMax;
                    }
                }
                edge.Next();
            }
        }
        if (edgeBoxes.Count == 0) return result;
        // centerOnBand defaults to false, so each segment is centred on its own clipped content
        // unless the caller asks for band centres.
        return BuildSegmentsByBands(edgeBoxes, ordered,
            (wholeYMin + wholeYMax) / 2.0, centerOnBand);
    }

    /// <summary>
    /// Clip by calibrated source-coordinate bands, then place every result at
    /// its own station. The hold window and native clip bounds are preserved.
    /// </summary>
    public static List<TextSegment> SplitAtBands(
        TopoDS_Shape flatBRep,
        IReadOnlyList<SplitBand> bands,
        bool preserveMixedGeometry = false)
    {
        // Bands with a non-finite field, or with a window or clip width of 1e-9 or less, are
        // dropped. The rest are ordered by window start. Segments are always centred on the band
        // window, and each keeps its band's window and clip bounds.
        var result = new List<TextSegment>();
        if (flatBRep == null || flatBRep.IsNull() || bands == null || bands.Count == 0)
            return result;
        var ordered = bands
            .Where(b => b != null && !double.IsNaN(b.WindowMin) && !double.IsInfinity(b.WindowMin)
                && !double.IsNaN(b.WindowMax) && !double.IsInfinity(b.WindowMax)
                && !double.IsNaN(b.ClipMin) && !double.IsInfinity(b.ClipMin)
                && !double.IsNaN(b.ClipMax) && !double.IsInfinity(b.ClipMax)
                && b.WindowMax - b.WindowMin > 1e-9 && b.ClipMax - b.ClipMin > 1e-9)
            .OrderBy(b => b.WindowMin).ToList();
        if (ordered.Count == 0) return result;

        var vertices = CollectFreeVertices(flatBRep);
        // In mixed mode, edges and vertices are clipped separately by the same bands and then
        // recombined per band.
        if (preserveMixedGeometry && vertices.Count > 0 && HasEdges(flatBRep))
            return SplitMixedAtBands(flatBRep, ordered);
        if (vertices.Count > 0)
        {
            GetVertexBounds(vertices, out double _, out double _, out double yLow, out double yHigh);
            // Vertex segments are centred on the band window centre, not on the vertices that fell
            // inside.
            return BuildVertexSegmentsByBands(vertices, ordered, (yLow + yHigh) / 2.0, true);
        }

        var edgeBoxes = new List<(TopoDS_Edge Edge, double Mid, double MinX, double MaxX)>();
        double wholeYMin = double.PositiveInfinity, wholeYMax = double.NegativeInfinity;
        using (var edge = new TopExp_Explorer(
            flatBRep, TopAbs_ShapeEnum.TopAbs_EDGE, TopAbs_ShapeEnum.TopAbs_SHAPE))
        {
            while (edge.More())
            {
                var e = edge.Current().ToEdge();
                if (!BRep_Tool.Degenerated(e))
                {
                    var b = new Bnd_Box();
                    BRepBndLib.Add(e, b);
                    if (!b.IsVoid())
                    {
                        double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
                        b.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
                        edgeBoxes.Add((e, (xMin + xMax) / 2.0, xMin, xMax));
                        if (yMin < wholeYMin) wholeYMin = yMin;
                        if (yMax > wholeYMax) wholeYMax = yMax;
                    }
                }
                edge.Next();
            }
        }
        if (edgeBoxes.Count == 0) return result;
        return BuildSegmentsByBands(edgeBoxes, ordered,
            (wholeYMin + wholeYMax) / 2.0, true);
    }

    /// <summary>
    /// Turns consecutive bounds into bands whose window equals their clip range, skipping intervals
    /// narrower than 1e-9. It then hands them to the band overload. Unlike that overload, this one
    /// defaults to centring on content.
    /// </summary>
    private static List<TextSegment> BuildSegmentsByBands(
        List<(TopoDS_Edge Edge, double Mid, double MinX, double MaxX)> edges,
        List<double> bounds,
        double yMid,
        bool centerOnBand = false)
    {
        var result = new List<SplitBand>();
        if (bounds != null)
            for (int i = 0; i + 1 < bounds.Count; i++)
            {
                double min = bounds[i];
                double max = bounds[i + 1];
                if (!(max - min < 1e-9))
                    result.Add(new SplitBand { WindowMin = min, WindowMax = max, ClipMin = min, ClipMax = max });
            }
        return BuildSegmentsByBands(edges, result, yMid, centerOnBand);
    }

    /// <summary>
    /// Discretizes each edge once, clips every polyline to each band's clip range, and rebuilds the
    /// kept pieces as straight edges translated to the band's local origin. A band that receives no
    /// piece produces no segment.
    /// </summary>
    private static List<TextSegment> BuildSegmentsByBands(
        List<(TopoDS_Edge Edge, double Mid, double MinX, double MaxX)> edges,
        IReadOnlyList<SplitBand> bands,
        double yMid,
        bool centerOnBand = true)
    {
        var result = new List<TextSegment>();
        if (bands == null || bands.Count == 0) return result;

        // Discretize each edge to an XY polyline once, keeping its source edge.
        var payloads = new List<(TopoDS_Shape Edge, List<(double X, double Y)> Polyline)>(edges.Count);
        foreach (var ed in edges)
        {
            var poly = DiscretizeEdgeXY(ed.Edge);
            // An edge with no 3D curve, or one whose sampling failed, gives fewer than two points
            // and is left out of every band.
            if (poly.Count >= 2)
                payloads.Add((ed.Edge, poly));
        }

        for (int bi = 0; bi < bands.Count; bi++)
        {
            var band = bands[bi];
            double bMin = band.ClipMin;
            double bMax = band.ClipMax;
            if (bMax - bMin < 1e-9) continue;
            // Only the last band includes its upper bound, widened by 1e-6 so geometry exactly at
            // the content end is kept. Inner bands stay half-open, so a stroke crossing a shared
            // bound is split and each part goes to one band only.
            bool isLast = bi == bands.Count - 1;

            var inBand = new List<(TopoDS_Shape Edge, List<(double X, double Y)> Polyline)>();
            double clippedXMin = double.PositiveInfinity;
            double clippedXMax = double.NegativeInfinity;

            foreach (var (edge, poly) in payloads)
            {
                // One edge can yield several runs in a band when it leaves and re-enters the
                // range.
                foreach (var clipped in ClipPolylineToXRange(
                    poly, bMin, isLast ? bMax + 1e-6 : bMax, isLast))
                {
                    if (clipped.Count < 2) continue;
                    inBand.Add((edge, clipped));
                    foreach (var (x, _) in clipped)
                    {
                        if (x < clippedXMin) clippedXMin = x;
                        if (x > clippedXMax) clippedXMax = x;
                    }
                }
            }

            if (inBand.Count == 0 || clippedXMax < clippedXMin) continue;

            // Centring on the band puts every segment at its own band centre. Centring on content
            // uses the midpoint of the clipped extent, so a band [0, 10] holding content from 2 to
            // 6 is centred at 5 or at 4 respectively.
            double centerX = centerOnBand ? band.CenterXMm
                : (clippedXMin + clippedXMax) / 2.0;

            // Translate the band content so its centre lies at the origin; the
            // shared yMid keeps all bands on one baseline.
            var toLocal = new Trsf();
            toLocal.SetTranslation(new Vec(-centerX, -yMid, 0));

            var bld = new BRep_Builder();
            var compound = new TopoDS_Compound();
            bld.MakeCompound(compound);
            var fragments = new List<NativeFragment>();
            bool any = false;

            foreach (var (orig, clippedPts) in inBand)
            {
                for (int i = 0; i + 1 < clippedPts.Count; i++)
                {
                    var p0 = new Pnt(clippedPts[i].X, clippedPts[i].Y, 0);
                    var p1 = new Pnt(clippedPts[i + 1].X, clippedPts[i + 1].Y, 0);

                    // Consecutive points closer than 1e-9 would make a degenerate edge, so they
                    // are skipped.
                    if (p0.Distance(p1) < 1e-9)
                        continue;

                    // Each polyline step becomes its own straight edge, so curves leave this
                    // method as chains of lines. Every piece is recorded as a fragment of its
                    // original edge, and one source edge can map to many fragments.
                    var me = new BRepBuilderAPI_MakeEdge(p0, p1);
                    if (!me.IsDone()) continue;

                    var xform = new BRepBuilderAPI_Transform(me.Edge(), toLocal, true);
                    // If the transform does not complete, the edge is kept at its source position.
                    var localEdge = xform.IsDone() ? xform.Shape() : me.Edge();
                    bld.Add(compound, localEdge);
                    fragments.Add(new NativeFragment(orig, localEdge));
                    any = true;
                }
            }

            if (!any) continue;

            // WidthMm comes from the clipped content, so it can be smaller than the band.
            // CenterXMm is the translation centre, which need not be the midpoint of XMin and
            // XMax.
            result.Add(new TextSegment
            {
                Shape = compound,
                Fragments = fragments,
                SourceToSegment = toLocal,
                FlattenStrokeZ = true,
                WidthMm = Math.Max(0, clippedXMax - clippedXMin),
                CenterXMm = centerX,
                XMin = clippedXMin,
                XMax = clippedXMax,
                WindowMin = band.WindowMin,
                WindowMax = band.WindowMax,
                ClipMin = band.ClipMin,
                ClipMax = band.ClipMax
            });
        }
        return result;
    }

    /// <summary>Splits free-vertex (point cloud) text into segments.</summary>
    private static List<TextSegment> SplitVertices(
        List<(TopoDS_Vertex Vertex, double X, double Y)> vertices,
        double fieldWidthMm,
        bool byCharacter,
        int charCount)
    {
        // Mirrors Split for free vertices. Unlike the edge path, byCharacter with no positive
        // charCount returns one whole segment rather than measured clusters. Field splitting uses
        // half-open bands centred on their content.
        var result = new List<TextSegment>();
        if (vertices == null || vertices.Count == 0) return result;

        // On this path the vertex Y extent alone sets the shared baseline.
        GetVertexBounds(vertices, out double wholeXMin, out double wholeXMax,
            out double wholeYMin, out double wholeYMax);
        double wholeWidth = wholeXMax - wholeXMin;
        double yMid = (wholeYMin + wholeYMax) / 2.0;

        // 按字符切割：先按 gap 检测聚类，数量不符时按 charCount 等分
        if (byCharacter)
        {
            if (charCount >= 1)
            {
                var measured = SplitVerticesByCharacter(vertices, yMid);
                if (measured.Count == charCount) return measured;
                return SplitVerticesByCount(vertices, wholeXMin, wholeXMax, yMid, charCount);
            }
            result.Add(MakeVertexSegment(vertices, 0, vertices.Count, wholeXMin, wholeXMax, yMid));
            return result;
        }

        if (fieldWidthMm <= 1e-6 || wholeWidth <= fieldWidthMm + 1e-6)
        {
            result.Add(MakeVertexSegment(vertices, 0, vertices.Count, wholeXMin, wholeXMax, yMid));
            return result;
        }

        // Same field count rule as the edge path. Width 25 with field 10 gives 3 bands of about
        // 8.333 mm.
        int fieldCount = (int)Math.Ceiling(wholeWidth / fieldWidthMm - 1e-9);
        if (fieldCount < 1) fieldCount = 1;

        double fieldW = wholeWidth / fieldCount;
        var bounds = new List<double>(fieldCount + 1);
        for (int i = 0; i <= fieldCount; i++)
            bounds.Add(wholeXMin + i * fieldW);
        // Pinning the last bound to the content end keeps the rightmost vertices inside the
        // inclusive last band.
        bounds[fieldCount] = wholeXMax;

        return BuildVertexSegmentsByBands(vertices, bounds, yMid);
    }

    /// <summary>
    /// Vertex version of SplitAtPositions. The cut filtering, sorting and 1e-6 de-duplication are
    /// the same, and the result is half-open bands centred on their content.
    /// </summary>
    private static List<TextSegment> SplitVerticesAtPositions(
        List<(TopoDS_Vertex Vertex, double X, double Y)> vertices,
        IEnumerable<double> cutPositions)
    {
        var result = new List<TextSegment>();
        if (vertices == null || vertices.Count == 0) return result;

        GetVertexBounds(vertices, out double wholeXMin, out double wholeXMax,
            out double wholeYMin, out double wholeYMax);
        double yMid = (wholeYMin + wholeYMax) / 2.0;

        var validCuts = new List<double>();
        if (cutPositions != null)
        {
            foreach (var pos in cutPositions)
            {
                if (pos > wholeXMin + 1e-6 && pos < wholeXMax - 1e-6)
                    validCuts.Add(pos);
            }
        }
        validCuts.Sort();
        for (int i = validCuts.Count - 1; i > 0; i--)
        {
            if (validCuts[i] - validCuts[i - 1] < 1e-6)
                validCuts.RemoveAt(i);
        }

        if (validCuts.Count == 0)
        {
            result.Add(MakeVertexSegment(vertices, 0, vertices.Count, wholeXMin, wholeXMax, yMid));
            return result;
        }

        var bounds = new List<double>(validCuts.Count + 2) { wholeXMin };
        bounds.AddRange(validCuts);
        bounds.Add(wholeXMax);

        return BuildVertexSegmentsByBands(vertices, bounds, yMid);
    }

    /// <summary>
    /// Divides the span into charCount equal bands by vertex X. Unlike the edge version, the bounds
    /// here are fixed, and empty bands are skipped by the band builder, so fewer than charCount
    /// segments can come back.
    /// </summary>
    private static List<TextSegment> SplitVerticesByCount(
        List<(TopoDS_Vertex Vertex, double X, double Y)> vertices,
        double wholeXMin,
        double wholeXMax,
        double yMid,
        int charCount)
    {
        var result = new List<TextSegment>();
        double width = wholeXMax - wholeXMin;
        if (width <= 1e-6 || charCount <= 1)
        {
            result.Add(MakeVertexSegment(vertices, 0, vertices.Count, wholeXMin, wholeXMax, yMid));
            return result;
        }
        double quota = width / charCount;
        var bounds = new List<double>(charCount + 1);
        for (int i = 0; i <= charCount; i++)
            bounds.Add(wholeXMin + i * quota);
        bounds[charCount] = wholeXMax;
        return BuildVertexSegmentsByBands(vertices, bounds, yMid);
    }

    /// <summary>
    /// Works on a sorted copy, so the caller's list keeps its order, and ThenBy(Y) makes the order
    /// repeatable. Example: X values 0, 0.1, 0.2, 2.0 give gaps 0.1, 0.1 and 1.8. The threshold is
    /// then 0.95, which yields clusters [0, 0.2] and [2.0, 2.0].
    /// </summary>
    private static List<TextSegment> SplitVerticesByCharacter(
        List<(TopoDS_Vertex Vertex, double X, double Y)> vertices,
        double yMid)
    {
        var sorted = vertices.OrderBy(v => v.X).ThenBy(v => v.Y).ToList();
        if (sorted.Count == 0) return new List<TextSegment>();

        var gaps = new List<double>();
        double curMaxX = sorted[0].X;
        for (int i = 1; i < sorted.Count; i++)
        {
            // Gaps are taken between successive distinct X columns. Steps of 1e-6 or less neither
            // record a gap nor advance curMaxX.
            double gap = sorted[i].X - curMaxX;
            if (gap > 1e-6)
            {
                gaps.Add(gap);
                curMaxX = sorted[i].X;
            }
        }
        double threshold = CalculateGapThreshold(gaps);

        var result = new List<TextSegment>();
        int clusterStart = 0;
        for (int i = 1; i <= sorted.Count; i++)
        {
            // Splitting compares neighbouring X values, and the extra pass at the end closes the
            // last cluster.
            if (i == sorted.Count || sorted[i].X - sorted[i - 1].X > threshold)
            {
                double xMin = sorted[clusterStart].X;
                double xMax = sorted[i - 1].X;
                // A cluster of a single column gets zero width, since its extent comes from the
                // first and last X.
                result.Add(MakeVertexSegment(sorted, clusterStart, i, xMin, xMax, yMid));
                clusterStart = i;
            }
        }
        return result;
    }

    /// <summary>
    /// Turns consecutive bounds into bands whose window equals their clip range, skipping intervals
    /// under 1e-9. This overload defaults to centring on content, unlike the band overload.
    /// </summary>
    private static List<TextSegment> BuildVertexSegmentsByBands(
        List<(TopoDS_Vertex Vertex, double X, double Y)> vertices,
        List<double> bounds,
        double yMid,
        bool centerOnBand = false)
    {
        var result = new List<SplitBand>();
        if (bounds != null)
            for (int i = 0; i + 1 < bounds.Count; i++)
            {
                double min = bounds[i];
                double max = bounds[i + 1];
                if (!(max - min < 1e-9))
                    result.Add(new SplitBand { WindowMin = min, WindowMax = max, ClipMin = min, ClipMax = max });
            }
        return BuildVertexSegmentsByBands(vertices, result, yMid, centerOnBand);
    }

    /// <summary>
    /// Gives each vertex to a band by its X, half-open except for an inclusive last band, and
    /// builds one segment per non-empty band. The segment carries the band's window and clip bounds
    /// and the chosen centre. Vertices outside every band are dropped.
    /// </summary>
    private static List<TextSegment> BuildVertexSegmentsByBands(
        List<(TopoDS_Vertex Vertex, double X, double Y)> vertices,
        IReadOnlyList<SplitBand> bands,
        double yMid,
        bool centerOnBand = true)
    {
        var result = new List<TextSegment>();
        if (bands == null || bands.Count == 0) return result;

        int bands_n = bands.Count;
        for (int bi = 0; bi < bands_n; bi++)
        {
            var band = bands[bi];
            double bMin = band.ClipMin;
            double bMax = band.ClipMax;
            if (bMax - bMin < 1e-9) continue;

            bool isLast = bi == bands_n - 1;
            var inBand = new List<(TopoDS_Vertex Vertex, double X, double Y)>();
            double clippedXMin = double.PositiveInfinity;
            double clippedXMax = double.NegativeInfinity;

            foreach (var v in vertices)
            {
                // A vertex within 1e-9 below an inner bound fails the upper test here but passes
                // the next band's lower test, so a vertex on a shared bound lands in exactly one
                // band.
                bool ok = v.X >= bMin - 1e-9 && (isLast ? v.X <= bMax + 1e-9 : v.X < bMax - 1e-9);
                if (ok)
                {
                    inBand.Add(v);
                    if (v.X < clippedXMin) clippedXMin = v.X;
                    if (v.X > clippedXMax) clippedXMax = v.X;
                }
            }

            if (inBand.Count == 0 || clippedXMax < clippedXMin) continue;

            double centerX = centerOnBand ? band.CenterXMm : (clippedXMin + clippedXMax) / 2.0;
            result.Add(MakeVertexSegment(inBand, 0, inBand.Count, clippedXMin, clippedXMax, yMid,
                centerX, band.WindowMin, band.WindowMax, band.ClipMin, band.ClipMax));
        }
        return result;
    }

    /// <summary>
    /// True when the shape has at least one edge anywhere. Edges that are degenerated or have void
    /// boxes still count.
    /// </summary>
    private static bool HasEdges(TopoDS_Shape shape)
    {
        using var exp = new TopExp_Explorer(
            shape, TopAbs_ShapeEnum.TopAbs_EDGE, TopAbs_ShapeEnum.TopAbs_SHAPE);
        return exp.More();
    }

    /// <summary>Partition one text shape without reconstructing its geometry.</summary>
    private static (TopoDS_Shape EdgeShape, TopoDS_Shape VertexShape) SeparateMarkingGeometry(
        TopoDS_Shape shape)
    {
        // Puts every edge (with its own vertices) into one compound and only the free vertices
        // into the other. Each half can then go down the single-kind edge or vertex path.
        var builder = new BRep_Builder();
        var edgeShape = new TopoDS_Compound();
        var vertexShape = new TopoDS_Compound();
        builder.MakeCompound(edgeShape);
        builder.MakeCompound(vertexShape);
        using (var edges = new TopExp_Explorer(
            shape, TopAbs_ShapeEnum.TopAbs_EDGE, TopAbs_ShapeEnum.TopAbs_SHAPE))
        {
            while (edges.More())
            {
                builder.Add(edgeShape, edges.Current());
                edges.Next();
            }
        }
        foreach (var vertex in CollectFreeVertices(shape))
            builder.Add(vertexShape, vertex.Vertex);
        return (edgeShape, vertexShape);
    }

    /// <summary>Concatenate edge-window and vertex-window interval splitting.</summary>
    private static List<TextSegment> SplitMixed(
        TopoDS_Shape shape, double fieldWidth, bool byCharacter, int charCount,
        List<double> cuts)
    {
        // The return value is not checked. If nothing is found, min and max stay 0 and the
        // widening below applies.
        TryGetContentXBounds(shape, out double min, out double max,
            preserveMixedGeometry: true);
        // Zero-width content, such as one column of dots, is widened to 1e-7 so its band passes
        // the positive-width filter in SplitAtBands.
        if (max - min < 1e-9) { min -= 5e-8; max += 5e-8; }
        var bands = new List<SplitBand>();
        if (byCharacter)
        {
            // Edges are clustered by Split with no charCount, and vertices by gap clustering.
            // Their extents are then sorted and merged where they overlap or touch within 1e-6.
            // Edge cluster [0, 2], vertex cluster [1.5, 3] and edge cluster [5, 6] merge into [0,
            // 3] and [5, 6].
            var separated = SeparateMarkingGeometry(shape);
            // Measure edge and vertex clusters separately, then merge
            // overlapping extents.
            var fragments = Split(separated.EdgeShape, 0, byCharacter: true,
                    preserveMixedGeometry: false)
                .Concat(SplitVerticesByCharacter(
                    CollectFreeVertices(separated.VertexShape), 0))
                .Select(s => (Min: s.XMin, Max: s.XMax))
                .OrderBy(s => s.Min)
                .ToList();
            var measured = new List<(double Min, double Max)>();
            foreach (var current in fragments)
            {
                if (measured.Count > 0 && current.Min <= measured[^1].Max + 1e-6)
                    measured[^1] = (measured[^1].Min,
                        Math.Max(measured[^1].Max, current.Max));
                else
                    measured.Add(current);
            }
            // Measured clusters are used only when no count is given or the count matches.
            // Otherwise the bands stay empty and equal-width bands are built below.
            if (measured.Count > 0 && (charCount <= 0 || measured.Count == charCount))
                for (int i = 0; i < measured.Count; i++)
                {
                    var current = measured[i];
                    // The window is the cluster's own extent. The clip range reaches to the
                    // midpoints between neighbours, with the outer bands reaching the content
                    // ends. For [0, 3] and [5, 6] on content 0 to 6, the clip ranges are [0, 4]
                    // and [4, 6], the windows are [0, 3] and [5, 6], and the centres are 1.5 and
                    // 5.5.
                    bands.Add(new SplitBand
                    {
                        WindowMin = current.Min,
                        WindowMax = Math.Max(current.Min + 1e-7, current.Max),
                        ClipMin = i == 0 ? min : (measured[i - 1].Max + current.Min) / 2,
                        ClipMax = i + 1 == measured.Count ? max
                            : (current.Max + measured[i + 1].Min) / 2
                    });
                }
        }
        if (bands.Count == 0)
        {
            List<double> points;
            // Explicit cuts keep finite values strictly inside the content. The content ends are
            // added, and exact duplicates are removed before sorting.
            if (cuts != null)
                points = cuts.Where(v => double.IsFinite(v) && v > min && v < max)
                    .Append(max).Concat(new[] { min }).Distinct().OrderBy(v => v).ToList();
            else
            {
                // Without explicit cuts, the count is charCount when splitting by character,
                // otherwise ceil(width / fieldWidth), otherwise 1. Width 25 with field 10 gives 3
                // bands with bounds 0, 8.33, 16.67 and 25.
                int count = byCharacter && charCount > 0 ? charCount
                    : fieldWidth > 1e-6 ? Math.Max(1, (int)Math.Ceiling((max - min) / fieldWidth)) : 1;
                // Limits how many bands this method will build. A tiny field width on wide content
                // throws here instead of building the bands.
                if (count > 20_000) throw new InvalidOperationException("Rotary segment budget exceeded.");
                points = Enumerable.Range(0, count + 1)
                    .Select(i => min + (max - min) * i / count).ToList();
            }
            for (int i = 0; i + 1 < points.Count; i++)
                bands.Add(new SplitBand
                {
                    WindowMin = points[i],
                    WindowMax = points[i + 1],
                    ClipMin = points[i],
                    ClipMax = points[i + 1]
                });
        }
        return SplitMixedAtBands(shape, bands);
    }

    private static List<TextSegment> SplitMixedAtBands(
        TopoDS_Shape shape, IReadOnlyList<SplitBand> bands)
    {
        // The edge part and the vertex part are each clipped and centred by SplitAtBands. The
        // pieces that share a band are then moved onto one common origin built from the band
        // centre and the whole shape's Y midpoint.
        var separated = SeparateMarkingGeometry(shape);
        var split = SplitAtBands(separated.EdgeShape, bands)
            .Concat(SplitAtBands(separated.VertexShape, bands)).ToList();
        using var box = new Bnd_Box();
        BRepBndLib.Add(shape, box);
        double globalX = 0, globalY = 0, globalZ = 0, globalXMax = 0, globalYMax = 0, globalZMax = 0;
        box.Get(ref globalX, ref globalY, ref globalZ, ref globalXMax, ref globalYMax, ref globalZMax);
        // The two parts were centred on their own Y midpoints, which can differ. Using the whole
        // shape's box puts edges and dots on a single baseline.
        double yMid = (globalY + globalYMax) / 2;
        var result = new List<TextSegment>();
        foreach (var band in bands)
        {
            // Exact equality works because both parts copied their window values from the same
            // band objects.
            var fragments = split.Where(s => s.WindowMin == band.WindowMin
                && s.WindowMax == band.WindowMax).ToList();
            if (fragments.Count == 0) continue;
            var correction = new Trsf();
            correction.SetTranslation(new Vec(-band.CenterXMm, -yMid, 0));
            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);
            var nativeFragments = new List<NativeFragment>();
            foreach (var segment in fragments)
            {
                // The transform first undoes the part's own translation and then applies the
                // common one. A vertex part centred with Y midpoint 3 is moved back by +3 and then
                // by -4 when the whole shape's midpoint is 4.
                using var moved = new BRepBuilderAPI_Transform(
                    segment.Shape,
                    correction.Multiplied(segment.SourceToSegment.Inverted()),
                    true);
                if (!moved.IsDone()) throw new InvalidOperationException("Rotary segment transform failed.");
                builder.Add(compound, moved.Shape());
                // ModifiedShape maps each fragment's earlier local geometry to its copy in the
                // moved shape, so the fragments keep pointing at the source edges and vertices.
                nativeFragments.AddRange(segment.Fragments.Select(
                    fragment => new NativeFragment(
                        fragment.Source, moved.ModifiedShape(fragment.Geometry))));
            }
            // The combined extent is the union of the parts' kept extents in this band.
            double xmin = fragments.Min(s => s.XMin), xmax = fragments.Max(s => s.XMax);
            result.Add(new TextSegment
            {
                Shape = compound,
                Fragments = nativeFragments,
                SourceToSegment = correction,
                FlattenStrokeZ = true,
                CenterXMm = band.CenterXMm,
                WidthMm = xmax - xmin,
                XMin = xmin, XMax = xmax,
                WindowMin = band.WindowMin, WindowMax = band.WindowMax,
                ClipMin = band.ClipMin, ClipMax = band.ClipMax
            });
        }
        return result;
    }

    // ── 辅助：收集自由顶点（不属于任何边的顶点，如 bitmap 点云）──
    private static List<(TopoDS_Vertex Vertex, double X, double Y)> CollectFreeVertices(TopoDS_Shape shape)
    {
        // Vertices are explored with edges excluded, so only vertices not owned by any edge are
        // returned. Z is not stored with the point.
        var result = new List<(TopoDS_Vertex Vertex, double X, double Y)>();
        if (shape == null || shape.IsNull()) return result;
        using (var exp = new TopExp_Explorer(
            shape, TopAbs_ShapeEnum.TopAbs_VERTEX, TopAbs_ShapeEnum.TopAbs_EDGE))
        {
            while (exp.More())
            {
                var v = exp.Current().ToVertex();
                var p = BRep_Tool.Pnt(v);
                result.Add((v, p.X, p.Y));
                exp.Next();
            }
        }
        return result;
    }

    /// <summary>
    /// An empty list leaves every bound at its starting infinity.
    /// </summary>
    private static void GetVertexBounds(
        List<(TopoDS_Vertex Vertex, double X, double Y)> vertices,
        out double xMin, out double xMax, out double yMin, out double yMax)
    {
        xMin = double.PositiveInfinity; xMax = double.NegativeInfinity;
        yMin = double.PositiveInfinity; yMax = double.NegativeInfinity;
        foreach (var v in vertices)
        {
            if (v.X < xMin) xMin = v.X;
            if (v.X > xMax) xMax = v.X;
            if (v.Y < yMin) yMin = v.Y;
            if (v.Y > yMax) yMax = v.Y;
        }
    }

    /// <summary>
    /// Discretizes an edge into an XY polyline. Lines keep their two end points;
    /// curves are subdivided until chord length and mid-point deviation are
    /// within tolerance.
    /// </summary>
    private static List<(double X, double Y)> DiscretizeEdgeXY(TopoDS_Edge edge)
    {
        // Returns an empty list when the edge has no 3D curve, cannot be projected, or fails while
        // being sampled. Callers read that as an edge to leave out.
        var pts = new List<(double X, double Y)>();
        double u1 = 0, u2 = 0;
        var c3 = BRep_Tool.Curve(edge, ref u1, ref u2);
        if (c3 == null) return pts;

        // The curve is projected onto the XY plane, so any Z in the edge is lost from the
        // polyline.
        var c2 = GeomAPI.To2d(c3, Occt.Pln.XOY);
        if (c2 == null) return pts;

        // If the curve type cannot be read, the edge is treated as a curve and subdivided.
        bool isLine = false;
        try
        {
            var adapt = new BRepAdaptor_Curve(edge);
            isLine = adapt.GetCurveType() == GeomAbs_CurveType.GeomAbs_Line;
        }
        catch { /* ignore */ }

        // Drops a point within 1e-9 mm of the previous one, so later clipping never meets a
        // zero-length step.
        void AppendXY((double X, double Y) p)
        {
            if (pts.Count > 0)
            {
                var prev = pts[^1];
                double dx = p.X - prev.X, dy = p.Y - prev.Y;
                if (dx * dx + dy * dy < 1e-18) return; // 去除完全重合的连续点
            }
            pts.Add(p);
        }

        (double X, double Y) SamplePoint(double t)
        {
            var pt = c2.Value(t);
            return (pt.X, pt.Y);
        }

        // Appends only each interval's end point. The start point of the whole edge is added once
        // before the first call, which keeps the points in parameter order.
        void Recurse(double uA, double uB,
            (double X, double Y) pa, (double X, double Y) pb,
            int depth)
        {
            // At the depth limit, or on a vanishing parameter interval, the chord is accepted as
            // it is.
            if (depth >= CurveSplitMaxDepth || Math.Abs(uB - uA) < 1e-12)
            {
                AppendXY(pb);
                return;
            }

            double dx = pb.X - pa.X, dy = pb.Y - pa.Y;
            bool tooLong = dx * dx + dy * dy > CurveSplitMaxChordMm * CurveSplitMaxChordMm;

            double mid = (uA + uB) / 2.0;
            (double X, double Y) pMid;
            // A curve that cannot be evaluated at the midpoint is replaced by its chord over that
            // interval.
            try { pMid = SamplePoint(mid); }
            catch { AppendXY(pb); return; }

            // Deviation is measured from the chord midpoint to the curve point at the
            // mid-parameter. A chord of 0.4 mm whose midpoint sits 0.003 mm off is kept, while
            // 0.006 mm off splits it in two.
            double mdx = pMid.X - (pa.X + pb.X) / 2.0;
            double mdy = pMid.Y - (pa.Y + pb.Y) / 2.0;
            double dev2 = mdx * mdx + mdy * mdy;

            if (tooLong || dev2 > CurveSplitDeflectionMm * CurveSplitDeflectionMm)
            {
                Recurse(uA, mid, pa, pMid, depth + 1);
                Recurse(mid, uB, pMid, pb, depth + 1);
            }
            else
            {
                AppendXY(pb);
            }
        }

        // Lines need only their two end points. Every other curve type is refined recursively.
        try
        {
            var pA = SamplePoint(u1);
            var pB = SamplePoint(u2);
            AppendXY(pA);
            if (isLine)
            {
                AppendXY(pB);
            }
            else
            {
                Recurse(u1, u2, pA, pB, 0);
            }
        }
        catch
        {
            // Any failure discards the partial polyline, so the edge is dropped rather than
            // half-drawn.
            pts.Clear();
        }

        return pts;
    }

    /// <summary>
    /// Clips a polyline to X bounds, returning the connected runs inside [lo, hi).
    /// Exclusive boundary when <paramref name="includeHi"/>=false: prevents adjacent segments
    /// from being included twice (which causes splat/double exposure at the boundary).
    /// </summary>
    private static List<List<(double X, double Y)>> ClipPolylineToXRange(
        List<(double X, double Y)> poly,
        double lo,
        double hi,
        bool includeHi)
    {
        // Clips each polyline step and joins pieces that meet within 1e-7, so a run is only broken
        // where the line leaves the range. A polyline through x = 0, 5 and 15 gives the run 0, 5,
        // 10 for [0, 10), and the run 10, 15 for [10, 20).
        var runs = new List<List<(double X, double Y)>>();
        if (poly.Count < 2) return runs;

        List<(double X, double Y)> cur = null;
        for (int i = 0; i + 1 < poly.Count; i++)
        {
            var a = poly[i];
            var b = poly[i + 1];
            if (ClipSegmentToXRange(a, b, lo, hi, includeHi, out var ca, out var cb))
            {
                if (cur == null)
                {
                    cur = new List<(double X, double Y)>();
                    cur.Add(ca);
                    cur.Add(cb);
                }
                else
                {
                    var lastA = cur[^1];
                    // A clipped piece that does not start where the run ended means the polyline
                    // left the range and came back, so a new run begins.
                    if (Math.Abs(lastA.X - ca.X) < 1e-7 && Math.Abs(lastA.Y - ca.Y) < 1e-7)
                    {
                        cur.Add(cb);
                    }
                    else
                    {
                        runs.Add(cur);
                        cur = new List<(double X, double Y)>();
                        cur.Add(ca);
                        cur.Add(cb);
                    }
                }
            }
            else
            {
                // A step wholly outside the range ends the current run.
                if (cur != null)
                {
                    runs.Add(cur);
                    cur = null;
                }
            }
        }
        if (cur != null) runs.Add(cur);
        return runs;
    }

    /// <summary>Returns true if segment [a,b] intersects x-range [lo, hi).</summary>
    private static bool ClipSegmentToXRange(
        (double X, double Y) a, (double X, double Y) b,
        double lo, double hi, bool includeHi,
        out (double X, double Y) ca, out (double X, double Y) cb)
    {
        // Intersects the segment's parameter range [0, 1] with the parameters where it crosses lo
        // and hi. For non-vertical segments, the upper bound is exclusive only in that a mere
        // touch is rejected. Callers widen hi themselves when they want it inclusive.
        ca = a; cb = b;
        double x1 = a.X, x2 = b.X;
        double dx = x2 - x1;
        if (Math.Abs(dx) < 1e-12)
        {
            // A vertical segment has no crossing parameters, so it is kept or rejected as a whole
            // by its X, using the same half-open or closed test as the vertex bands.
            if (x1 >= lo - 1e-9 && (includeHi ? x1 <= hi + 1e-9 : x1 < hi - 1e-9)) return true;
            return false;
        }

        double tA = (lo - x1) / dx;
        double tB = (hi - x1) / dx;
        double tMin = Math.Min(tA, tB);
        double tMax = Math.Max(tA, tB);

        double lo2 = Math.Max(0, tMin);
        double hi2 = Math.Min(1, tMax);
        if (lo2 > hi2 + 1e-12) return false;
        // A segment from x 10 to 12 against [0, 10) overlaps only at t = 0. That touch is
        // rejected, so the next band alone draws the segment and the boundary is not exposed
        // twice.
        if (hi2 - lo2 < 1e-12 && (lo2 > 0 || hi2 < 1)) return false; // 点相交不输出，避免叠加曝光

        // Y is interpolated at the clipped parameters, so the clipped piece stays on the original
        // line.
        ca = (x1 + dx * lo2, a.Y + (b.Y - a.Y) * lo2);
        cb = (x1 + dx * hi2, a.Y + (b.Y - a.Y) * hi2);
        return true;
    }

    /// <summary>
    /// Copies whole edges in [start, end) into one compound, translated so the middle of the given
    /// X range and yMid sit at the origin. Window and clip bounds equal the content extent, and
    /// FlattenStrokeZ keeps its default of false.
    /// </summary>
    private static TextSegment MakeSegment(
        List<(TopoDS_Edge Edge, double Mid, double MinX, double MaxX)> edges,
        int start, int end, double xMin, double xMax, double yMid)
    {
        double dx = -((xMin + xMax) / 2.0);
        double dy = -yMid;
        var toLocal = new Trsf();
        toLocal.SetTranslation(new Vec(dx, dy, 0));

        var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        var fragments = new List<NativeFragment>();

        for (int i = start; i < end; i++)
        {
            // Keep the source edge as the fragment's origin alongside its moved copy.
            var xform = new BRepBuilderAPI_Transform(edges[i].Edge, toLocal, true);
            // If the transform does not complete, the source edge is added untranslated.
            var edge = xform.IsDone() ? xform.Shape() : edges[i].Edge;
            builder.Add(compound, edge);
            fragments.Add(new NativeFragment(edges[i].Edge, edge));
        }

        return new TextSegment
        {
            Shape = compound,
            Fragments = fragments,
            SourceToSegment = toLocal,
            WidthMm = Math.Max(0, xMax - xMin),
            CenterXMm = (xMin + xMax) / 2.0,
            XMin = xMin,
            XMax = xMax,
            WindowMin = xMin,
            WindowMax = xMax,
            ClipMin = xMin,
            ClipMax = xMax
        };
    }

    /// <summary>Creates a segment from free vertices (bitmap point clouds).</summary>
    private static TextSegment MakeVertexSegment(
        List<(TopoDS_Vertex Vertex, double X, double Y)> vertices,
        int start, int end, double xMin, double xMax, double yMid,
        double? centerOverride = null, double? windowMinOverride = null,
        double? windowMaxOverride = null, double? clipMinOverride = null,
        double? clipMaxOverride = null)
    {
        // Overrides let band builders pass their band centre and window and clip bounds. Without
        // them, everything comes from the given X extent.
        double centerX = centerOverride ?? (xMin + xMax) / 2.0;
        var toLocal = new Trsf();
        toLocal.SetTranslation(new Vec(-centerX, -yMid, 0));

        var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        var fragments = new List<NativeFragment>();

        for (int i = start; i < end; i++)
        {
            var xform = new BRepBuilderAPI_Transform(vertices[i].Vertex, toLocal, true);
            TopoDS_Shape translated;
            if (xform.IsDone())
            {
                translated = xform.Shape();
            }
            else
            {
                // If the transform fails, a new vertex is built at the translated XY position with
                // Z set to 0, since the list holds only X and Y.
                var ve = new BRepBuilderAPI_MakeVertex(new Pnt(
                    vertices[i].X - centerX,
                    vertices[i].Y - yMid,
                    0));
                translated = ve.Vertex();
            }
            builder.Add(compound, translated);
            fragments.Add(new NativeFragment(vertices[i].Vertex, translated));
        }

        return new TextSegment
        {
            Shape = compound,
            Fragments = fragments,
            SourceToSegment = toLocal,
            WidthMm = Math.Max(0, xMax - xMin),
            CenterXMm = centerX,
            XMin = xMin,
            XMax = xMax,
            WindowMin = windowMinOverride ?? xMin,
            WindowMax = windowMaxOverride ?? xMax,
            ClipMin = clipMinOverride ?? xMin,
            ClipMax = clipMaxOverride ?? xMax
        };
    }

    // ═══════════════════════════════════════════════════════════════════
    // Retained native fragments (no geometry reconstruction)
    // ═══════════════════════════════════════════════════════════════════

    internal static IReadOnlyList<NativeFragment> CaptureWholeFragments(
        TopoDS_Shape shape)
    {
        // Pairs every edge and every free vertex with itself, with no copy or translation, for use
        // when the text is not split. Edges are walked without exclusion, and vertices with edges
        // excluded.
        var result = new List<NativeFragment>();
        if (shape == null || shape.IsNull()) return result;
        using (var edge = new TopExp_Explorer(
            shape, TopAbs_ShapeEnum.TopAbs_EDGE, TopAbs_ShapeEnum.TopAbs_SHAPE))
        {
            while (edge.More())
            {
                var source = edge.Current();
                result.Add(new NativeFragment(source, source));
                edge.Next();
            }
        }
        using (var vertex = new TopExp_Explorer(
            shape, TopAbs_ShapeEnum.TopAbs_VERTEX, TopAbs_ShapeEnum.TopAbs_EDGE))
        {
            while (vertex.More())
            {
                var source = vertex.Current();
                result.Add(new NativeFragment(source, source));
                vertex.Next();
            }
        }
        return result;
    }

    /// <summary>
    /// Clips laser tracks to the X range [lo, hi) (or [lo, hi] with
    /// <paramref name="includeHi"/>), splitting strokes at the bounds and
    /// interpolating point metadata.
    /// </summary>
    public static List<TELVIBEX.Core.Laser.LaserTrack> ClipSourceTracks(
        IEnumerable<TELVIBEX.Core.Laser.LaserTrack> source,
        double lo, double hi, bool includeHi,
        bool flattenStrokeZ = true)
    {
        // Bounds must be finite with hi at or above lo. Tracks are checked before clipping: a
        // grayscale list whose length differs from the points, or any non-finite coordinate,
        // throws. Wait, input, output and delay-only tracks and empty tracks are skipped.
        if (!double.IsFinite(lo) || !double.IsFinite(hi) || hi < lo)
            throw new ArgumentException("Invalid rotary segment bounds.");
        var result = new List<TELVIBEX.Core.Laser.LaserTrack>();
        // A running point count over the whole call, shared by every track through
        // AppendClippedPoint.
        long points = 0;
        // An inclusive upper bound is widened by 1e-6, so points on hi survive the clipper's
        // rejection of touch-only overlaps.
        double hiEps = includeHi ? hi + 1e-6 : hi;
        foreach (var track in source ?? Array.Empty<TELVIBEX.Core.Laser.LaserTrack>())
        {
            if (track == null || track.IsInputWait || track.IsOutputWrite
                || track.IsDelayOnly || track.Points?.Count is not > 0) continue;
            if (track.PointGrayscales != null
                && track.PointGrayscales.Count != track.Points.Count)
                throw new ArgumentException("Rotary point metadata is incomplete.");
            foreach (var point in track.Points)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)
                    || !double.IsFinite(point.Z))
                    throw new ArgumentException("Rotary source coordinates must be finite.");
            }
            // Point clouds keep their Z even when flattening is requested.
            bool flattenZ = flattenStrokeZ && !track.IsPointCloud;
            // Dots are filtered one by one with a half-open or closed X test. All kept points,
            // adjacent or not, go into a single open copy of the track's parameters.
            if (track.IsPointCloud || track.IsDotMode || track.Points.Count == 1)
            {
                var points_ = track.CloneParameters();
                points_.IsClosed = false;
                for (int i = 0; i < track.Points.Count; i++)
                {
                    var p = track.Points[i];
                    if (p.X < lo - 1e-9 || (includeHi ? p.X > hi + 1e-9 : p.X >= hi - 1e-9))
                        continue;
                    // With t = 0 the point is copied as it is, together with its anchor and corner
                    // flags and its grayscale.
                    AppendClippedPoint(points_, i, i, 0, ref points, track, flattenZ);
                }
                if (points_.Points.Count > 0) AppendFragment(points_, ref result);
                continue;
            }
            LaserTrack? fragment = null;
            int count = track.Points.Count - 1;
            // A closed track whose ends differ gets one more step, wrapping from the last point
            // back to the first through the modulo below.
            if (track.IsClosed && track.Points[0].Distance(track.Points[^1]) > 1e-9)
                count++;
            for (int j = 0; j < count; j++)
            {
                int next = (j + 1) % track.Points.Count;
                var a = track.Points[j]; var b = track.Points[next];
                if (!ClipSegmentToXRange((a.X, a.Y), (b.X, b.Y), lo, hiEps,
                    includeHi, out var ca, out var cb))
                {
                    Break(ref fragment, ref result);
                    continue;
                }
                // A clipped piece of zero length ends the fragment instead of adding a duplicate
                // point.
                if (Math.Abs(ca.X - cb.X) < 1e-9 && Math.Abs(ca.Y - cb.Y) < 1e-9)
                {
                    Break(ref fragment, ref result);
                    continue;
                }
                // ta and tb are the clipped ends' parameters along the source step. They are used
                // to interpolate Z, grayscale and point position from the source points.
                double ta = T(ca, a, b), tb = T(cb, a, b);
                var p0 = new Pnt(ca.X, ca.Y, flattenZ
                    ? 0 : a.Z * (1 - ta) + b.Z * ta);
                // A clipped start that does not meet the fragment's last point within 1e-8 means
                // the stroke left the range, so the open fragment is closed first.
                if (fragment != null)
                {
                    var last = fragment.Points[^1];
                    if (last.Distance(p0) > 1e-8) Break(ref fragment, ref result);
                }
                if (fragment == null)
                {
                    fragment = track.CloneParameters();
                    fragment.IsClosed = false;
                    AppendClippedPoint(fragment, j, next, ta, ref points,
                        track, flattenZ);
                }
                AppendClippedPoint(fragment, j, next, tb, ref points,
                    track, flattenZ);
                // tb below 1 means the step left the range before its end. The fragment closes
                // here, so re-entry starts a new track. Against [0, 10), points at x 0, 5, 15 and
                // 5 yield the tracks 0, 5, 10 and 10, 5.
                if (tb < 1) Break(ref fragment, ref result);
            }
            // Flushes the fragment still open at the end of the track.
            Break(ref fragment, ref result);
        }
        return result;
    }

    /// <summary>
    /// Adds the point at parameter t between source points a and b to the target. Anchor and corner
    /// flags carry over only when t is exactly 0 or 1, since an interpolated point is not an
    /// original vertex. Grayscale is interpolated and rounded to even: 100 and 201 at t = 0.5 give
    /// 150.5, which rounds to 150.
    /// </summary>
    private static void AppendClippedPoint(
        LaserTrack target, int a, int b, double t, ref long total,
        LaserTrack source, bool flattenZ)
    {
        if (++total > 2_000_000)
            throw new InvalidOperationException("Rotary clipping exceeds the x86 point budget.");
        int targetIndex = target.Points.Count;
        var p0 = source.Points[a];
        var p1 = source.Points[b];
        target.Points.Add(new Pnt(p0.X * (1 - t) + p1.X * t,
            p0.Y * (1 - t) + p1.Y * t,
            flattenZ ? 0 : p0.Z * (1 - t) + p1.Z * t));
        int edge = t == 0 ? a : t == 1 ? b : -1;
        if (edge >= 0 && source.AnchorIndices?.Contains(edge) == true)
            (target.AnchorIndices ??= new HashSet<int>()).Add(targetIndex);
        if (edge >= 0 && source.CornerIndices?.Contains(edge) == true)
            (target.CornerIndices ??= new HashSet<int>()).Add(targetIndex);
        if (source.PointGrayscales != null)
            target.PointGrayscales.Add((byte)Math.Clamp(Math.Round(
                source.PointGrayscales[a] * (1 - t)
                + source.PointGrayscales[b] * t), 0, 255));
    }

    /// <summary>
    /// Every emitted track passes through here, so this limit covers the whole output of
    /// ClipSourceTracks.
    /// </summary>
    private static void AppendFragment(
        LaserTrack track, ref List<TELVIBEX.Core.Laser.LaserTrack> result)
    {
        if (result.Count >= 200_000)
            throw new InvalidOperationException("Rotary clipping exceeds the x86 track budget.");
        result.Add(track);
    }

    /// <summary>
    /// Emits the open fragment only if it holds at least two points, so a lone clipped point from a
    /// stroke is dropped. It always resets the fragment to null.
    /// </summary>
    private static void Break(
        ref LaserTrack? fragment, ref List<TELVIBEX.Core.Laser.LaserTrack> result)
    {
        if (fragment?.Points.Count >= 2) AppendFragment(fragment, ref result);
        fragment = null;
    }

    /// <summary>
    /// Measures the parameter along the larger of the X and Y deltas to avoid dividing by a
    /// near-zero delta, then clamps it to [0, 1]. With a at (0, 0), b at (10, 1) and p at (4, 0.4),
    /// X dominates and t = 0.4.
    /// </summary>
    private static double T((double X, double Y) p, TELVIBEX.Occt.Pnt a, TELVIBEX.Occt.Pnt b)
    {
        double d = Math.Abs(b.X - a.X) >= Math.Abs(b.Y - a.Y)
            ? (p.X - a.X) / (b.X - a.X) : (p.Y - a.Y) / (b.Y - a.Y);
        return Math.Clamp(d, 0, 1);
    }
}
