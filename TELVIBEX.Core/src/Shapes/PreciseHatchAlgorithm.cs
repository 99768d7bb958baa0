/*
 * Turns closed 2D outlines into engraving fill toolpaths made of straight segments. Outlines come
 * from OCCT shapes, which ClipperHatchAlgorithm discretizes, or from ready-made contours; they are
 * scaled into Clipper2 integer units and united. They are then optionally inset by the outline
 * margin and by contour loops, and filled according to HatchStyle: linear scan passes, concentric
 * offsets, analytically clipped circle rings, or cross-hatch. Linear scan rows are flattened into
 * parallel, zigzag or snake paths, and snake connectors follow the boundary through a
 * BoundaryNavigator that uses each stretch of boundary at most once. Linear rows can be cached per
 * pass so another linear style can be flattened later without rescanning. Work fans out with
 * Parallel.For per component, outer ring or pass, each worker writing only its own slot, and slots
 * are merged in index order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using Clipper2Lib;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// Clipper2 原生扫描线填充算法 (Native Clipper2 Scanline Fill Generator)
/// </summary>
public partial class PreciseHatchAlgorithm
{
    /// <summary>
    /// A model coordinate is multiplied by this before it becomes a Clipper2 integer, so one
    /// integer unit is 0.0001 model units; for example 1.23456 maps to 12346 after rounding.
    /// </summary>
    private const double Scale = 10000.0; // 坐标到 Clipper 整数映射精度
    /// <summary>
    /// InvScale is the size of one Clipper unit in model units; margins at or below it are treated
    /// as zero throughout.
    /// </summary>
    private const double InvScale = 1.0 / Scale;
    /// <summary>
    /// Caps only the capacity reserved up front for output lists, so an estimate from a huge
    /// outline or a tiny spacing cannot preallocate without bound; the lists still grow past it
    /// when needed.
    /// </summary>
    internal const int MaxInitialHatchSegmentCapacity = 250_000;

    /// <summary>
    /// Process-wide switch read by _GenerateSlotLines: when true, circle fills for GenerateSegments
    /// go through analytic arcs and tessellation, otherwise through GenerateCircleFromPaths64.
    /// Every thread sees the same value.
    /// </summary>
    public static bool UseAnalyticCircle = true;

    /// <summary>
    /// Every pass loop and every cache comparison uses this normalized count rather than the raw
    /// HatchCount from the config.
    /// </summary>
    internal static int GetSafeHatchPassCount(int hatchCount)
        => EngravingConfig.NormalizeHatchCount(hatchCount);

    /// <summary>
    /// Negative estimates are clamped to zero before use. Example: 500 segments per pass, 3 passes
    /// and 200 loop segments give 500 * 3 + 200 = 1700.
    /// </summary>
    internal static int EstimateSafeInitialHatchCapacity(
        double estimatedSegmentsPerPass,
        double estimatedLoopSegments,
        int hatchCount)
    {
        double perPass = Math.Max(0.0, estimatedSegmentsPerPass);
        double loops = Math.Max(0.0, estimatedLoopSegments);
        double estimated = perPass * GetSafeHatchPassCount(hatchCount) + loops;
        // The finiteness test runs before the cast, because casting NaN or infinity to int would
        // give an unspecified value; anything at or above the cap also returns the cap.
        return !double.IsFinite(estimated) || estimated >= MaxInitialHatchSegmentCapacity
            ? MaxInitialHatchSegmentCapacity
            : (int)Math.Ceiling(estimated);
    }
    /// <summary>
    /// Converts a Stopwatch tick difference to milliseconds; with a Frequency of 10,000,000, 25,000
    /// ticks give 2.5 ms.
    /// </summary>
    private static double _TicksToMs(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Dispatches on config.Style for an OCCT shape; each branch discretizes the shape itself. A
    /// style not listed falls through to the empty list.
    /// </summary>
    public static List<(Pnt Start, Pnt End)> Generate(TopoDS_Shape shape, EngravingConfig config)
    {
        var lines = new List<(Pnt, Pnt)>();
        // Null input or HatchStyle.None returns an empty list, never null.
        if (shape == null || config == null || config.Style == HatchStyle.None) return lines;

        switch (config.Style)
        {
            case HatchStyle.Concentric:
                return ClipperHatchAlgorithm.GenerateConcentric(shape, config);
            case HatchStyle.ParallelNoConnect:
            case HatchStyle.Bow:
            case HatchStyle.ZNoConnect:
            case HatchStyle.BowOptimized:
                return GenerateLinear(shape, config);
            case HatchStyle.Circle:
                return GenerateCircle(shape, config);
            case HatchStyle.CrossHatch:
                return GenerateCrossHatch(shape, config);
        }

        return lines;
    }

    /// <summary>
    /// 从多个已离散化轮廓生成合并后的填充线（内部已走 Clipper2 Union，无需再 Union）。
    /// </summary>
    public static List<(Pnt Start, Pnt End)> GenerateMerged(IReadOnlyList<Pnt2d[]> contours, EngravingConfig config)
    {
        var lines = new List<(Pnt, Pnt)>();
        if (contours == null || contours.Count == 0 || config == null || config.Style == HatchStyle.None) return lines;

        // Contours with fewer than three points are skipped because they enclose no area;
        // coordinates are rounded to the nearest Clipper unit.
        var subjectPaths = new Paths64(contours.Count);
        foreach (var cts in contours)
        {
            if (cts == null || cts.Length < 3) continue;
            var path = new Path64(cts.Length);
            foreach (var p in cts)
                path.Add(new Point64(Math.Round(p.X * Scale), Math.Round(p.Y * Scale)));
            subjectPaths.Add(path);
        }
        if (subjectPaths.Count == 0) return lines;

        // Several paths are united under NonZero so overlapping contours merge into one region; a
        // single path is passed on as given, keeping its own orientation.
        var unioned = subjectPaths.Count > 1
            ? Clipper.Union(subjectPaths, FillRule.NonZero)
            : subjectPaths;

        // A union that cancels everything out leaves nothing to fill.
        if (unioned.Count == 0) return lines;

        switch (config.Style)
        {
            case HatchStyle.Concentric:
                return ClipperHatchAlgorithm.GenerateConcentricFromPaths64(unioned, config);
            case HatchStyle.ParallelNoConnect:
            case HatchStyle.Bow:
            case HatchStyle.ZNoConnect:
            case HatchStyle.BowOptimized:
                return GenerateLinearFromPaths64(unioned, config);
            case HatchStyle.Circle:
                return GenerateCircleFromPaths64(unioned, config);
            case HatchStyle.CrossHatch:
                return GenerateCrossHatchFromPaths64(unioned, config);
        }

        return lines;
    }

    /// <summary>
    /// Defaults to EvenOdd normalization, so nested contours alternate between filled and hole
    /// regardless of their winding.
    /// </summary>
    public static FlatHatchSegments GenerateSegments(
        IReadOnlyList<Pnt2d[]>? contours,
        EngravingConfig config)
        => GenerateSegments(contours, config, FillRule.EvenOdd);

    /// <summary>
    /// Produces a flat array of x1, y1, x2, y2 for the main fill followed by up to two extra fill
    /// slots. All slots share one set of normalized paths and differ only by the settings from
    /// CreateFillSlotConfig(1) and (2), so their lines are appended in order main, slot 2, slot 3.
    /// </summary>
    public static FlatHatchSegments GenerateSegments(
        IReadOnlyList<Pnt2d[]>? contours,
        EngravingConfig config,
        FillRule normalizationRule)
    {
        // Nothing to fill is reported as a FlatHatchSegments over null rather than an empty array.
        if (contours == null || contours.Count == 0 || config == null)
            return new FlatHatchSegments(null);

        bool fillEnabled = config.IsFillEnabled && config.Style != HatchStyle.None;
        bool slot2Enabled = config.Slot2Enabled && config.Slot2Style != HatchStyle.None;
        bool slot3Enabled = config.Slot3Enabled && config.Slot3Style != HatchStyle.None;
        if (!fillEnabled && !slot2Enabled && !slot3Enabled)
            return new FlatHatchSegments(null);

        // The contours are normalized once here with the chosen rule; no further union happens
        // before the slots run.
        var subjectPaths = ClipperHatchAlgorithm.ContoursToPaths64Normalized(contours, Scale, normalizationRule);
        if (subjectPaths.Count == 0)
            return new FlatHatchSegments(null);

        // When the main fill is off, an empty list still exists so slot lines can be appended to
        // it.
        var exportedLines = fillEnabled
            ? _GenerateSlotLines(subjectPaths, config)
            : new List<(Pnt Start, Pnt End)>();

        if (slot2Enabled)
        {
            var slotConfig = config.CreateFillSlotConfig(1);
            exportedLines.AddRange(_GenerateSlotLines(subjectPaths, slotConfig));
        }

        if (slot3Enabled)
        {
            var slotConfig = config.CreateFillSlotConfig(2);
            exportedLines.AddRange(_GenerateSlotLines(subjectPaths, slotConfig));
        }

        // Sized for four doubles per line as a worst case. Lines whose squared length is below
        // 1e-8 (length under 1e-4, one Clipper unit) are skipped, and the array is trimmed
        // afterwards; for example 3 lines with one degenerate allocate 12 slots, use 8 and resize
        // to 8.
        var flatSegments = new double[exportedLines.Count * 4];
        int segmentIndex = 0;
        foreach (var line in exportedLines)
        {
            var startPoint = line.Start;
            var endPoint = line.End;
            double deltaX = endPoint.X - startPoint.X;
            double deltaY = endPoint.Y - startPoint.Y;
            if (deltaX * deltaX + deltaY * deltaY < 1e-8)
                continue;
            flatSegments[segmentIndex++] = startPoint.X; flatSegments[segmentIndex++] = startPoint.Y;
            flatSegments[segmentIndex++] = endPoint.X; flatSegments[segmentIndex++] = endPoint.Y;
        }

        if (segmentIndex != flatSegments.Length)
            Array.Resize(ref flatSegments, segmentIndex);

        return new FlatHatchSegments(flatSegments);
    }

    /// <summary>
    /// Maps a slot's style to its generator over already-normalized paths; unrecognized styles
    /// yield an empty list.
    /// </summary>
    private static List<(Pnt Start, Pnt End)> _GenerateSlotLines(
        Paths64 subjectPaths,
        EngravingConfig config)
    {
        switch (config.Style)
        {
            case HatchStyle.ParallelNoConnect:
            case HatchStyle.Bow:
            case HatchStyle.ZNoConnect:
            case HatchStyle.BowOptimized:
                return GenerateLinearFromPaths64(subjectPaths, config);
            case HatchStyle.Concentric:
                return ClipperHatchAlgorithm.GenerateConcentricFromPaths64(subjectPaths, config);
            case HatchStyle.Circle:
                if (UseAnalyticCircle)
                {
                    // Spacing is held at no less than 0.001 so the chord error picked inside
                    // _TessellateArcsToLines never comes from a zero or negative value.
                    double exportRad = config.HatchSpacing < 0.001 ? 0.001 : config.HatchSpacing;
                    var exportSegs = GenerateCircleAsArcsFromPaths64(subjectPaths, config);
                    // The capacity guess of four lines per arc is only a starting size; long arcs
                    // add more.
                    var lines = new List<(Pnt, Pnt)>(exportSegs.Count * 4);
                    _TessellateArcsToLines(exportSegs, exportRad, lines);
                    return lines;
                }
                return GenerateCircleFromPaths64(subjectPaths, config);
            case HatchStyle.CrossHatch:
                return GenerateCrossHatchFromPaths64(subjectPaths, config);
            default:
                return new List<(Pnt Start, Pnt End)>();
        }
    }

    /// <summary>
    /// True when the fill boundary already appears as a drawn line, either because edge-once output
    /// is on or because the outline sits on the boundary and no loops are drawn. FlattenRows then
    /// creates no BoundaryNavigator, so snake rows are not joined along that boundary a second
    /// time.
    /// </summary>
    private static bool ShouldSuppressSnakeBoundaryConnectors(EngravingConfig? cfg)
    {
        if (cfg == null)
            return false;

        bool mergedBoundaryEmittedByEdgeOrFill = ShouldEmitEdgeOnce(cfg)
                                                 || (OutlineDuplicatesInitialFillBoundary(cfg)
                                                     && cfg.LoopCount == 0);
        return mergedBoundaryEmittedByEdgeOrFill;
    }

    /// <summary>
    /// When the outline duplicates the fill boundary, Bow and BowOptimized become
    /// ParallelNoConnect; every other style, including ZNoConnect, passes through unchanged.
    /// </summary>
    private static HatchStyle ResolveLinearOutputStyle(
        HatchStyle style,
        bool outlineDuplicatesFillBoundary)
    {
        if (outlineDuplicatesFillBoundary &&
            (style == HatchStyle.Bow || style == HatchStyle.BowOptimized))
        {
            return HatchStyle.ParallelNoConnect;
        }

        return style;
    }

    /// <summary>
    /// Edge-once output needs FillEdgeOnce, zero loops and an outline that does not already trace
    /// the boundary, so the boundary is drawn exactly once.
    /// </summary>
    private static bool ShouldEmitEdgeOnce(EngravingConfig? cfg)
        => cfg != null
           && cfg.FillEdgeOnce
           && cfg.LoopCount == 0
           && !OutlineDuplicatesInitialFillBoundary(cfg);

    /// <summary>
    /// An enabled outline with a margin of at most one Clipper unit (0.0001) lies on the same
    /// boundary the fill starts from.
    /// </summary>
    private static bool OutlineDuplicatesInitialFillBoundary(EngravingConfig? cfg)
        => cfg != null
           && cfg.IsOutlineEnabled
           && cfg.OutlineMargin <= InvScale;

    /// <summary>
    /// A null config gives no shortening; otherwise LineShorten is returned as set.
    /// </summary>
    private static double ResolveLinearEndpointShorten(EngravingConfig cfg)
    {
        if (cfg == null)
            return 0.0;

        return cfg.LineShorten;
    }

    /// <summary>
    /// For boundary paths already in rotated Clipper units and row heights sorted ascending,
    /// records where each row crosses each non-horizontal edge. Each hit stores x in model units
    /// plus an anchor naming path, edge and the fraction t along that edge. Rows that nothing
    /// crosses stay null, and a disabled call returns an array of nulls of the right length.
    /// </summary>
    private static List<ScanBoundaryIntersection>?[] BuildBoundaryIntersectionsByRow(
        Paths64? rotatedPaths,
        long[] rowYInts,
        bool enabled)
    {
        var result = new List<ScanBoundaryIntersection>?[rowYInts.Length];
        if (!enabled || rotatedPaths == null || rowYInts.Length == 0)
            return result;

        for (int pathIndex = 0; pathIndex < rotatedPaths.Count; pathIndex++)
        {
            var path = rotatedPaths[pathIndex];
            if (path == null || path.Count < 2)
                continue;

            for (int edgeIndex = 0; edgeIndex < path.Count; edgeIndex++)
            {
                var current = path[edgeIndex];
                var next = path[(edgeIndex + 1) % path.Count];
                // Horizontal edges would divide by zero in t and never cross a row at a single
                // point; CollectHorizontalBoundarySegments handles them separately.
                if (current.Y == next.Y)
                    continue;

                long yMin = Math.Min(current.Y, next.Y);
                long yMax = Math.Max(current.Y, next.Y);
                // LowerBound finds the first row at or above the edge's lower end, and the loop
                // stops past its upper end, so each edge only visits its own rows. Example: rows
                // 0, 100, 200, 300 and an edge from y 150 to 250 start at index 2 and stop at 300,
                // giving one hit.
                for (int rowIndex = LowerBound(rowYInts, yMin);
                     rowIndex < rowYInts.Length && rowYInts[rowIndex] <= yMax;
                     rowIndex++)
                {
                    // t runs from the current vertex; a row passing exactly through a vertex gives
                    // t 0 on one edge and 1 on the other, so that vertex can appear twice in the
                    // row.
                    double t = (rowYInts[rowIndex] - current.Y) / (double)(next.Y - current.Y);
                    if (t < -1e-9 || t > 1.0 + 1e-9)
                        continue;

                    // x is interpolated in Clipper units and only then scaled to model units.
                    double x = (current.X + (next.X - current.X) * t) * InvScale;
                    var rowIntersections = result[rowIndex] ??= new List<ScanBoundaryIntersection>(4);
                    rowIntersections.Add(new ScanBoundaryIntersection(
                        x,
                        new BoundaryAnchor(pathIndex, edgeIndex, t)));
                }
            }
        }

        // Sorting each row by x lets TryFindBoundaryAnchor binary-search it.
        foreach (var intersections in result)
            intersections?.Sort(ScanBoundaryIntersectionComparer.Instance);

        return result;
    }

    /// <summary>
    /// Returns the first index whose value is at least target, or values.Length if none is; values
    /// must be ascending. For 10, 20, 30: target 20 gives 1, 25 gives 2, 40 gives 3.
    /// </summary>
    private static int LowerBound(long[] values, long target)
    {
        int low = 0;
        int high = values.Length;
        while (low < high)
        {
            int middle = low + ((high - low) >> 1);
            if (values[middle] < target)
                low = middle + 1;
            else
                high = middle;
        }

        return low;
    }

    /// <summary>
    /// Binary-searches for the first crossing with X at or beyond x, then checks the window from
    /// two before to one after it for the nearest crossing. A match farther than 2.5e-4 model units
    /// (2.5 Clipper units) is rejected. Example: crossings at 1.0, 2.0, 3.0 and x 2.0001 give low
    /// 2, window 0 to 2, nearest 2.0 at distance 0.0001, accepted.
    /// </summary>
    private static bool TryFindBoundaryAnchor(
        List<ScanBoundaryIntersection>? intersections,
        double x,
        out BoundaryAnchor anchor)
    {
        anchor = BoundaryAnchor.Invalid;
        if (intersections == null || intersections.Count == 0)
            return false;

        int low = 0;
        int high = intersections.Count;
        while (low < high)
        {
            int middle = low + ((high - low) >> 1);
            if (intersections[middle].X < x)
                low = middle + 1;
            else
                high = middle;
        }

        int bestIndex = -1;
        double bestDistance = double.MaxValue;
        for (int index = Math.Max(0, low - 2);
             index <= Math.Min(intersections.Count - 1, low + 1);
             index++)
        {
            double distance = Math.Abs(intersections[index].X - x);
            if (distance >= bestDistance)
                continue;
            bestDistance = distance;
            bestIndex = index;
        }

        if (bestIndex < 0 || bestDistance > 2.5e-4)
            return false;

        anchor = intersections[bestIndex].Anchor;
        return anchor.IsValid;
    }

    /// <summary>
    /// Rebuilds the model point of an anchor by interpolating along its edge, wrapping to vertex 0
    /// after the last vertex; out-of-range or invalid anchors yield the origin, and z is always 0.
    /// </summary>
    private static Pnt GetBoundaryAnchorPoint(Paths64 paths, BoundaryAnchor anchor)
    {
        if (!anchor.IsValid
            || paths == null
            || anchor.PathIndex >= paths.Count)
            return Pnt.Origin;

        var path = paths[anchor.PathIndex];
        if (path == null || path.Count == 0 || anchor.EdgeIndex >= path.Count)
            return Pnt.Origin;

        var current = path[anchor.EdgeIndex];
        var next = path[(anchor.EdgeIndex + 1) % path.Count];
        double t = anchor.EdgeT;
        return new Pnt(
            (current.X + (next.X - current.X) * t) * InvScale,
            (current.Y + (next.Y - current.Y) * t) * InvScale,
            0.0);
    }

    /// <summary>
    /// Groups the horizontal boundary edges by their raw Clipper Y, each stored as a model-unit
    /// interval from lower to higher X and sorted by X1. Zero-length edges are dropped because they
    /// cover no interval.
    /// </summary>
    private static Dictionary<long, List<ScanSegment>> CollectHorizontalBoundarySegments(Paths64 paths)
    {
        var byYRaw = new Dictionary<long, List<ScanSegment>>();
        if (paths == null)
            return byYRaw;

        foreach (var path in paths)
        {
            if (path == null || path.Count < 2)
                continue;

            for (int i = 0; i < path.Count; i++)
            {
                var p1 = path[i];
                var p2 = path[(i + 1) % path.Count];
                if (p1.Y != p2.Y || p1.X == p2.X)
                    continue;

                double minX = Math.Min(p1.X, p2.X) * InvScale;
                double maxX = Math.Max(p1.X, p2.X) * InvScale;
                if (!byYRaw.TryGetValue(p1.Y, out var segs))
                {
                    segs = new List<ScanSegment>();
                    byYRaw.Add(p1.Y, segs);
                }
                segs.Add(new ScanSegment { X1 = minX, X2 = maxX });
            }
        }

        foreach (var segs in byYRaw.Values)
            segs.Sort(ScanSegmentAscComparer.Instance);

        return byYRaw;
    }

    /// <summary>
    /// Moves both ends inward by lineShorten (a negative value lengthens) and keeps the piece only
    /// if it is still longer than 1e-6. Anchors survive only when there is no shortening, since a
    /// moved end no longer lies on the boundary. Example: 2 to 10 with shorten 0.5 becomes 2.5 to
    /// 9.5 without anchors; with shorten 5 it becomes 7 to 5 and is dropped.
    /// </summary>
    private static void AddScanSegment(
        List<ScanSegment> target,
        double x1,
        double x2,
        double lineShorten,
        BoundaryAnchor leftAnchor,
        BoundaryAnchor rightAnchor)
    {
        bool endpointAnchorsRemainValid = Math.Abs(lineShorten) <= 1e-9;
        x1 += lineShorten;
        x2 -= lineShorten;
        if (x2 > x1 + 1e-6)
        {
            target.Add(new ScanSegment
            {
                X1 = x1,
                X2 = x2,
                LeftAnchor = endpointAnchorsRemainValid ? leftAnchor : BoundaryAnchor.Invalid,
                RightAnchor = endpointAnchorsRemainValid ? rightAnchor : BoundaryAnchor.Invalid
            });
        }
    }

    /// <summary>
    /// Adds the parts of the interval x1 to x2 not covered by the excluded intervals, which must be
    /// sorted by X1. The left anchor only goes to a piece that starts at x1 and the right anchor
    /// only to a piece that ends at x2. Example: 0 to 10 minus 3 to 4 and 6 to 7 gives 0 to 3 (left
    /// anchor), 4 to 6 (none) and 7 to 10 (right anchor).
    /// </summary>
    private static void AddScanSegmentsWithoutBoundaryOverlap(
        List<ScanSegment> target,
        double x1,
        double x2,
        double lineShorten,
        List<ScanSegment>? excluded,
        BoundaryAnchor leftAnchor,
        BoundaryAnchor rightAnchor)
    {
        if (excluded == null || excluded.Count == 0)
        {
            AddScanSegment(target, x1, x2, lineShorten, leftAnchor, rightAnchor);
            return;
        }

        double cursor = x1;
        foreach (var segment in excluded)
        {
            // Intervals wholly behind the cursor are passed over; because the list is sorted, the
            // first one starting at or beyond x2 ends the scan.
            if (segment.X2 <= cursor + 1e-6)
                continue;
            if (segment.X1 >= x2 - 1e-6)
                break;

            double cutStart = Math.Max(cursor, segment.X1);
            double cutEnd = Math.Min(x2, segment.X2);
            if (cutEnd <= cutStart + 1e-6)
                continue;

            if (cutStart > cursor + 1e-6)
            {
                AddScanSegment(
                    target,
                    cursor,
                    cutStart,
                    lineShorten,
                    Math.Abs(cursor - x1) <= 1e-6 ? leftAnchor : BoundaryAnchor.Invalid,
                    Math.Abs(cutStart - x2) <= 1e-6 ? rightAnchor : BoundaryAnchor.Invalid);
            }
            // The cursor only moves forward, so overlapping excluded intervals cannot reopen
            // ground that was already cut.
            cursor = Math.Max(cursor, cutEnd);
            if (cursor >= x2 - 1e-6)
                return;
        }

        // Whatever remains after the last excluded interval is added with the original right
        // anchor.
        if (cursor < x2 - 1e-6)
        {
            AddScanSegment(
                target,
                cursor,
                x2,
                lineShorten,
                Math.Abs(cursor - x1) <= 1e-6 ? leftAnchor : BoundaryAnchor.Invalid,
                rightAnchor);
        }
    }

    public static List<(Pnt Start, Pnt End)> GenerateLinearFromPaths64(Paths64 subjectPaths, EngravingConfig config)
    {
        return GenerateLinearCore(null, subjectPaths, config);
    }

    public static List<(Pnt Start, Pnt End)> GenerateLinear(TopoDS_Shape shape, EngravingConfig config)
    {
        return GenerateLinearCore(shape, null, config);
    }

    /// <summary>
    /// Explicit paths win over the shape; a shape is discretized through the cached discretizer.
    /// CalculateAsWhole fills the united region in one go; otherwise disjoint components are filled
    /// in parallel and appended in component order, so the output order does not depend on thread
    /// timing.
    /// </summary>
    private static List<(Pnt Start, Pnt End)> GenerateLinearCore(
        TopoDS_Shape? shape, Paths64? directPaths, EngravingConfig config)
    {
        var lines = new List<(Pnt, Pnt)>();
        if (config == null || config.Style == HatchStyle.None) return lines;

        var subjectPaths = directPaths ?? (shape != null ? ClipperHatchAlgorithm.DiscretizeShapeAsPaths64Cached(shape, Scale, 0.005, 0.1) : null);
        if (subjectPaths == null || subjectPaths.Count == 0) return lines;

        if (subjectPaths.Count > 1)
            subjectPaths = Clipper.Union(subjectPaths, FillRule.NonZero);

        var rect = Clipper.GetBounds(subjectPaths);
        double height = (rect.bottom - rect.top) / Scale;
        double spacing = config.HatchSpacing < 0.001 ? 0.001 : config.HatchSpacing;
        // The estimate assumes two segments per row, with rows counted from the unrotated height.
        // Example: height 10 and spacing 0.5 give 21 rows and 42 segments per pass.
        double estimatedPassSegments = (height / spacing + 1) * 2;
        double estimatedLoopSegments = 0;
        foreach (var p in subjectPaths)
            estimatedLoopSegments += p.Count;
        // Each loop draws roughly one segment per vertex of the outline, so the total vertex count
        // is multiplied by LoopCount.
        estimatedLoopSegments *= Math.Max(0, config.LoopCount);
        lines.Capacity = EstimateSafeInitialHatchCapacity(
            estimatedPassSegments, estimatedLoopSegments, config.HatchCount);

        if (config.CalculateAsWhole)
        {
            _FillLinearRegion(subjectPaths, config, lines);
        }
        else
        {
            var comps = ClipperHatchAlgorithm.PartitionDisjointComponents(subjectPaths);
            if (comps.Count <= 1)
            {
                _FillLinearRegion(subjectPaths, config, lines);
            }
            else
            {
                var perComp = new List<(Pnt, Pnt)>?[comps.Count];
                // Each component writes only its own slot in perComp, so no list is shared between
                // threads.
                Parallel.For(0, comps.Count, ci =>
                {
                    var local = new List<(Pnt, Pnt)>();
                    _FillLinearRegion(comps[ci], config, local);
                    perComp[ci] = local;
                });
                foreach (var localLines in perComp)
                {
                    if (localLines != null)
                        lines.AddRange(localLines);
                }
            }
        }

        return lines;
    }

    /// <summary>
    /// Steps run in a fixed order: inset by the margin, draw the boundary once if edge-once
    /// applies, draw and shrink the contour loops, then run the hatch passes and optional cross
    /// passes on what is left. If the region disappears at any step, nothing further is drawn.
    /// </summary>
    private static void _FillLinearRegion(
        Paths64 subjectPaths, EngravingConfig config, List<(Pnt, Pnt)> resultLines)
    {
        double margin = config.OutlineMargin > 0 ? config.OutlineMargin : 0;
        var boundaryPaths = subjectPaths;
        // The margin is applied only when it exceeds one Clipper unit; a negative offset shrinks
        // the polygon.
        if (margin > InvScale)
        {
            // Inward margin: negative offset value shrinks the polygon in Clipper2
            boundaryPaths = Clipper.InflatePaths(boundaryPaths, -margin * Scale, JoinType.Miter, EndType.Polygon);
            if (boundaryPaths.Count == 0) return;
        }

        if (ShouldEmitEdgeOnce(config))
            AddPathsToLines(boundaryPaths, resultLines);

        bool outlineDuplicatesBoundary = OutlineDuplicatesInitialFillBoundary(config);
        int iterations = config.LoopCount;
        double offsetDist = config.LoopSpacing < 0.001 ? 0.001 : config.LoopSpacing;
        for (int loop = 0; loop < iterations; loop++)
        {
            // The first loop is not drawn when the outline already traces this boundary, but the
            // offset still happens. Example: LoopCount 3 with a duplicating outline draws two
            // loops, and the fill starts three offsets inward.
            if (!(loop == 0 && outlineDuplicatesBoundary))
                AddPathsToLines(boundaryPaths, resultLines);
            // Miter joins keep offset corners sharp rather than rounded.
            boundaryPaths = Clipper.InflatePaths(boundaryPaths, -offsetDist * Scale, JoinType.Miter, EndType.Polygon);
            if (boundaryPaths.Count == 0) break;
        }

        if (boundaryPaths.Count == 0) return;

        // Pass p runs at EffectiveHatchStartAngle + p * IncrementAngle degrees; start 0, increment
        // 30 and 3 passes give 0, 30 and 60 degrees.
        int passes = GetSafeHatchPassCount(config.HatchCount);
        double effectiveStartAngle = config.EffectiveHatchStartAngle;

        if (passes == 1)
        {
            double passRad = effectiveStartAngle * (Math.PI / 180.0);
            var pass = ComputeClipperScanlines(boundaryPaths, passRad, config);
            resultLines.AddRange(pass);
        }
        else
        {
            var passResults = new List<(Pnt, Pnt)>?[passes];
            // Passes run in parallel, each into its own array slot, and are appended in pass order
            // afterwards.
            Parallel.For(0, passes, p =>
            {
                double passRad = (effectiveStartAngle + p * config.IncrementAngle) * (Math.PI / 180.0);
                passResults[p] = ComputeClipperScanlines(boundaryPaths, passRad, config);
            });
            for (int p = 0; p < passes; p++)
            {
                if (passResults[p] != null)
                    resultLines.AddRange(passResults[p]!);
            }
        }

        // CrossFill adds one extra pass per hatch pass, turned 90 degrees from it.
        if (config.CrossFill)
        {
            if (passes == 1)
            {
                double crossRad = (effectiveStartAngle + 90.0) * (Math.PI / 180.0);
                resultLines.AddRange(ComputeClipperScanlines(boundaryPaths, crossRad, config));
            }
            else
            {
                var crossResults = new List<(Pnt, Pnt)>?[passes];
                Parallel.For(0, passes, p =>
                {
                    double crossRad = (effectiveStartAngle + p * config.IncrementAngle + 90.0) * (Math.PI / 180.0);
                    crossResults[p] = ComputeClipperScanlines(boundaryPaths, crossRad, config);
                });
                for (int p = 0; p < passes; p++)
                {
                    if (crossResults[p] != null)
                        resultLines.AddRange(crossResults[p]!);
                }
            }
        }
    }

    /// <summary>
    /// Runs the same steps as _FillLinearRegion but always on the whole united shape without
    /// splitting it into components, and records what a later style switch needs: edge-once lines,
    /// loop lines, the final boundary and each pass's rows, spacing and angle. cache stays null
    /// when input is missing or discretizes to nothing, and is an empty-pass cache when the region
    /// disappears during insetting.
    /// </summary>
    public static List<(Pnt Start, Pnt End)> GenerateLinear(TopoDS_Shape shape, EngravingConfig config, out LinearHatchCache? cache)
    {
        cache = null;
        var lines = new List<(Pnt, Pnt)>();
        if (shape == null || config == null || config.Style == HatchStyle.None) return lines;

        var subjectPaths = ClipperHatchAlgorithm.DiscretizeShapeAsPaths64Cached(shape, Scale, 0.005, 0.1);
        if (subjectPaths.Count == 0) return lines;

        if (subjectPaths.Count > 1)
            subjectPaths = Clipper.Union(subjectPaths, FillRule.NonZero);

        var rect = Clipper.GetBounds(subjectPaths);
        double height = (rect.bottom - rect.top) / Scale;
        double spacing = config.HatchSpacing < 0.001 ? 0.001 : config.HatchSpacing;
        double estimatedPassSegments = (height / spacing + 1) * 2;
        double estimatedLoopSegments = 0;
        foreach (var path in subjectPaths)
            estimatedLoopSegments += path.Count;
        estimatedLoopSegments *= Math.Max(0, config.LoopCount);
        lines.Capacity = EstimateSafeInitialHatchCapacity(
            estimatedPassSegments, estimatedLoopSegments, config.HatchCount);

        var edgeOnceLines = new List<(Pnt, Pnt)>();
        double margin = config.OutlineMargin > 0 ? config.OutlineMargin : 0;
        var boundaryPaths = subjectPaths;
        if (margin > InvScale)
        {
            boundaryPaths = Clipper.InflatePaths(boundaryPaths, -margin * Scale, JoinType.Miter, EndType.Polygon);
            // Even when the margin consumes the region, a cache with empty pass arrays is returned
            // so a later style switch gives an empty fill; Boundary stays null here.
            if (boundaryPaths.Count == 0)
            {
                cache = LinearHatchCache.FromConfig(config);
                cache.LoopLines = new List<(Pnt Start, Pnt End)>();
                cache.EdgeOnceLines = edgeOnceLines;
                cache.PassRows = Array.Empty<List<HatchRowSegment>[]>();
                cache.PassSpacing = Array.Empty<double>();
                cache.PassAngleRad = Array.Empty<double>();
                return lines;
            }
        }

        // Edge-once lines are kept in their own list so GenerateLinearFromCache can replay them
        // first, matching the order here.
        if (ShouldEmitEdgeOnce(config))
        {
            AddPathsToLines(boundaryPaths, edgeOnceLines);
            lines.AddRange(edgeOnceLines);
        }

        bool outlineDuplicatesBoundary = OutlineDuplicatesInitialFillBoundary(config);
        var loopLines = new List<(Pnt Start, Pnt End)>();
        int iterations = config.LoopCount;
        double offsetDist = config.LoopSpacing < 0.001 ? 0.001 : config.LoopSpacing;
        for (int loop = 0; loop < iterations; loop++)
        {
            if (!(loop == 0 && outlineDuplicatesBoundary))
                AddPathsToLines(boundaryPaths, loopLines);
            boundaryPaths = Clipper.InflatePaths(boundaryPaths, -offsetDist * Scale, JoinType.Miter, EndType.Polygon);
            if (boundaryPaths.Count == 0) break;
        }

        lines.AddRange(loopLines);

        if (boundaryPaths.Count == 0)
        {
            cache = LinearHatchCache.FromConfig(config);
            cache.LoopLines = loopLines;
            cache.EdgeOnceLines = edgeOnceLines;
            cache.PassRows = Array.Empty<List<HatchRowSegment>[]>();
            cache.PassSpacing = Array.Empty<double>();
            cache.PassAngleRad = Array.Empty<double>();
            return lines;
        }

        int passes = GetSafeHatchPassCount(config.HatchCount);
        // The per-pass arrays are sized by the normalized pass count; each parallel iteration
        // writes only index p.
        var newCache = LinearHatchCache.FromConfig(config);
        newCache.LoopLines = loopLines;
        newCache.EdgeOnceLines = edgeOnceLines;
        newCache.Boundary = boundaryPaths;
        newCache.PassRows = new List<HatchRowSegment>[passes][];
        newCache.PassSpacing = new double[passes];
        newCache.PassAngleRad = new double[passes];
        double effectiveStartAngle = config.EffectiveHatchStartAngle;

        if (passes == 1)
        {
            double passRad = effectiveStartAngle * (Math.PI / 180.0);
            newCache.PassAngleRad[0] = passRad;
            var pass = ComputeClipperScanlines(boundaryPaths, passRad, config, out newCache.PassRows[0], out newCache.PassSpacing[0]);
            lines.AddRange(pass);
        }
        else
        {
            var passResults = new List<(Pnt, Pnt)>?[passes];
            Parallel.For(0, passes, p =>
            {
                double passRad = (effectiveStartAngle + p * config.IncrementAngle) * (Math.PI / 180.0);
                newCache.PassAngleRad[p] = passRad;
                passResults[p] = ComputeClipperScanlines(boundaryPaths, passRad, config, out newCache.PassRows[p], out newCache.PassSpacing[p]);
            });
            for (int p = 0; p < passes; p++)
            {
                if (passResults[p] != null)
                    lines.AddRange(passResults[p]!);
            }
        }

        // newCache records only the primary passes; the cross-fill lines computed here go only
        // into the returned list.
        if (config.CrossFill)
        {
            if (passes == 1)
            {
                double crossRad = (effectiveStartAngle + 90.0) * (Math.PI / 180.0);
                lines.AddRange(ComputeClipperScanlines(boundaryPaths, crossRad, config));
            }
            else
            {
                var crossResults = new List<(Pnt, Pnt)>?[passes];
                Parallel.For(0, passes, p =>
                {
                    double crossRad = (effectiveStartAngle + p * config.IncrementAngle + 90.0) * (Math.PI / 180.0);
                    crossResults[p] = ComputeClipperScanlines(boundaryPaths, crossRad, config);
                });
                for (int p = 0; p < passes; p++)
                {
                    if (crossResults[p] != null)
                        lines.AddRange(crossResults[p]!);
                }
            }
        }

        cache = newCache;
        return lines;
    }

    /// <summary>
    /// Rebuilds linear output from a cache for a linear style: null throws ArgumentNullException
    /// and a non-linear style throws ArgumentException with a localized message. Lines come in the
    /// order edge-once, loops, passes. The cache is not compared with any config here; IsValidFor
    /// does that.
    /// </summary>
    public static List<(Pnt Start, Pnt End)> GenerateLinearFromCache(LinearHatchCache cache, HatchStyle newStyle)
    {
        if (cache == null) throw new ArgumentNullException(nameof(cache));

        if (newStyle != HatchStyle.Bow &&
            newStyle != HatchStyle.BowOptimized &&
            newStyle != HatchStyle.ParallelNoConnect &&
            newStyle != HatchStyle.ZNoConnect)
        {
            throw new ArgumentException(Tr.F("Shape_Error_UnsupportedLinearHatch", newStyle));
        }

        // The cached outline flag decides whether a snake style is downgraded to
        // ParallelNoConnect, exactly as during the original run.
        var resolvedStyle = ResolveLinearOutputStyle(newStyle, cache.OutlineDuplicatesInitialBoundary);

        // The capacity estimate counts one line per stored row segment and ignores connector
        // lines.
        int totalEst = (cache.LoopLines?.Count ?? 0) + (cache.EdgeOnceLines?.Count ?? 0);
        if (cache.PassRows != null)
        {
            foreach (var passRow in cache.PassRows)
            {
                if (passRow == null) continue;
                foreach (var row in passRow)
                    if (row != null) totalEst += row.Count;
            }
        }

        var lines = new List<(Pnt, Pnt)>(totalEst);
        if (cache.EdgeOnceLines != null)
            lines.AddRange(cache.EdgeOnceLines);
        if (cache.LoopLines != null)
            lines.AddRange(cache.LoopLines);
        if (cache.PassRows != null)
        {
            for (int p = 0; p < cache.PassRows.Length; p++)
            {
                if (cache.PassRows[p] == null) continue;
                // A missing angle entry falls back to 0 radians.
                double passRad = (cache.PassAngleRad != null && p < cache.PassAngleRad.Length)
                    ? cache.PassAngleRad[p] : 0.0;
                lines.AddRange(FlattenRows(
                    cache.PassRows[p],
                    resolvedStyle,
                    cache.PassSpacing![p],
                    passRad,
                    cache.OptimizedSnakeConnectionToleranceRatio,
                    cache.SuppressSnakeBoundaryConnectors,
                    cache.Boundary));
            }
        }

        return lines;
    }

    /// <summary>
    /// Turns scan rows, ordered across the fill, into lines. ParallelNoConnect emits every segment
    /// as stored, and ZNoConnect reverses both the order and the direction of odd rows. Snake
    /// styles try to join each current segment to an unused segment of the previous row through a
    /// boundary connector emitted just before it. An empty row clears the previous row, so no
    /// connector spans a gap.
    /// </summary>
    private static List<(Pnt Start, Pnt End)> FlattenRows(
        List<HatchRowSegment>[] rows,
        HatchStyle style,
        double spacing,
        double angleRad,
        double optimizedSnakeConnectionToleranceRatio,
        bool suppressSnakeBoundaryConnectors,
        Paths64? boundary = null)
    {
        bool isBow = style == HatchStyle.Bow || style == HatchStyle.BowOptimized;
        bool isOptimized = style == HatchStyle.BowOptimized;
        double cosA = Math.Cos(angleRad);
        double sinA = Math.Sin(angleRad);

        int total = 0;
        foreach (var row in rows)
            if (row != null) total += row.Count;
        // One line per segment, plus one per row for snake connectors; connectors with several
        // pieces simply grow the list.
        var lines = new List<(Pnt, Pnt)>(total + (isBow ? rows.Length : 0));

        // Without a navigator TryFindBowConnector always fails, so a snake style then produces
        // unconnected rows in their stored direction.
        var boundaryNavigator = isBow && !suppressSnakeBoundaryConnectors && boundary != null
            ? new BoundaryNavigator(boundary)
            : null;

        List<HatchRowSegment>? prevRow = null;
        for (int y = 0; y < rows.Length; y++)
        {
            var currentSegments = rows[y];
            if (currentSegments == null || currentSegments.Count == 0)
            {
                prevRow = null;
                continue;
            }

            if (!isBow)
            {
                // Parity uses the absolute row index, so it carries on across empty rows. Example:
                // row 1 with segments a, b is emitted as b.End to b.Start, then a.End to a.Start.
                if (style == HatchStyle.ZNoConnect && y % 2 != 0)
                {
                    for (int i = currentSegments.Count - 1; i >= 0; i--)
                    {
                        var c = currentSegments[i];
                        lines.Add((c.End, c.Start));
                    }
                }
                else
                {
                    foreach (var c in currentSegments)
                        lines.Add(c.AsLine);
                }
                prevRow = currentSegments;
                continue;
            }

            // The first row after a gap, or the very first row, has nothing to connect from and is
            // emitted as is.
            if (prevRow == null || prevRow.Count == 0)
            {
                foreach (var c in currentSegments)
                    lines.Add(c.AsLine);
                prevRow = currentSegments;
                continue;
            }

            // usedPrev makes sure each previous segment's end feeds at most one connector.
            var usedPrev = new bool[prevRow.Count];
            for (int i = 0; i < currentSegments.Count; i++)
            {
                var currSeg = currentSegments[i];
                if (TryFindBowConnector(prevRow, usedPrev, currSeg, spacing, cosA, sinA, isOptimized, optimizedSnakeConnectionToleranceRatio,
                                       boundaryNavigator, out int bestIndex, out var bestPlan))
                {
                    usedPrev[bestIndex] = true;
                    // Committing marks the boundary stretch as used, so no later connector in this
                    // FlattenRows call can run along it again.
                    boundaryNavigator!.AppendAndCommit(lines, bestPlan);
                }
                lines.Add(currSeg.AsLine);
            }

            prevRow = currentSegments;
        }

        return lines;
    }

    /// <summary>
    /// Among unused previous segments that pass IsBowConnectorCandidate, picks the one whose
    /// boundary route is shortest; on equal lengths the lower index wins because the comparison is
    /// strict.
    /// </summary>
    private static bool TryFindBowConnector(
        List<HatchRowSegment> prevRow,
        bool[] usedPrev,
        HatchRowSegment currSeg,
        double spacing,
        double cosA,
        double sinA,
        bool isOptimized,
        double optimizedSnakeConnectionToleranceRatio,
        BoundaryNavigator? boundaryNavigator,
        out int bestIndex,
        out BoundaryConnectorPlan bestPlan)
    {
        bestIndex = -1;
        bestPlan = default;
        double bestMetric = double.MaxValue;
        if (boundaryNavigator == null)
            return false;

        for (int prevIdx = 0; prevIdx < prevRow.Count; prevIdx++)
        {
            if (usedPrev[prevIdx])
                continue;
            if (IsBowConnectorCandidate(prevRow[prevIdx], currSeg, spacing, cosA, sinA, isOptimized,
                                        optimizedSnakeConnectionToleranceRatio, boundaryNavigator,
                                        out var plan) &&
                plan.Length < bestMetric)
            {
                bestMetric = plan.Length;
                bestIndex = prevIdx;
                bestPlan = plan;
            }
        }

        return bestIndex >= 0;
    }

    /// <summary>
    /// Filters a connection from the previous segment's end to the current segment's start in two
    /// stages, then asks the navigator for a boundary route no longer than a derived limit.
    /// Example, not optimized, spacing 0.1, no overlap: tolerance, penalty and gap are all 0.2, the
    /// straight gap may be up to √0.08 ≈ 0.283 and the route up to 0.283 * 1.25 + 0.0001 ≈ 0.354.
    /// With overlapping spans the penalty becomes 0.4, allowing √0.2 ≈ 0.447 and a route up to
    /// about 0.559.
    /// </summary>
    private static bool IsBowConnectorCandidate(
        HatchRowSegment prevSeg,
        HatchRowSegment currSeg,
        double spacing,
        double cosA,
        double sinA,
        bool isOptimized,
        double optimizedSnakeConnectionToleranceRatio,
        BoundaryNavigator boundaryNavigator,
        out BoundaryConnectorPlan connectorPlan)
    {
        connectorPlan = default;
        var prevEnd = prevSeg.End;
        var currStart = currSeg.Start;

        double prevScan = ProjectScan(prevEnd, cosA, sinA);
        double currScan = ProjectScan(currStart, cosA, sinA);
        double scanDelta = Math.Abs(prevScan - currScan);
        double scanTolerance = isOptimized
            ? spacing * EngravingConfig.NormalizeOptimizedSnakeConnectionToleranceRatio(optimizedSnakeConnectionToleranceRatio)
            : spacing * 2.0;
        bool scanIntervalsOverlap = ScanIntervalsOverlap(
            prevSeg, currSeg, cosA, sinA, spacing * 0.25);

        // If the two segments' spans along the direction do not overlap, their ends must also lie
        // within the tolerance of each other in that direction.
        if (!scanIntervalsOverlap && scanDelta > scanTolerance)
            return false;

        double scanPenalty = scanIntervalsOverlap
            ? Math.Max(scanTolerance, spacing * 4.0)
            : scanTolerance;
        double segmentGap = isOptimized ? spacing * 1.35 : spacing * 2.0;
        double maxPathLength = segmentGap * segmentGap + scanPenalty * scanPenalty;
        // The straight-line distance between the two ends is bounded by combining gap and penalty
        // as the two legs of a right triangle.
        if (prevEnd.SquareDistance(currStart) > maxPathLength)
            return false;

        double maxConnectorLength = Math.Sqrt(maxPathLength) * 1.25 + 0.0001;
        return boundaryNavigator.TryPlan(
            prevSeg.EndAnchor,
            currSeg.StartAnchor,
            maxConnectorLength,
            out connectorPlan);
    }

    /// <summary>
    /// Position of a point along the unit direction (cosA, sinA).
    /// </summary>
    private static double ProjectScan(Pnt p, double cosA, double sinA)
        => p.X * cosA + p.Y * sinA;

    /// <summary>
    /// Projects both segments onto the direction and treats them as intervals, allowing a gap of up
    /// to tolerance. Example: 0 to 1 and 1.02 to 2 with tolerance 0.025 overlap, because 1 + 0.025
    /// ≥ 1.02.
    /// </summary>
    private static bool ScanIntervalsOverlap(
        HatchRowSegment a,
        HatchRowSegment b,
        double cosA,
        double sinA,
        double tolerance)
    {
        double aMin = ProjectScan(a.Start, cosA, sinA);
        double aMax = ProjectScan(a.End, cosA, sinA);
        if (aMin > aMax)
            (aMin, aMax) = (aMax, aMin);

        double bMin = ProjectScan(b.Start, cosA, sinA);
        double bMax = ProjectScan(b.End, cosA, sinA);
        if (bMin > bMax)
            (bMin, bMax) = (bMax, bMin);

        return Math.Min(aMax, bMax) + tolerance >= Math.Max(aMin, bMin);
    }

    /// <summary>
    /// Builds the rows for one pass with ComputeClipperScanlineRows and flattens them with the
    /// resolved style, the snake settings from the config and the pass boundary for connectors.
    /// </summary>
    private static List<(Pnt Start, Pnt End)> ComputeClipperScanlines(
        Paths64 boundaryPaths, double angleRad, EngravingConfig config)
    {
        if (boundaryPaths == null || boundaryPaths.Count == 0)
            return new List<(Pnt Start, Pnt End)>();

        var (rows, spacing) = ComputeClipperScanlineRows(boundaryPaths, angleRad, config);
        var style = ResolveLinearOutputStyle(config.Style, OutlineDuplicatesInitialFillBoundary(config));
        return FlattenRows(
            rows,
            style,
            spacing,
            angleRad,
            config.OptimizedSnakeConnectionToleranceRatio,
            ShouldSuppressSnakeBoundaryConnectors(config),
            boundaryPaths);
    }

    /// <summary>
    /// Same as the overload above, but also hands back the rows and spacing so GenerateLinear can
    /// store them; an empty boundary gives no rows and the clamped config spacing.
    /// </summary>
    private static List<(Pnt Start, Pnt End)> ComputeClipperScanlines(
        Paths64 boundaryPaths,
        double angleRad,
        EngravingConfig config,
        out List<HatchRowSegment>[] rowCache,
        out double spacingOut)
    {
        if (boundaryPaths == null || boundaryPaths.Count == 0)
        {
            rowCache = Array.Empty<List<HatchRowSegment>>();
            spacingOut = config.HatchSpacing < 0.001 ? 0.001 : config.HatchSpacing;
            return new List<(Pnt Start, Pnt End)>();
        }

        var rowsResult = ComputeClipperScanlineRows(boundaryPaths, angleRad, config);
        rowCache = rowsResult.Item1;
        spacingOut = rowsResult.Item2;
        var style = ResolveLinearOutputStyle(config.Style, OutlineDuplicatesInitialFillBoundary(config));
        return FlattenRows(
            rowCache,
            style,
            spacingOut,
            angleRad,
            config.OptimizedSnakeConnectionToleranceRatio,
            ShouldSuppressSnakeBoundaryConnectors(config),
            boundaryPaths);
    }

    /// <summary>
    /// Rotates every point counterclockwise by angleRad about the Clipper origin, rounding to the
    /// nearest integer unit. Example: (10000, 0) at 90 degrees becomes (0, 10000); rounding can
    /// move a point by one unit.
    /// </summary>
    private static Paths64 RotatePaths(Paths64 paths, double angleRad)
    {
        var result = new Paths64(paths.Count);
        double cos = Math.Cos(angleRad);
        double sin = Math.Sin(angleRad);
        for (int pathIndex = 0; pathIndex < paths.Count; pathIndex++)
        {
            var path = paths[pathIndex];
            int count = path.Count;
            var rotated = new Path64(count);
            for (int i = 0; i < count; i++)
            {
                var point = path[i];
                long x = (long)Math.Round(point.X * cos - point.Y * sin);
                long y = (long)Math.Round(point.X * sin + point.Y * cos);
                rotated.Add(new Point64(x, y));
            }
            result.Add(rotated);
        }
        return result;
    }

    /// <summary>
    /// Applies the rotation given by cos and sin to a model-unit point; z is 0.
    /// </summary>
    private static Pnt RotateBack(double x, double y, double cos, double sin)
    {
        double rotatedX = x * cos - y * sin;
        double rotatedY = x * sin + y * cos;
        return new Pnt(rotatedX, rotatedY, 0.0);
    }

    /// <summary>
    /// Shoelace signed area: positive for counterclockwise order, 0 for fewer than three points. A
    /// repeated closing point adds a zero term. Example: (0,0), (1,0), (1,1), (0,1) gives 1.
    /// </summary>
    private static double CalculatePolygonArea(List<Pnt2d> polygon)
    {
        if (polygon == null || polygon.Count < 3)
            return 0.0;

        double area = 0.0;
        for (int i = 0; i < polygon.Count; i++)
        {
            int j = (i + 1) % polygon.Count;
            area += polygon[i].X * polygon[j].Y;
            area -= polygon[j].X * polygon[i].Y;
        }
        return area / 2.0;
    }

    /// <summary>
    /// Even-odd ray cast toward +x. The tiny constant in the denominator keeps it nonzero; points
    /// exactly on an edge may land on either side.
    /// </summary>
    private static bool IsPointInPolygon(Pnt2d point, List<Pnt2d> polygon)
    {
        bool inside = false;
        int n = polygon.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            if ((pi.Y > point.Y) != (pj.Y > point.Y) &&
                point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y + 1e-12) + pi.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// True when both polygons have the same vertices within 1e-6, in the same or reversed order
    /// and from any starting vertex. A repeated closing point is ignored when both have one.
    /// Example: A,B,C,D matches C,D,A,B at offset 2 going forward and D,C,B,A at offset 3 going
    /// backward.
    /// </summary>
    private static bool AreCoincidentFillBoundaries(List<Pnt2d> first, List<Pnt2d> second)
    {
        int count = first.Count;
        if (count < 3 || second.Count != count)
            return false;

        if (first[0].Distance(first[first.Count - 1]) <= 1e-6 &&
            second[0].Distance(second[second.Count - 1]) <= 1e-6)
            count--;

        if (count < 3)
            return false;

        for (int offset = 0; offset < count; offset++)
        {
            if (first[0].Distance(second[offset]) > 1e-6)
                continue;

            bool forward = true;
            bool backward = true;
            for (int k = 1; k < count && (forward || backward); k++)
            {
                forward = forward && first[k].Distance(second[(offset + k) % count]) <= 1e-6;
                backward = backward && first[k].Distance(second[(offset - k + count) % count]) <= 1e-6;
            }

            if (forward || backward)
                return true;
        }

        return false;
    }

    /// <summary>
    /// The public overload never merges coincident boundaries.
    /// </summary>
    public static TopoDS_Shape? ConvertWiresToFaces(TopoDS_Shape wireCompound, bool repairWires = true, bool onlyCircle = false)
    {
        return ConvertWiresToFaces(wireCompound, repairWires, false, onlyCircle);
    }

    /// <summary>
    /// Builds faces with holes from a set of wires by nesting depth: even depths become face outers
    /// and odd depths become holes of their face. When mergeCoincidentFillBoundaries is set, a wire
    /// that duplicates an earlier one of nearly equal area is dropped. With onlyCircle only closed
    /// wires (loops) take part; open wires are left out before nesting. An empty compound, not
    /// null, is returned when no face builds.
    /// </summary>
    internal static TopoDS_Shape? ConvertWiresToFaces(TopoDS_Shape wireCompound, bool repairWires, bool mergeCoincidentFillBoundaries, bool onlyCircle = false)
    {
        // A null compound returns null, as does a compound left with no wires.
        if (wireCompound == null)
            return null;

        var wires = new List<TopoDS_Wire>();
        var explorer = new TopExp_Explorer(wireCompound, TopAbs_ShapeEnum.TopAbs_WIRE);
        while (explorer.More())
        {
            var wire = TopoDS.Wire(explorer.Current());
            if (repairWires)
            {
                // Each wire is passed through ShapeFix_Wire against an empty face with 1e-6
                // precision; if that yields no wire, the original is kept.
                var fixer = new ShapeFix_Wire(wire, new TopoDS_Face(), 1e-6);
                fixer.Perform();
                wires.Add(fixer.Wire() ?? wire);
            }
            else
            {
                wires.Add(wire);
            }
            explorer.Next();
        }

        // Open wires bound no area, so with onlyCircle they never become outers or holes.
        if (onlyCircle)
            wires.RemoveAll(w => !BRep_Tool.IsClosed(w));

        if (wires.Count == 0)
            return null;

        // 按外轮廓面积降序排列，父轮廓总在子轮廓之前
        var items = wires
            .Select(w =>
            {
                // Each wire gets its bounding box and, as its outline for area and containment
                // tests, the largest-area polygon from its discretization; a wire that discretizes
                // to nothing gets an empty polygon and area 0.
                var box = new Bnd_Box();
                BRepBndLib.Add(w, box);
                var polygon = ClipperHatchAlgorithm.DiscretizeShapeCached(w, 0.05, 0.1)
                    .OrderByDescending(p => Math.Abs(CalculatePolygonArea(p)))
                    .FirstOrDefault() ?? new List<Pnt2d>();
                return new { Wire = w, Box = box, Area = Math.Abs(CalculatePolygonArea(polygon)), Polygon = polygon };
            })
            .OrderByDescending(x => x.Area)
            .ToList();

        // parent holds the index of the enclosing wire or -1, depth its nesting level, and
        // faceOwner the index of the outer whose face a hole is added to.
        int count = items.Count;
        var parent = new int[count];
        var depth = new int[count];
        var faceOwner = new int[count];
        var faceBuilders = new Dictionary<int, BRepBuilderAPI_MakeFace>();
        var merged = mergeCoincidentFillBoundaries ? new bool[count] : null;

        // Candidates are scanned from the nearest larger area upward, so the first container found
        // is the tightest one and becomes the parent.
        for (int n = 0; n < count; n++)
        {
            parent[n] = -1;
            var item = items[n];
            for (int q = n - 1; q >= 0; q--)
            {
                var candidate = items[q];
                // A candidate counts as similar when its area exceeds the item's by at most 1e-6
                // relative, and never less than 1e-6 absolute; for area 50 the limit is 5e-5. For
                // similar candidates the scan continues even after a parent is found, to look for
                // a duplicate.
                bool similarArea = mergeCoincidentFillBoundaries
                                   && candidate.Area - item.Area <= Math.Max(1.0, item.Area) * 1e-6;
                // Once a parent is known and the candidate is clearly larger, no better match can
                // follow.
                if (parent[n] >= 0 && !similarArea)
                    break;
                // A wire already merged away can be neither a parent nor a duplicate target.
                if (merged != null && merged[q])
                    continue;
                // Empty bounding boxes give no usable containment test.
                if (item.Box.IsVoid() || candidate.Box.IsVoid())
                    continue;

                // The box test allows 0.001 of slack on each side.
                bool boxInside = item.Box.CornerMin().X >= candidate.Box.CornerMin().X - 0.001
                                 && item.Box.CornerMax().X <= candidate.Box.CornerMax().X + 0.001
                                 && item.Box.CornerMin().Y >= candidate.Box.CornerMin().Y - 0.001
                                 && item.Box.CornerMax().Y <= candidate.Box.CornerMax().Y + 0.001;

                // A coincident duplicate is marked and then dropped entirely: it becomes neither a
                // face nor a hole.
                if (similarArea && boxInside && AreCoincidentFillBoundaries(item.Polygon, candidate.Polygon))
                {
                    merged![n] = true;
                    break;
                }

                if (parent[n] < 0 && boxInside && item.Polygon.Count > 0 && candidate.Polygon.Count > 0)
                {
                    bool inside = false;
                    // Samples vertex 0 and the vertices a third and two thirds along; any one
                    // inside the candidate is enough. With 9 vertices these are 0, 3 and 6.
                    foreach (int sample in new[] { 0, item.Polygon.Count / 3, item.Polygon.Count * 2 / 3 })
                    {
                        if (sample < item.Polygon.Count && IsPointInPolygon(item.Polygon[sample], candidate.Polygon))
                        {
                            inside = true;
                            break;
                        }
                    }

                    if (inside)
                    {
                        parent[n] = q;
                        if (!similarArea)
                            break;
                    }
                }
            }

            if (merged != null && merged[n])
                continue;

            // Even depth starts a new face and odd depth becomes a hole of its parent's face: 0 is
            // an outer, 1 a hole in it, 2 an island in that hole, 3 a hole in the island.
            depth[n] = parent[n] == -1 ? 0 : depth[parent[n]] + 1;
            if (depth[n] % 2 == 0)
            {
                faceOwner[n] = n;
                // The second argument restricts the result to a planar face; a face that fails to
                // build is left out, and holes belonging to it are then dropped too.
                var makeFace = new BRepBuilderAPI_MakeFace(item.Wire, true);
                if (makeFace.IsDone())
                    faceBuilders[n] = makeFace;
            }
            else
            {
                faceOwner[n] = faceOwner[parent[n]];
                if (faceBuilders.TryGetValue(faceOwner[n], out var ownerFace))
                    ownerFace.Add(item.Wire);
            }
        }

        // Every built face goes through ShapeFix_Face into one compound, which is empty when no
        // face was built.
        var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        foreach (var entry in faceBuilders)
        {
            var faceFix = new ShapeFix_Face(entry.Value.Face());
            faceFix.Perform();
            builder.Add(compound, faceFix.Face());
        }

        return compound;
    }

    /// <summary>
    /// An arc of a circle centred at Cx, Cy with radius R, running counterclockwise from angle T1
    /// to T2 in radians. A full ring is 0 to 2π, and arcs that wrap past angle 0 have T2 above 2π.
    /// </summary>
    public struct CircleArcSeg
    {
        public double Cx, Cy, R;
        public double T1, T2;
        public CircleArcSeg(double cx, double cy, double r, double t1, double t2)
        {
            Cx = cx; Cy = cy; R = r; T1 = t1; T2 = t2;
        }
    }

    public static List<(Pnt Start, Pnt End)> GenerateCircleFromPaths64(Paths64 allPaths, EngravingConfig config)
    {
        return GenerateCircleCore(null, allPaths, config);
    }

    public static List<(Pnt Start, Pnt End)> GenerateCircle(TopoDS_Shape shape, EngravingConfig config)
    {
        return GenerateCircleCore(shape, null, config);
    }

    // Circle perf counters
    private sealed class CirclePerfCounters
    {
        /// <summary>
        /// Tick totals updated through Interlocked so parallel workers can add to them; an instance
        /// exists only while a debugger is attached.
        /// </summary>
        public long TotalTicks, CollectFacesTicks, ProcessFacesTicks, FaceTotalTicks;
        public long OuterDiscretizeTicks, OuterToPathTicks, OuterUnionTicks;
        public long HolesDiscretizeTicks, HolesAssignTicks, InflateTicks;
        public long CirclesTotalTicks, CirclePathTicks, AddPathsTicks, ExecuteTicks;
        public long CollectSegmentsTicks;
        public long FaceCount, CircleCount, OutputSegmentCount;
        public void Add(ref long target, long value) => Interlocked.Add(ref target, value);
        public void Inc(ref long target, long value = 1) => Interlocked.Add(ref target, value);
    }

    /// <summary>
    /// Splits paths into outers and holes by area sign, then processes each outer in parallel: it
    /// keeps holes whose box centre is not outside it, applies the inset, and centres rings on the
    /// outer's bounding-box centre. Ring radii are HatchOffset + i * spacing up to the farthest
    /// vertex plus one spacing; by default the outermost ring comes first, and ReverseFillDirection
    /// starts from the innermost. Each ring is clipped analytically and tessellated.
    /// </summary>
    private static List<(Pnt Start, Pnt End)> GenerateCircleCore(
        TopoDS_Shape? shape, Paths64? directPaths, EngravingConfig config)
    {
        var lines = new List<(Pnt, Pnt)>();
        if (config == null || config.Style == HatchStyle.None) return lines;

        // Timing runs only under a debugger; otherwise no timestamps are read.
        bool perfOn = Debugger.IsAttached;
        var perf = perfOn ? new CirclePerfCounters() : null;
        long sw;
        long sw2;
        sw = perfOn ? Stopwatch.GetTimestamp() : 0;

        // 圆弧填充参数化：EngravingConfig 已归一化，这里仅消除 < 0.001 的退化输入。
        double spacing = config.HatchSpacing < 0.001 ? 0.001 : config.HatchSpacing;
        double margin = config.OutlineMargin > 0 ? config.OutlineMargin : 0;

        // 获取所有离散化闭合路径（外环+内孔，拆分为独立路径）
        sw2 = perfOn ? Stopwatch.GetTimestamp() : 0;
        var allPaths = directPaths ?? (shape != null
            ? ClipperHatchAlgorithm.DiscretizeShapeAsPaths64Cached(shape, Scale, 0.005, 0.1) : null);
        if (perfOn) perf!.Add(ref perf.OuterDiscretizeTicks, Stopwatch.GetTimestamp() - sw2);
        if (allPaths == null || allPaths.Count == 0) return lines;

        // 按Clipper2 SignedArea分离外环和内孔
        var outers = new List<Path64>();
        var holes = new List<Path64>();
        foreach (var p in allPaths)
        {
            double area = Clipper.Area(p);
            if (Math.Abs(area) < 1.0) continue; // 忽略退化路径
            if (area > 0) outers.Add(p);  // CCW = 外环
            else holes.Add(p);             // CW = 内孔
        }
        // Input made only of holes has nothing to fill.
        if (outers.Count == 0) return lines;

        // 并行处理每个外环：过滤位于外环外部的孔，线程本地结果最后按顺序合并
        sw2 = perfOn ? Stopwatch.GetTimestamp() : 0;
        var outerResults = new List<(Pnt Start, Pnt End)>?[outers.Count];
        Parallel.For(0, outers.Count, oi =>
        {
            var oPath = outers[oi];
            // 1) 只保留"孔心 in 外环"的内孔
            var localHoles = new List<Path64>();
            for (int hi = 0; hi < holes.Count; hi++)
            {
                var hPath = holes[hi];
                var hb = Clipper.GetBounds(hPath);
                // A hole is tested by its box centre only, so one hole can be attached to several
                // outers when that centre lies in each.
                var center = new Point64((hb.left + hb.right) / 2, (hb.top + hb.bottom) / 2);
                var loc = Clipper.PointInPolygon(center, oPath);
                // 只排除位于外环外部的孔，落在边界上的孔仍作为避让约束
                if (loc != PointInPolygonResult.IsOutside) localHoles.Add(hPath);
            }
            // 应用 Insetting：壁厚约束——对外环向内部偏置 margin
            Path64 usedOuter = oPath;
            var usedHoles = localHoles;
            if (margin > InvScale)
            {
                var inset = new Paths64();
                inset.Add(oPath);
                foreach (var h in localHoles) inset.Add(h);
                var insetResult = Clipper.InflatePaths(inset, -margin * Scale, JoinType.Miter, EndType.Polygon);
                // An inset that removes the whole ring leaves this outer's slot null, and the
                // merge skips it.
                if (insetResult.Count == 0) return;
                // Inset 后：面积为正的第一个路径作为外环，其余视为内孔
                usedOuter = null!;
                usedHoles  = new List<Path64>();
                foreach (var p in insetResult)
                {
                    if (Clipper.Area(p) > 0) { if (usedOuter == null) usedOuter = p; else usedHoles.Add(p); }
                    else usedHoles.Add(p);
                }
                if (usedOuter == null) return;
            }

            // 2) 拆解 outer 和 holes 为顶点 x/y 的独立数组
            int outerN = usedOuter.Count;
            var outerXs = new double[outerN];
            var outerYs = new double[outerN];
            for (int i = 0; i < outerN; i++)
            {
                outerXs[i] = usedOuter[i].X * InvScale;
                outerYs[i] = usedOuter[i].Y * InvScale;
            }
            var holeXs = new double[usedHoles.Count][];
            var holeYs = new double[usedHoles.Count][];
            for (int hi = 0; hi < usedHoles.Count; hi++)
            {
                var hp = usedHoles[hi];
                int n = hp.Count;
                holeXs[hi] = new double[n];
                holeYs[hi] = new double[n];
                for (int i = 0; i < n; i++)
                {
                    holeXs[hi][i] = hp[i].X * InvScale;
                    holeYs[hi][i] = hp[i].Y * InvScale;
                }
            }

            // 3) 外环 bbox + 圆半径上限
            var outerBox = Clipper.GetBounds(usedOuter);
            // Centre of the outer's bounding box in model units; wInt and hInt hold the same
            // centre in Clipper units for the distance loop.
            double cx = (outerBox.left + outerBox.right) * 0.5 * InvScale;
            double cy = (outerBox.top + outerBox.bottom) * 0.5 * InvScale;
            double wInt = (outerBox.left + outerBox.right) * 0.5;
            double hInt = (outerBox.top + outerBox.bottom) * 0.5;
            long wr2 = 0L;
            for (int i = 0; i < usedOuter.Count; i++)
            {
                double dx = usedOuter[i].X - wInt;
                double dy = usedOuter[i].Y - hInt;
                // Squared distances stay in Clipper units and are converted once at the end.
                // Example: a square from 0 to 20000 on both axes has centre 10000, corner d² = 2e8
                // and maxR ≈ 14142 units, that is 1.4142.
                long d2 = (long)(dx * dx + dy * dy);
                if (d2 > wr2) wr2 = d2;
            }
            double maxR = Math.Sqrt(wr2) * InvScale;

            // 4) 圆系列
            int rings = (int)Math.Ceiling(maxR / spacing) + 1;
            if (rings > 100000) rings = 100000;
            int visibleRings = 0;
            for (int ri = 0; ri < rings; ri++)
            {
                double r = config.HatchOffset + ri * spacing;
                if (r > maxR + spacing) break;
                visibleRings++;
            }

            var localArcs = new List<CircleArcSeg>(visibleRings * 2);
            for (int ri = 0; ri < visibleRings; ri++)
            {
                // Without ReverseFillDirection the index is flipped, so the largest radius is
                // clipped and emitted first.
                int actualRi = config.ReverseFillDirection ? ri : visibleRings - 1 - ri;
                double r = config.HatchOffset + actualRi * spacing;
                _CircleVsPolygonWithHoles(localArcs,
                    cx, cy, r,
                    outerXs, outerYs,
                    holeXs, holeYs);
            }
            var localLines = new List<(Pnt Start, Pnt End)>(localArcs.Count * 4);
            // A radius-0 ring yields no lines because tessellation skips radii at or below 1e-9.
            _TessellateArcsToLines(localArcs, spacing, localLines);
            outerResults[oi] = localLines;
        });
        if (perfOn) perf!.Add(ref perf.ProcessFacesTicks, Stopwatch.GetTimestamp() - sw2);

        // 5) 顺序 merge
        int totalArcs = 0;
        for (int i = 0; i < outers.Count; i++) if (outerResults[i] != null) totalArcs += outerResults[i]!.Count;
        if (lines.Capacity < totalArcs) lines.Capacity = totalArcs;
        for (int i = 0; i < outers.Count; i++)
            if (outerResults[i] != null) lines.AddRange(outerResults[i]!);

        if (perfOn) perf!.Add(ref perf.TotalTicks, Stopwatch.GetTimestamp() - sw);
        return lines;
    }

    /// <summary>
    /// Chooses the step angle so each chord's sagitta, r(1 - cos(step/2)), stays within chordError,
    /// with at least 24 steps. Example: r = 10 and chordError 0.005 give cos 0.9995, step ≈ 0.06325
    /// rad and ceil(99.35) = 100 steps. Radii below half the error clamp to a 2π step and get the
    /// minimum of 24.
    /// </summary>
    private static int ComputeCircleSteps(double r, double chordError)
    {
        double cosVal = Math.Clamp(1.0 - chordError / r, -1.0, 1.0);
        double angleStep = 2.0 * Math.Acos(cosVal);
        int steps = (int)Math.Ceiling(Math.PI * 2 / angleStep);
        return steps < 24 ? 24 : steps;
    }

    private static Path64 CreateCirclePath(double cx, double cy, double r)
    {
        // The first point is repeated at the end (steps + 1 points) to close the ring; the cast
        // truncates toward zero rather than rounding.
        int steps = ComputeCircleSteps(r, 0.005 /*chordError*/);
        double step = Math.PI * 2 / steps;
        var path = new Path64(steps + 1);
        for (int i = 0; i <= steps; i++)
        {
            double angle = i * step;
            path.Add(new Point64((long)((cx + r * Math.Cos(angle)) * Scale),
                                 (long)((cy + r * Math.Sin(angle)) * Scale)));
        }
        return path;
    }

    // 批量复用 cos/sin 表，一次性生成所有圆（单一圆心）
    private static Paths64 CreateCirclePathsBatch(double cx, double cy, double[] radii, double chordError)
    {
        // Only consecutive radii with equal step counts share one cos/sin table; output order
        // matches the order of radii.
        var result = new Paths64(radii.Length);
        int idx = 0;
        while (idx < radii.Length)
        {
            int groupStart = idx;
            int stepsCommon = ComputeCircleSteps(radii[groupStart], chordError);
            // 找出同 step 的连续组
            int groupEnd = groupStart + 1;
            while (groupEnd < radii.Length &&
                   ComputeCircleSteps(radii[groupEnd], chordError) == stepsCommon)
                groupEnd++;

            double step = Math.PI * 2.0 / stepsCommon;
            var cosT = new double[stepsCommon + 1];
            var sinT = new double[stepsCommon + 1];
            for (int i = 0; i <= stepsCommon; i++)
            {
                double angle = i * step;
                cosT[i] = Math.Cos(angle);
                sinT[i] = Math.Sin(angle);
            }
            for (int j = groupStart; j < groupEnd; j++)
            {
                double r = radii[j];
                var path = new Path64(stepsCommon + 1);
                for (int i = 0; i <= stepsCommon; i++)
                    path.Add(new Point64((long)((cx + r * cosT[i]) * Scale),
                                         (long)((cy + r * sinT[i]) * Scale)));
                result.Add(path);
            }
            idx = groupEnd;
        }
        return result;
    }

    // 生成解析圆弧种子供离散导出或坐标变换
    public static List<CircleArcSeg> GenerateCircleAsArcs(TopoDS_Shape shape, EngravingConfig config)
    {
        // Discretizes the shape the same way as the other generators, then hands off to the
        // path-based version.
        if (shape == null || config == null || config.Style == HatchStyle.None)
            return new List<CircleArcSeg>();
        var allPaths = ClipperHatchAlgorithm.DiscretizeShapeAsPaths64Cached(shape, Scale, 0.005, 0.1);
        return GenerateCircleAsArcsFromPaths64(allPaths, config);
    }

    /// <summary>
    /// Follows the same steps as GenerateCircleCore but returns untessellated arcs, and its first
    /// radius is HatchOffset plus one spacing, so an offset of 0 produces no zero-radius ring.
    /// </summary>
    public static List<CircleArcSeg> GenerateCircleAsArcsFromPaths64(Paths64 allPaths, EngravingConfig config)
    {
        var result = new List<CircleArcSeg>();
        if (allPaths == null || allPaths.Count == 0 || config == null || config.Style == HatchStyle.None)
            return result;

        double spacing = config.HatchSpacing < 0.001 ? 0.001 : config.HatchSpacing;
        // Inset 裁剪壁厚保护
        double margin = config.OutlineMargin > 0 ? config.OutlineMargin : 0;
        double startRadius = config.HatchOffset;
        // Example: offset 0.2 and spacing 0.5 give radii 0.7, 1.2, 1.7 and so on.
        double firstRadius = startRadius + spacing;

        var outers = new List<Path64>();
        var holes = new List<Path64>();
        foreach (var p in allPaths)
        {
            double area = Clipper.Area(p);
            if (Math.Abs(area) < 1.0) continue;
            if (area > 0) outers.Add(p); else holes.Add(p);
        }
        if (outers.Count == 0) return result;

        // 并行处理每个外环
        var outerResults = new List<CircleArcSeg>?[outers.Count];
        Parallel.For(0, outers.Count, oi =>
        {
            var oPath = outers[oi];
            var usedHoles = new List<Path64>();  // 位于该外环内的内孔
            foreach (var hPath in holes)
            {
                var hb = Clipper.GetBounds(hPath);
                var center = new Point64((hb.left + hb.right) / 2, (hb.top + hb.bottom) / 2);
                var loc = Clipper.PointInPolygon(center, oPath);
                if (loc != PointInPolygonResult.IsOutside) usedHoles.Add(hPath);
            }
            var usedOuter = oPath;
            if (margin > InvScale)
            {
                var inset = new Paths64();
                inset.Add(oPath);
                foreach (var h in usedHoles) inset.Add(h);
                var insetResult = Clipper.InflatePaths(inset, -margin * Scale, JoinType.Miter, EndType.Polygon);
                if (insetResult.Count == 0) return;
                usedOuter = null!;
                usedHoles = new List<Path64>();
                foreach (var p in insetResult)
                {
                    if (Clipper.Area(p) > 0) { if (usedOuter == null) usedOuter = p; else usedHoles.Add(p); }
                    else usedHoles.Add(p);
                }
                if (usedOuter == null) return;
            }

            int outerN = usedOuter.Count;
            var outerXs = new double[outerN];
            var outerYs = new double[outerN];
            for (int i = 0; i < outerN; i++)
            {
                outerXs[i] = usedOuter[i].X * InvScale;
                outerYs[i] = usedOuter[i].Y * InvScale;
            }
            var holeXs = new double[usedHoles.Count][];
            var holeYs = new double[usedHoles.Count][];
            for (int hi = 0; hi < usedHoles.Count; hi++)
            {
                var hp = usedHoles[hi];
                int n = hp.Count;
                holeXs[hi] = new double[n];
                holeYs[hi] = new double[n];
                for (int i = 0; i < n; i++)
                {
                    holeXs[hi][i] = hp[i].X * InvScale;
                    holeYs[hi][i] = hp[i].Y * InvScale;
                }
            }

            var outerBox = Clipper.GetBounds(usedOuter);
            double cx = (outerBox.left + outerBox.right) * 0.5 * InvScale;
            double cy = (outerBox.top + outerBox.bottom) * 0.5 * InvScale;
            double wInt = (outerBox.left + outerBox.right) * 0.5;
            double hInt = (outerBox.top + outerBox.bottom) * 0.5;
            long wr2 = 0L;
            for (int i = 0; i < usedOuter.Count; i++)
            {
                double dx = usedOuter[i].X - wInt;
                double dy = usedOuter[i].Y - hInt;
                long d2 = (long)(dx * dx + dy * dy);
                if (d2 > wr2) wr2 = d2;
            }
            double maxR = Math.Sqrt(wr2) * InvScale;

            int rings = (int)Math.Ceiling(maxR / spacing) + 1;
            if (rings > 100000) rings = 100000;
            int visibleRings = 0;
            for (int ri = 0; ri < rings; ri++)
            {
                double r = firstRadius + ri * spacing;
                if (r > maxR + spacing) break;
                visibleRings++;
            }

            var localArcs = new List<CircleArcSeg>(visibleRings * 2);
            for (int ri = 0; ri < visibleRings; ri++)
            {
                int actualRi = config.ReverseFillDirection ? ri : visibleRings - 1 - ri;
                double r = firstRadius + actualRi * spacing;
                _CircleVsPolygonWithHoles(localArcs, cx, cy, r, outerXs, outerYs, holeXs, holeYs);
            }
            // An outer removed by the inset leaves its slot null, which the merge below skips.
            outerResults[oi] = localArcs;
        });

        int total = 0;
        for (int i = 0; i < outers.Count; i++) if (outerResults[i] != null) total += outerResults[i]!.Count;
        if (result.Capacity < total) result.Capacity = total;
        for (int i = 0; i < outers.Count; i++)
            if (outerResults[i] != null) result.AddRange(outerResults[i]!);
        return result;
    }

    /// <summary>
    /// 计算圆 (cx,cy,r) 与线段 AB 的相交角度，交点角度加入 angles。
    /// </summary>
    private static void _CircleVsSegment(
        double cx, double cy, double r,
        double ax, double ay, double bx, double by,
        List<double> angles)
    {
        // Writes a point on AB as A + t(B - A) and solves |P - C|² = r² as a t² + b t + c = 0;
        // roots with t in [0, 1] (with 1e-9 slack) are crossings, and their angles are normalized
        // to [0, 2π). Example: centre 0, r 1, A(-2,0), B(2,0) give a 16, b -16, c 3, sq 8, t 0.25
        // at angle π and 0.75 at angle 0.
        double dx = bx - ax, dy = by - ay;
        double a = dx * dx + dy * dy;
        if (a < 1e-18) return;
        double ex = ax - cx, ey = ay - cy;
        double b = 2.0 * (ex * dx + ey * dy);
        double c = ex * ex + ey * ey - r * r;
        double disc = b * b - 4.0 * a * c;
        if (disc < 0) return;
        double sq = Math.Sqrt(disc);
        double t1 = (-b - sq) / (2.0 * a);
        double t2 = (-b + sq) / (2.0 * a);
        if (t1 >= -1e-9 && t1 <= 1.0 + 1e-9)
        {
            double px = ax + t1 * dx, py = ay + t1 * dy;
            double th = Math.Atan2(py - cy, px - cx);
            if (th < 0) th += Math.PI * 2;
            angles.Add(th);
        }
        // 切线时两根重合，只记录一次
        if (sq > 1e-9 && t2 >= -1e-9 && t2 <= 1.0 + 1e-9)
        {
            double px = ax + t2 * dx, py = ay + t2 * dy;
            double th = Math.Atan2(py - cy, px - cx);
            if (th < 0) th += Math.PI * 2;
            angles.Add(th);
        }
    }

    /// <summary>判断点是否在多边形内（射线法）</summary>
    private static bool _PointInPolygon(double px, double py, double[] xs, double[] ys)
    {
        // The division only runs when the edge straddles py, so its two y values differ and the
        // denominator cannot be zero.
        bool inside = false;
        int n = xs.Length;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            if (((ys[i] > py) != (ys[j] > py)) &&
                (px < (xs[j] - xs[i]) * (py - ys[i]) / (ys[j] - ys[i]) + xs[i]))
                inside = !inside;
        }
        return inside;
    }

    /// <summary>判断点是否在任一孔内</summary>
    private static bool _PointInAnyHole(double px, double py, double[][] holeXs, double[][] holeYs)
    {
        // Holes are tested one by one; being inside any of them is enough.
        for (int h = 0; h < holeXs.Length; h++)
            if (_PointInPolygon(px, py, holeXs[h], holeYs[h])) return true;
        return false;
    }

    /// <summary>圆 vs （外环 + 内孔多边形）相交并按区域过滤，不经过 Clipper 扫描线 Intersect。</summary>
    private static void _CircleVsPolygonWithHoles(
        List<CircleArcSeg> arcs,
        double cx, double cy, double r,
        double[] outerXs, double[] outerYs,
        double[][] holeXs, double[][] holeYs)
    {
        // 收集所有交点角度
        var rawAngles = new List<double>(8);
        {
            // Edges run from vertex j to vertex i, starting with j = n - 1, so the closing edge
            // from the last vertex to the first is included.
            int n = outerXs.Length;
            for (int i = 0, j = n - 1; i < n; j = i++)
                _CircleVsSegment(cx, cy, r, outerXs[j], outerYs[j], outerXs[i], outerYs[i], rawAngles);
        }
        for (int ho = 0; ho < holeXs.Length; ho++)
        {
            var hx = holeXs[ho];
            var hy = holeYs[ho];
            int n = hx.Length;
            for (int i = 0, j = n - 1; i < n; j = i++)
                _CircleVsSegment(cx, cy, r, hx[j], hy[j], hx[i], hy[i], rawAngles);
        }

        if (rawAngles.Count == 0)
        {
            // 无交点：整圆要么全在区域内，要么全在区域外，采样一点确认
            double px = cx + r * Math.Cos(0.123);
            double py = cy + r * Math.Sin(0.123);
            if (_PointInPolygon(px, py, outerXs, outerYs) && !_PointInAnyHole(px, py, holeXs, holeYs))
                arcs.Add(new CircleArcSeg(cx, cy, r, 0, Math.PI * 2));
            return;
        }

        // 排序去重
        rawAngles.Sort();
        // Angles within 1e-7 collapse into one, so a crossing at a shared vertex reported by both
        // edges counts once; angles near 0 and near 2π are not merged with each other.
        var angles = new List<double>(rawAngles.Count);
        foreach (var t in rawAngles)
            if (angles.Count == 0 || Math.Abs(t - angles[angles.Count-1]) > 1e-7) angles.Add(t);

        if (angles.Count == 0) return;
        // An odd count means the crossings cannot alternate between in and out, and then this ring
        // yields no arcs at all.
        if ((angles.Count & 1) != 0) return;

        int m = angles.Count;
        // Each pair of neighbouring angles bounds an arc, the last one wrapping back to the first,
        // and the arc's midpoint decides whether it lies inside. Example: 0.5, 2.0, 3.5 and 5.0
        // give arcs 0.5–2.0, 2.0–3.5, 3.5–5.0 and 5.0–6.78; neighbouring kept arcs are not joined.
        for (int i = 0; i < m; i++)
        {
            double t1 = angles[i];
            double t2 = angles[(i + 1) % m];
            if (t2 <= t1) t2 += Math.PI * 2;
            if (t2 - t1 < 1e-7) continue;
            double midA = (t1 + t2) * 0.5;
            double mx = cx + r * Math.Cos(midA);
            double my = cy + r * Math.Sin(midA);
            if (_PointInPolygon(mx, my, outerXs, outerYs) && !_PointInAnyHole(mx, my, holeXs, holeYs))
                arcs.Add(new CircleArcSeg(cx, cy, r, t1, t2));
        }
    }

    /// <summary>将圆弧离散为首尾相连的线段。</summary>
    private static void _TessellateArcsToLines(List<CircleArcSeg> arcs, double spacing, List<(Pnt Start, Pnt End)> outLines)
    {
        // Chord error is a quarter of the spacing, held between 0.005 and 0.05: spacing 0.1 gives
        // 0.025, 0.01 gives 0.005 and 1.0 gives 0.05.
        if (arcs == null || arcs.Count == 0) return;
        // 弦误差取间距的 1/4，限制在 [0.005, 0.05]
        double chordError = Math.Min(0.05, Math.Max(0.005, spacing * 0.25));

        foreach (var seg in arcs)
        {
            double span = seg.T2 - seg.T1;
            if (span <= 1e-9 || seg.R <= 1e-9) continue;
            // The full-circle step count is scaled by the arc's share of 2π; with r = 10 and error
            // 0.005 a quarter arc gets 25 of 100 steps. Each segment starts where the previous one
            // ended.
            int n = (int)Math.Ceiling(ComputeCircleSteps(seg.R, chordError) * (span / (Math.PI * 2)));
            if (n < 1) n = 1;
            double step = span / n;
            var prev = new Pnt(seg.Cx + seg.R * Math.Cos(seg.T1),
                               seg.Cy + seg.R * Math.Sin(seg.T1), 0);
            for (int i = 1; i <= n; i++)
            {
                double th = seg.T1 + i * step;
                var p = new Pnt(seg.Cx + seg.R * Math.Cos(th),
                                seg.Cy + seg.R * Math.Sin(th), 0);
                outLines.Add((prev, p));
                prev = p;
            }
        }
    }

    /// <summary>
    /// Shrinks the united outline inward step by step: the first step uses OutlineMargin when it
    /// exceeds one Clipper unit and LoopSpacing otherwise. Each offset outline is added to
    /// loopLines after the offset, one segment per vertex including the closing edge. The innermost
    /// surviving outline is returned as the region left to fill; with no loops it is the
    /// margin-inset outline or the original.
    /// </summary>
    public static Paths64? GenerateLoops(TopoDS_Shape baseShape, EngravingConfig config, out List<(Pnt Start, Pnt End)> loopLines)
    {
        loopLines = new List<(Pnt, Pnt)>();
        var subjectPaths = ClipperHatchAlgorithm.DiscretizeShapeAsPaths64Cached(baseShape, Scale, 0.005, 0.1);
        if (subjectPaths.Count == 0) return new Paths64();

        if (subjectPaths.Count > 1)
            subjectPaths = Clipper.Union(subjectPaths, FillRule.NonZero);

        int iterations = config.LoopCount;
        double totalOffset = config.LoopSpacing;

        double outlineMargin = config.OutlineMargin > 0 ? config.OutlineMargin : 0;

        // 第一回环使用 OutlineMargin（若设置）作为偏移，其余回环使用 LoopSpacing
        if (iterations <= 0)
        {
            // No loops, but still apply the initial margin offset if defined
            if (outlineMargin > 0.0001)
                return Clipper.InflatePaths(subjectPaths, -outlineMargin * Scale, JoinType.Miter, EndType.Polygon);
            return subjectPaths;
        }

        var currentOffsetPaths = subjectPaths;

        for (int loop = 0; loop < iterations; loop++)
        {
            // Iteration 0 uses OutlineMargin when defined, otherwise LoopSpacing
            double currentInflate = (loop == 0 && outlineMargin > InvScale)
                                    ? outlineMargin
                                    : totalOffset;

            // Inflate body inwards
            currentOffsetPaths = Clipper.InflatePaths(currentOffsetPaths, -currentInflate * Scale, JoinType.Miter, EndType.Polygon);
            // A collapsed outline ends the loop; the loops already drawn stay, and the empty
            // result tells the caller nothing is left to fill.
            if (currentOffsetPaths.Count == 0) break;

            foreach (var path in currentOffsetPaths)
            {
                if (path.Count < 2) continue;
                for (int i = 0; i < path.Count; i++)
                {
                    var p1 = new Pnt(path[i].X * InvScale, path[i].Y * InvScale, 0);
                    var p2 = new Pnt(path[(i + 1) % path.Count].X * InvScale, path[(i + 1) % path.Count].Y * InvScale, 0);
                    loopLines.Add((p1, p2));
                }
            }
        }

        return currentOffsetPaths;
    }

    public static List<(Pnt Start, Pnt End)> GenerateCrossHatchFromPaths64(Paths64 subjectPaths, EngravingConfig config)
    {
        return GenerateCrossHatchCore(null, subjectPaths, config);
    }

    public static List<(Pnt Start, Pnt End)> GenerateCrossHatch(TopoDS_Shape shape, EngravingConfig config)
    {
        return GenerateCrossHatchCore(shape, null, config);
    }

    /// <summary>
    /// Explicit paths are used directly and united only when there are several. A shape is
    /// discretized into model-unit polygons, scaled into Clipper units and always united. After
    /// that, components are handled as in GenerateLinearCore.
    /// </summary>
    private static List<(Pnt Start, Pnt End)> GenerateCrossHatchCore(
        TopoDS_Shape? shape, Paths64? directPaths, EngravingConfig config)
    {
        var lines = new List<(Pnt, Pnt)>();
        if (config == null) return lines;

        Paths64 subjectPaths;
        if (directPaths != null)
        {
            subjectPaths = directPaths!;
            if (subjectPaths.Count == 0) return lines;
            if (subjectPaths.Count > 1)
                subjectPaths = Clipper.Union(subjectPaths, FillRule.NonZero);
        }
        else if (shape != null)
        {
            var allPolys = ClipperHatchAlgorithm.DiscretizeShapeCached(shape, 0.005, 0.1);
            if (allPolys.Count == 0) return lines;
            subjectPaths = new Paths64();
            foreach (var p in allPolys)
            {
                var path = new Path64(p.Count);
                foreach (var pt in p)
                    path.Add(new Point64(pt.X * Scale, pt.Y * Scale));
                subjectPaths.Add(path);
            }
            subjectPaths = Clipper.Union(subjectPaths, FillRule.NonZero);
        }
        else return lines;

        // 十字填充带上界预估
        var rect = Clipper.GetBounds(subjectPaths);
        double height = (rect.bottom - rect.top) / Scale;
        double width = (rect.right - rect.left) / Scale;
        double sp = config.HatchSpacing < 0.001 ? 0.001 : config.HatchSpacing;
        // Both scan directions are counted. Example: a 10 by 4 box with spacing 0.5 gives (20 + 8
        // + 2) * 2 = 60 segments per pass.
        double estimatedPassSegments = (height / sp + width / sp + 2) * 2;
        double estimatedLoopSegments = 0;
        foreach (var p in subjectPaths)
            estimatedLoopSegments += p.Count;
        estimatedLoopSegments *= Math.Max(0, config.LoopCount);
        lines.Capacity = EstimateSafeInitialHatchCapacity(
            estimatedPassSegments, estimatedLoopSegments, config.HatchCount);

        if (config.CalculateAsWhole)
        {
            _FillCrossHatchRegion(subjectPaths, config, lines);
        }
        else
        {
            var comps = ClipperHatchAlgorithm.PartitionDisjointComponents(subjectPaths);
            if (comps.Count <= 1)
            {
                _FillCrossHatchRegion(subjectPaths, config, lines);
            }
            else
            {
                var perComp = new List<(Pnt, Pnt)>?[comps.Count];
                // Each component fills its own list, and lists are appended in component order.
                Parallel.For(0, comps.Count, ci =>
                {
                    var local = new List<(Pnt, Pnt)>();
                    _FillCrossHatchRegion(comps[ci], config, local);
                    perComp[ci] = local;
                });
                foreach (var localLines in perComp)
                {
                    if (localLines != null)
                        lines.AddRange(localLines);
                }
            }
        }

        return lines;
    }

    /// <summary>
    /// Same inset, edge-once and loop steps as _FillLinearRegion, then for each pass a primary scan
    /// at the pass angle and a second one 90 degrees from it. Passes run one after another, so
    /// output comes as pass 0 primary, pass 0 cross, pass 1 primary and so on.
    /// </summary>
    private static void _FillCrossHatchRegion(
        Paths64 subjectPaths, EngravingConfig config, List<(Pnt, Pnt)> resultLines)
    {
        // Apply inset margin to boundary paths
        double margin = config.OutlineMargin > 0 ? config.OutlineMargin : 0;
        var boundaryPaths = subjectPaths;
        if (margin > InvScale)
        {
            boundaryPaths = Clipper.InflatePaths(boundaryPaths, -margin * Scale, JoinType.Miter, EndType.Polygon);
            if (boundaryPaths.Count == 0) return;
        }

        if (ShouldEmitEdgeOnce(config))
            AddPathsToLines(boundaryPaths, resultLines);

        // === Composite Outer Contour Loops (LoopCount iterations) ===
        int iterations = config.LoopCount;
        double offsetDist = config.LoopSpacing < 0.001 ? 0.001 : config.LoopSpacing;
        bool outlineDuplicatesBoundary = OutlineDuplicatesInitialFillBoundary(config);
        for (int loop = 0; loop < iterations; loop++)
        {
            if (!(loop == 0 && outlineDuplicatesBoundary))
                AddPathsToLines(boundaryPaths, resultLines);

            boundaryPaths = Clipper.InflatePaths(boundaryPaths, -offsetDist * Scale, JoinType.Miter, EndType.Polygon);
            if (boundaryPaths.Count == 0) break;
        }
        if (boundaryPaths.Count == 0) return;

        int passes = GetSafeHatchPassCount(config.HatchCount);
        double effectiveStartAngle = config.EffectiveHatchStartAngle;

        // === Multi-Pass Cross-Hatch ===
        for (int p = 0; p < passes; p++)
        {
            double baseAngle = (effectiveStartAngle + p * config.IncrementAngle) * (Math.PI / 180.0);
            double crossAngle = baseAngle + (Math.PI / 2.0);

            // Primary pass
            var hLines = ComputeClipperScanlines(boundaryPaths, baseAngle, config);
            resultLines.AddRange(hLines);

            // Cross pass
            var vLines = ComputeClipperScanlines(boundaryPaths, crossAngle, config);
            resultLines.AddRange(vLines);
        }
    }


    /// <summary>将 Paths64 追加到线段列表</summary>
    private static void AddPathsToLines(Paths64 paths, List<(Pnt, Pnt)> output)
    {
        // Each path is treated as closed: one segment per vertex including the edge from last back
        // to first, so a triangle gives 3 segments; paths with fewer than two points are skipped.
        foreach (var path in paths)
        {
            if (path.Count < 2) continue;
            for (int i = 0; i < path.Count; i++)
            {
                var p1 = path[i];
                var p2 = path[(i + 1) % path.Count];
                output.Add((new Pnt(p1.X * InvScale, p1.Y * InvScale, 0),
                            new Pnt(p2.X * InvScale, p2.Y * InvScale, 0)));
            }
        }
    }

    /// <summary>
    /// Holds the settings that shape the scan rows, together with the lines and rows produced from
    /// them. Style and CrossFill are not recorded, so only the flattening step changes when a
    /// different linear style is chosen.
    /// </summary>
    public class LinearHatchCache
    {
        internal List<(Pnt Start, Pnt End)>? LoopLines;
        internal List<(Pnt Start, Pnt End)>? EdgeOnceLines;
        internal List<HatchRowSegment>[][]? PassRows;
        internal double[]? PassSpacing;
        internal double OptimizedSnakeConnectionToleranceRatio;
        internal bool SuppressSnakeBoundaryConnectors;
        internal bool OutlineEnabled;
        internal bool OutlineDuplicatesInitialBoundary;
        internal bool EmitEdgeOnce;
        internal double[]? PassAngleRad;
        internal Paths64? Boundary;
        internal double HatchSpacing;
        internal double StartAngle;
        internal double IncrementAngle;
        internal double HatchOffset;
        internal double HatchEndOffset;
        internal double LineShorten;
        internal int HatchCount;
        internal bool AutoRotateHatchAngle;
        internal bool DistributeEvenly;
        internal double OutlineMargin;
        internal int LoopCount;
        internal double LoopSpacing;

        /// <summary>
        /// Compares every recorded setting with the config, normalized the same way FromConfig does
        /// and with 1e-9 tolerance on doubles. Nothing here ties the cache to a shape; the caller
        /// must pair it with the same geometry.
        /// </summary>
        public bool IsValidFor(EngravingConfig cfg)
        {
            return Math.Abs(HatchSpacing - (cfg.HatchSpacing < 0.001 ? 0.001 : cfg.HatchSpacing)) < 1e-9
                   && Math.Abs(StartAngle - cfg.EffectiveHatchStartAngle) < 1e-9
                   && Math.Abs(IncrementAngle - cfg.IncrementAngle) < 1e-9
                   && Math.Abs(HatchOffset - cfg.HatchOffset) < 1e-9
                   && Math.Abs(HatchEndOffset - cfg.HatchEndOffset) < 1e-9
                   && Math.Abs(LineShorten - cfg.LineShorten) < 1e-9
                   && HatchCount == GetSafeHatchPassCount(cfg.HatchCount)
                   && AutoRotateHatchAngle == cfg.AutoRotateHatchAngle
                   && DistributeEvenly == cfg.DistributeEvenly
                   && Math.Abs(OutlineMargin - cfg.OutlineMargin) < 1e-9
                   && Math.Abs(OptimizedSnakeConnectionToleranceRatio
                               - EngravingConfig.NormalizeOptimizedSnakeConnectionToleranceRatio(cfg.OptimizedSnakeConnectionToleranceRatio)) < 1e-9
                   && SuppressSnakeBoundaryConnectors == ShouldSuppressSnakeBoundaryConnectors(cfg)
                   && OutlineEnabled == cfg.IsOutlineEnabled
                   && OutlineDuplicatesInitialBoundary == OutlineDuplicatesInitialFillBoundary(cfg)
                   && EmitEdgeOnce == ShouldEmitEdgeOnce(cfg)
                   && LoopCount == cfg.LoopCount
                   && Math.Abs(LoopSpacing - (cfg.LoopSpacing < 0.001 ? 0.001 : cfg.LoopSpacing)) < 1e-9;
        }

        /// <summary>
        /// Copies only settings; the lines, rows, angles and boundary are filled in by
        /// GenerateLinear.
        /// </summary>
        internal static LinearHatchCache FromConfig(EngravingConfig cfg)
        {
            return new LinearHatchCache
            {
                HatchSpacing = cfg.HatchSpacing < 0.001 ? 0.001 : cfg.HatchSpacing,
                StartAngle = cfg.EffectiveHatchStartAngle,
                IncrementAngle = cfg.IncrementAngle,
                HatchOffset = cfg.HatchOffset,
                HatchEndOffset = cfg.HatchEndOffset,
                LineShorten = cfg.LineShorten,
                HatchCount = GetSafeHatchPassCount(cfg.HatchCount),
                AutoRotateHatchAngle = cfg.AutoRotateHatchAngle,
                DistributeEvenly = cfg.DistributeEvenly,
                OutlineMargin = cfg.OutlineMargin,
                OptimizedSnakeConnectionToleranceRatio =
                    EngravingConfig.NormalizeOptimizedSnakeConnectionToleranceRatio(cfg.OptimizedSnakeConnectionToleranceRatio),
                SuppressSnakeBoundaryConnectors = ShouldSuppressSnakeBoundaryConnectors(cfg),
                OutlineEnabled = cfg.IsOutlineEnabled,
                OutlineDuplicatesInitialBoundary = OutlineDuplicatesInitialFillBoundary(cfg),
                EmitEdgeOnce = ShouldEmitEdgeOnce(cfg),
                LoopCount = cfg.LoopCount,
                LoopSpacing = cfg.LoopSpacing < 0.001 ? 0.001 : cfg.LoopSpacing
            };
        }
    }

    /// <summary>
    /// A point on a boundary path: the path, the edge from vertex EdgeIndex to the next (wrapping),
    /// and the fraction along it, clamped to [0, 1]. A default instance has _isValid false, so it
    /// is invalid just like Invalid.
    /// </summary>
    internal readonly struct BoundaryAnchor
    {
        internal static readonly BoundaryAnchor Invalid = new BoundaryAnchor(-1, -1, 0.0);

        internal readonly int PathIndex;
        internal readonly int EdgeIndex;
        internal readonly double EdgeT;
        private readonly bool _isValid;

        internal BoundaryAnchor(int pathIndex, int edgeIndex, double edgeT)
        {
            PathIndex = pathIndex;
            EdgeIndex = edgeIndex;
            EdgeT = Math.Clamp(edgeT, 0.0, 1.0);
            _isValid = pathIndex >= 0 && edgeIndex >= 0;
        }

        internal bool IsValid => _isValid;
    }

    /// <summary>
    /// A piece of a scan row in model coordinates; each end's anchor is invalid when that end does
    /// not sit on the boundary.
    /// </summary>
    internal readonly struct HatchRowSegment
    {
        internal readonly Pnt Start;
        internal readonly Pnt End;
        internal readonly BoundaryAnchor StartAnchor;
        internal readonly BoundaryAnchor EndAnchor;

        internal HatchRowSegment(Pnt start, Pnt end, BoundaryAnchor startAnchor, BoundaryAnchor endAnchor)
        {
            Start = start;
            End = end;
            StartAnchor = startAnchor;
            EndAnchor = endAnchor;
        }

        internal (Pnt Start, Pnt End) AsLine => (Start, End);
    }

    /// <summary>
    /// Where a scan row crosses the boundary: x in model units, plus the anchor on the crossed
    /// edge.
    /// </summary>
    private readonly struct ScanBoundaryIntersection
    {
        internal readonly double X;
        internal readonly BoundaryAnchor Anchor;

        internal ScanBoundaryIntersection(double x, BoundaryAnchor anchor)
        {
            X = x;
            Anchor = anchor;
        }
    }

    private sealed class ScanBoundaryIntersectionComparer : IComparer<ScanBoundaryIntersection>
    {
        internal static readonly ScanBoundaryIntersectionComparer Instance = new ScanBoundaryIntersectionComparer();

        /// <summary>
        /// Orders crossings by x so rows can be binary-searched.
        /// </summary>
        public int Compare(ScanBoundaryIntersection a, ScanBoundaryIntersection b) => a.X.CompareTo(b.X);
    }

    private sealed class ScanSegmentAscComparer : IComparer<ScanSegment>
    {
        public static readonly ScanSegmentAscComparer Instance = new ScanSegmentAscComparer();

        /// <summary>
        /// Ascending by left end, as AddScanSegmentsWithoutBoundaryOverlap requires of its excluded
        /// list.
        /// </summary>
        public int Compare(ScanSegment a, ScanSegment b) => a.X1.CompareTo(b.X1);
    }

    private sealed class ScanSegmentDescComparer : IComparer<ScanSegment>
    {
        public static readonly ScanSegmentDescComparer Instance = new ScanSegmentDescComparer();

        /// <summary>
        /// Descending by right end.
        /// </summary>
        public int Compare(ScanSegment a, ScanSegment b) => b.X2.CompareTo(a.X2);
    }

    /// <summary>
    /// A route along one boundary path between two anchors. Forward means increasing arc position,
    /// Length is the route's arc length in model units, and UsageStart is the arc position from
    /// which Length runs forward when the route is marked as used.
    /// </summary>
    private readonly struct BoundaryConnectorPlan
    {
        internal readonly int PathIndex;
        internal readonly BoundaryAnchor Start;
        internal readonly BoundaryAnchor End;
        internal readonly bool Forward;
        internal readonly double Length;
        internal readonly double UsageStart;

        internal BoundaryConnectorPlan(int pathIndex, BoundaryAnchor start, BoundaryAnchor end, bool forward, double length, double usageStart)
        {
            PathIndex = pathIndex;
            Start = start;
            End = end;
            Forward = forward;
            Length = length;
            UsageStart = usageStart;
        }
    }

    /// <summary>沿边界轮廓规划蛇形连接线，同一段边界只使用一次。</summary>
    private sealed class BoundaryNavigator
    {
        /// <summary>
        /// _cumulative[p][i] is the arc length from vertex 0 to vertex i, with one more entry
        /// holding the perimeter; _usedIntervals holds arcs already taken, in [0, perimeter). An
        /// instance is created per FlattenRows call and is not shared between threads.
        /// </summary>
        private readonly Paths64 _paths;
        private readonly double[][] _cumulative;
        private readonly double[][] _edgeLengths;
        private readonly double[] _totals;
        private readonly List<(double Start, double End)>[] _usedIntervals;

        /// <summary>
        /// Example: a unit square gives edge lengths 1, 1, 1, 1, cumulative 0, 1, 2, 3, 4 and a
        /// total of 4.
        /// </summary>
        internal BoundaryNavigator(Paths64 paths)
        {
            _paths = paths;
            int pathCount = paths?.Count ?? 0;
            _cumulative = new double[pathCount][];
            _edgeLengths = new double[pathCount][];
            _totals = new double[pathCount];
            _usedIntervals = new List<(double Start, double End)>[pathCount];
            for (int pathIndex = 0; pathIndex < pathCount; pathIndex++)
            {
                var path = paths![pathIndex];
                int pointCount = path?.Count ?? 0;
                var cumulative = new double[pointCount + 1];
                var edgeLengths = new double[pointCount];
                for (int i = 0; i < pointCount; i++)
                {
                    var current = path![i];
                    var next = path[(i + 1) % pointCount];
                    double dx = (next.X - current.X) * InvScale;
                    double dy = (next.Y - current.Y) * InvScale;
                    edgeLengths[i] = Math.Sqrt(dx * dx + dy * dy);
                    cumulative[i + 1] = cumulative[i] + edgeLengths[i];
                }
                _cumulative[pathIndex] = cumulative;
                _edgeLengths[pathIndex] = edgeLengths;
                _totals[pathIndex] = cumulative[pointCount];
                _usedIntervals[pathIndex] = new List<(double Start, double End)>();
            }
        }

        /// <summary>
        /// Both anchors must lie on the same path. The shorter way round is chosen, with forward
        /// winning ties, and the route is rejected if it is empty, longer than maxLength, or
        /// overlaps arcs already used. Example: perimeter 4, start 0.5 and end 3.5 give forward 3.0
        /// and backward 1.0, so the backward route with usageStart 3.5 covers 3.5 to 4 and 0 to
        /// 0.5.
        /// </summary>
        internal bool TryPlan(BoundaryAnchor start, BoundaryAnchor end, double maxLength, out BoundaryConnectorPlan plan)
        {
            plan = default;
            if (!start.IsValid || !end.IsValid || start.PathIndex != end.PathIndex)
                return false;

            int pathIndex = start.PathIndex;
            if (pathIndex < 0 || pathIndex >= _paths.Count)
                return false;

            var path = _paths[pathIndex];
            if (path == null || path.Count < 2 || start.EdgeIndex >= path.Count || end.EdgeIndex >= path.Count)
                return false;

            double total = _totals[pathIndex];
            if (total <= 1e-9)
                return false;

            double startPos = GetPosition(start);
            double endPos = GetPosition(end);
            double forwardDistance = NormalizeDistance(endPos - startPos, total);
            double backwardDistance = NormalizeDistance(startPos - endPos, total);
            bool forward = forwardDistance <= backwardDistance;
            double length = forward ? forwardDistance : backwardDistance;
            double usageStart = forward ? startPos : endPos;
            if (length <= 1e-7 || length > maxLength + 1e-7)
                return false;

            if (!IsArcUnused(pathIndex, usageStart, length))
                return false;

            plan = new BoundaryConnectorPlan(pathIndex, start, end, forward, length, usageStart);
            return true;
        }

        /// <summary>
        /// A backward route is built forward from End to Start and then reversed, so the emitted
        /// lines always run from Start to End; near-duplicate points are skipped, and the arc is
        /// then marked as used.
        /// </summary>
        internal void AppendAndCommit(List<(Pnt, Pnt)> output, BoundaryConnectorPlan plan)
        {
            List<Pnt> points;
            if (plan.Forward)
            {
                points = BuildForwardPoints(plan.Start, plan.End, plan.Length);
            }
            else
            {
                points = BuildForwardPoints(plan.End, plan.Start, plan.Length);
                points.Reverse();
            }

            for (int i = 1; i < points.Count; i++)
            {
                if (points[i - 1].SquareDistance(points[i]) > 1e-14)
                    output.Add((points[i - 1], points[i]));
            }

            CommitArc(plan.PathIndex, plan.UsageStart, plan.Length);
        }

        /// <summary>
        /// Cumulative length to the edge's start plus the fraction of its length; on the unit
        /// square, edge 2 at t 0.25 gives 2.25.
        /// </summary>
        private double GetPosition(BoundaryAnchor anchor)
        {
            double[] cumulative = _cumulative[anchor.PathIndex];
            double[] edgeLengths = _edgeLengths[anchor.PathIndex];
            return cumulative[anchor.EdgeIndex] + edgeLengths[anchor.EdgeIndex] * anchor.EdgeT;
        }

        /// <summary>
        /// Walks edges from the start anchor, adding each passed vertex, until the remaining length
        /// fits on the current edge; the guard stops after at most path.Count + 2 steps. The final
        /// point comes from the end anchor itself, so the polyline ends exactly there.
        /// </summary>
        private List<Pnt> BuildForwardPoints(BoundaryAnchor start, BoundaryAnchor end, double length)
        {
            var path = _paths[start.PathIndex];
            double[] edgeLengths = _edgeLengths[start.PathIndex];
            var points = new List<Pnt>(Math.Min(path.Count + 2, 32)) { GetBoundaryAnchorPoint(_paths, start) };
            double remaining = length;
            int edgeIndex = start.EdgeIndex;
            double edgeT = start.EdgeT;
            int guard = 0;
            while (remaining > 1e-8 && guard++ <= path.Count + 1)
            {
                double restOfEdge = edgeLengths[edgeIndex] * (1.0 - edgeT);
                if (remaining <= restOfEdge + 1e-7)
                    break;

                var vertex = PointToPnt(path[(edgeIndex + 1) % path.Count]);
                if (points[points.Count - 1].SquareDistance(vertex) > 1e-14)
                    points.Add(vertex);

                remaining -= restOfEdge;
                edgeIndex = (edgeIndex + 1) % path.Count;
                edgeT = 0.0;
            }

            var endPoint = GetBoundaryAnchorPoint(_paths, end);
            if (points[points.Count - 1].SquareDistance(endPoint) > 1e-14)
                points.Add(endPoint);

            return points;
        }

        private static Pnt PointToPnt(Point64 point)
            => new Pnt(point.X * InvScale, point.Y * InvScale, 0.0);

        /// <summary>
        /// Brings a distance into [0, total); C# % keeps the sign of the dividend, so -1 with total
        /// 4 gives -1 and then 3.
        /// </summary>
        private static double NormalizeDistance(double distance, double total)
        {
            distance %= total;
            if (distance < 0.0)
                distance += total;
            return distance;
        }

        /// <summary>
        /// Only an overlap longer than 1e-7 counts as reuse, so two connectors may meet at one
        /// point.
        /// </summary>
        private bool IsArcUnused(int pathIndex, double start, double length)
        {
            bool unused = true;
            ForEachArcInterval(_totals[pathIndex], start, length, (intervalStart, intervalEnd) =>
            {
                foreach (var used in _usedIntervals[pathIndex])
                {
                    if (Math.Min(intervalEnd, used.End) - Math.Max(intervalStart, used.Start) > 1e-7)
                    {
                        unused = false;
                        return;
                    }
                }
            });
            return unused;
        }

        private void CommitArc(int pathIndex, double start, double length)
        {
            ForEachArcInterval(_totals[pathIndex], start, length, (intervalStart, intervalEnd) =>
                _usedIntervals[pathIndex].Add((intervalStart, intervalEnd)));
        }

        /// <summary>
        /// Splits an arc that runs past the perimeter into two intervals: perimeter 4, start 3.5
        /// and length 1 give 3.5 to 4 and 0 to 0.5.
        /// </summary>
        private static void ForEachArcInterval(double total, double start, double length, Action<double, double> action)
        {
            start = NormalizeDistance(start, total);
            double end = start + length;
            if (end <= total + 1e-9)
            {
                action(start, Math.Min(end, total));
                return;
            }

            action(start, total);
            action(0.0, end - total);
        }
    }

    /// <summary>
    /// A row interval from X1 to X2 in model units, with anchors that are valid only when the
    /// matching end lies on the boundary.
    /// </summary>
    private struct ScanSegment
    {
        public double X1;
        public double X2;
        public BoundaryAnchor LeftAnchor;
        public BoundaryAnchor RightAnchor;
    }
}
