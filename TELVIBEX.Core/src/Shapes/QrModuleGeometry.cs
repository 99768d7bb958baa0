/*
 * Turns one QR module cell into engraving geometry, or hatches a group of cells as one region.
 * BuildCell validates the settings and shrinks the cell by the margin. It then hands the inner
 * rectangle, with its corner at the origin, to one per-style generator, and finally shifts every
 * result by the margin. The generators share Count and EnsureCapacity to bound array sizes and, in
 * 32-bit processes, available memory. BuildMergedLines runs PreciseHatchAlgorithm over many cell
 * outlines and sorts the segments into rows. When connecting is on, it joins neighbouring segments
 * only where IsInsideCells finds that the joining move is covered by cell bounding boxes.
 */
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

internal static class QrModuleGeometry
{
    internal sealed class Geometry
    {
        /// <summary>
        /// Each array is an ordered polyline. Generators fill these lists in inner-rectangle
        /// coordinates, and BuildCell offsets them in place afterwards.
        /// </summary>
        internal List<Pnt2d[]> Lines { get; } = [];
        internal List<Pnt2d> Points { get; } = [];
        /// <summary>
        /// Summed as long so that large line lists cannot overflow int. Custom uses it to reject a
        /// cell that ended up empty.
        /// </summary>
        internal long PointCount => Points.Count + Lines.Sum(line => (long)line.Length);
    }

    internal static Geometry BuildCell(double width, double height, EngravingConfig config)
    {
        ValidateCell(width, height, config);
        double inset = config.QrModuleMargin, spacing = config.QrModuleSpacing;
        // Validation keeps the inset below half the shorter side, so both sizes stay positive; a
        // 1×1 cell with inset 0.1 gives a 0.8×0.8 interior.
        double cellWidth = width - 2 * inset, cellHeight = height - 2 * inset;
        var result = new Geometry();
        switch (config.EngravingStyle)
        {
            case QREngravingStyle.PointCloud: Points(result, cellWidth, cellHeight, spacing); break;
            case QREngravingStyle.LineFill: Lines(result, cellWidth, cellHeight, spacing, config); break;
            case QREngravingStyle.RectangleSpiral: RectangleSpiral(result, cellWidth, cellHeight, spacing); break;
            case QREngravingStyle.Spiral: Spiral(result, cellWidth, cellHeight, spacing, config); break;
            case QREngravingStyle.CustomShape: Custom(result, cellWidth, cellHeight, config); break;
            default: throw new ArgumentException("不支持的二维码单元雕刻形式。");
        }
        // Points are rewritten inside the existing arrays and list, so callers get the same
        // objects, moved by the inset on both axes.
        foreach (Pnt2d[] line in result.Lines)
            for (int i = 0; i < line.Length; i++)
                line[i] = new(line[i].X + inset, line[i].Y + inset);
        for (int i = 0; i < result.Points.Count; i++)
            result.Points[i] = new(result.Points[i].X + inset, result.Points[i].Y + inset);
        return result;
    }

    internal static void ValidateCell(double width, double height, EngravingConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
            throw new ArgumentException("二维码单元尺寸必须是正数。");
        double inset = config.QrModuleMargin;
        // The margin must leave room on the shorter side; for width 1, height 0.6 and inset 0.3,
        // 2×0.3 = 0.6 equals the short side and is rejected.
        if (!double.IsFinite(inset) || inset < 0 || 2 * inset >= Math.Min(width, height))
            throw new ArgumentException("二维码单元边距 A 必须小于单元短边的一半。");
        double spacing = config.QrModuleSpacing;
        // Custom shapes are scaled to the cell and never read the spacing, so only the other
        // styles need it.
        if (config.EngravingStyle != QREngravingStyle.CustomShape && (!double.IsFinite(spacing) || spacing <= 0))
            throw new ArgumentException("二维码单元间距 B 必须是正数。");
        if (!Enum.IsDefined(config.EngravingStyle)) throw new ArgumentException("不支持的二维码单元雕刻形式。");
        if (config.EngravingStyle == QREngravingStyle.LineFill &&
            (config.FillCount < 1 || !double.IsFinite(config.EffectiveHatchStartAngle) ||
             !double.IsFinite(config.ProgressAngle) || !double.IsFinite(config.QrLineExtension) ||
             config.QrLineExtension < 0 || !Enum.IsDefined(config.FillStyle)))
            throw new ArgumentException("二维码线雕刻的次数、角度或延伸值无效。");
        if (config.EngravingStyle == QREngravingStyle.CustomShape)
        {
            // At least one track must hold points; null tracks and null point lists are skipped
            // here and in Custom.
            if (config.CustomShapeTracks == null || !config.CustomShapeTracks.Any(track => track?.Points?.Count > 0))
                throw new ArgumentException("请先绘制二维码的自定义单元。");
            foreach (Pnt point in config.CustomShapeTracks.Where(track => track?.Points != null).SelectMany(track => track.Points))
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || point.Z != 0 ||
                    point.X < 0 || point.X > 1 || point.Y < 0 || point.Y > 1)
                    throw new ArgumentException("自定义单元图形必须位于 0 到 1 的二维编辑区域内。");
            }
        }
    }

    /// <summary>
    /// Turns a computed count into an array length, rejecting NaN, infinity, negatives and anything
    /// above Array.MaxLength before the checked cast.
    /// </summary>
    internal static int Count(double count)
    {
        if (!double.IsFinite(count) || count < 0 || count > Array.MaxLength)
            throw new InvalidOperationException("二维码单元轨迹数量超出可分配数组范围，请增大间距 B。");
        return checked((int)count);
    }

    internal static void EnsureCapacity(long points, long paths)
    {
        // Rough cost of 32 bytes per point and 64 per path; checked, so a huge request throws
        // OverflowException rather than wrapping.
        long estimatedBytes = checked(points * 32L + paths * 64L);
        var memory = SurfaceMeshMemoryBudget.CaptureCurrent();
        // Only 32-bit processes are limited, and 64-bit callers return at once.
        if (!memory.Is32BitProcess)
            return;

        // Requires headroom of 128 MiB of commit and 256 MiB of address space, plus one free
        // region of at least max(64 MiB, min(estimate, 16 bytes per point) + 16 MiB).
        if (memory.AvailableCommitBytes < estimatedBytes + 128L * 1024 * 1024 ||
            memory.FreeAddressBytes < estimatedBytes + 256L * 1024 * 1024 ||
            memory.LargestFreeRegionBytes < Math.Max(64L * 1024 * 1024, Math.Min(estimatedBytes, points * 16L) + 16L * 1024 * 1024))
        {
            throw new InvalidOperationException("当前可用内存不足以生成这些二维码轨迹，请增大间距 B 或关闭其他图纸。");
        }
    }

    private static void Points(Geometry result, double w, double h, double spacing)
    {
        // The 1e-10 absorbs rounding when the size is an exact multiple of the spacing; w = 0.8
        // and spacing 0.25 gives floor(3.2)+1 = 4 columns.
        int columns = Count(Math.Floor(w / spacing + 1e-10) + 1);
        int rows = Count(Math.Floor(h / spacing + 1e-10) + 1);
        EnsureCapacity((long)columns * rows, 0);
        // The leftover space is split evenly: 0.8 − 3×0.25 = 0.05, so the grid starts at 0.025 and
        // stays centred.
        double left = (w - (columns - 1) * spacing) / 2, bottom = (h - (rows - 1) * spacing) / 2;
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++)
                result.Points.Add(new(left + column * spacing, bottom + row * spacing));
    }

    private static void Lines(Geometry result, double w, double h, double spacing, EngravingConfig config)
    {
        if (config.FillCount < 1 || !double.IsFinite(config.EffectiveHatchStartAngle) ||
            !double.IsFinite(config.ProgressAngle) || !double.IsFinite(config.QrLineExtension) || config.QrLineExtension < 0)
            throw new ArgumentException("二维码线雕刻的次数、角度或延伸值无效。");
        for (int layer = 0; layer < config.FillCount; layer++)
        {
            // Each layer rotates by the progress angle; start 45 and progress 90 give 225° at
            // layer 2. C# % keeps the sign, so negative inputs stay negative, which cos and sin
            // accept.
            double degrees = (config.EffectiveHatchStartAngle % 360 + layer * (config.ProgressAngle % 360)) % 360;
            double angle = degrees * Math.PI / 180.0;
            double dx = Math.Cos(angle), dy = Math.Sin(angle);
            // (nx, ny) is the unit normal to the hatch direction, and each line is the centre line
            // shifted along it by a whole number of spacings.
            double nx = -dy, ny = dx;
            // This is the half extent of the rectangle along the normal, in spacings. At 0°, the
            // normal is (−0, 1), so h = 0.8 and spacing 0.25 give limit 1 and three lines at
            // offsets −0.25, 0 and 0.25.
            int limit = Count(Math.Floor((Math.Abs(nx) * w + Math.Abs(ny) * h) / 2.0 / spacing + 1e-10));
            int lineCount = Count(2 * limit + 1);
            EnsureCapacity(checked(2L * lineCount * config.FillCount), lineCount);
            var originalLines = new List<Pnt2d[]>();
            for (int index = 0; index < lineCount; index++)
            {
                double offset = (index - limit) * spacing;
                double centerX = w / 2 + nx * offset, centerY = h / 2 + ny * offset;
                double low = double.NegativeInfinity, high = double.PositiveInfinity;
                // Both calls narrow one parameter range along the line to the part inside
                // [0,w]×[0,h]. Lines that miss, or only touch a corner, are dropped.
                if (!ClipAxis(centerX, dx, w, ref low, ref high) || !ClipAxis(centerY, dy, h, ref low, ref high) || high - low <= 1e-12)
                    continue;
                // The extension is applied after clipping, so ends can reach past the inner
                // rectangle into the margin.
                low -= config.QrLineExtension;
                high += config.QrLineExtension;
                Pnt2d start = new(centerX + dx * low, centerY + dy * low);
                Pnt2d end = new(centerX + dx * high, centerY + dy * high);
                originalLines.Add([start, end]);
            }
            IEnumerable<int> indices = Enumerable.Range(0, originalLines.Count);
            // Even-position lines come first, then odd ones; five lines run 0,2,4,1,3.
            if (config.QrLineSkipRows)
                indices = indices.Where(index => index % 2 == 0).Concat(Enumerable.Range(0, originalLines.Count).Where(index => index % 2 != 0));
            var stroke = new List<Pnt2d>();
            int alternation = 0;
            foreach (int index in indices)
            {
                Pnt2d[] line = originalLines[index];
                // Alternation follows output order, not index. Array.Reverse flips the stored
                // array, which is the same object that goes into result. Connecting forces
                // alternation so the joined stroke zigzags.
                if ((config.QrLineBidirectional || config.EnableLineConnect) && alternation++ % 2 != 0)
                    Array.Reverse(line);
                if (!config.EnableLineConnect) { result.Lines.Add(line); continue; }
                // When connected, each layer becomes a single polyline, with a straight move from
                // each line's end to the next line's start.
                stroke.Add(line[0]); stroke.Add(line[1]);
            }
            if (stroke.Count > 0) result.Lines.Add(stroke.ToArray());
        }
    }

    internal static List<Pnt2d[]> BuildMergedLines(IReadOnlyList<Pnt2d[]> cells, EngravingConfig config)
    {
        var result = new List<Pnt2d[]>();
        if (cells.Count == 0) return result;

        for (int fillIndex = 0; fillIndex < config.FillCount; fillIndex++)
        {
            // Each pass uses one parallel, unconnected hatch with spacing B and margin A. The
            // angle is taken modulo 360 only after adding the progress.
            double angle = (config.EffectiveHatchStartAngle + fillIndex * config.ProgressAngle) % 360;
            var hatch = new EngravingConfig
            {
                Style = HatchStyle.ParallelNoConnect,
                HatchSpacing = config.QrModuleSpacing,
                StartAngle = angle,
                HatchCount = 1,
                OutlineMargin = config.QrModuleMargin,
                LineShorten = -config.QrLineExtension,
                IsOutlineEnabled = false,
                IsFillEnabled = true
            };
            var segments = PreciseHatchAlgorithm.GenerateMerged(cells, hatch);
            if (segments.Count == 0) continue;
            EnsureCapacity(4L * segments.Count, segments.Count);
            double angleRad = angle * Math.PI / 180.0;
            double dx = Math.Cos(angleRad), dy = Math.Sin(angleRad);
            // Signed offset of a point along the hatch normal; rows are keyed by rounding (offset
            // − min)/spacing, so offsets 0, 0.2501 and 0.5 with spacing 0.25 give rows 0, 1 and 2.
            double Project(Pnt p) => -dy * p.X + dx * p.Y;
            double min = segments.Min(segment => Project(segment.Item1));
            var rows = segments.GroupBy(segment => Math.Round((Project(segment.Item1) - min) / config.QrModuleSpacing)).OrderBy(group => group.Key).Select(group => group.ToArray()).ToArray();
            IEnumerable<int> indices = Enumerable.Range(0, rows.Length);
            if (config.QrLineSkipRows) indices = indices.Where(index => index % 2 == 0).Concat(Enumerable.Range(0, rows.Length).Where(index => index % 2 != 0));
            var stroke = new List<Pnt2d>();
            int alternation = 0;
            foreach (int rowIndex in indices)
            {
                bool reverse = (config.QrLineBidirectional || config.EnableLineConnect) && alternation++ % 2 != 0;
                foreach (var segment in rows[rowIndex].Select(segment =>
                {
                    var start = new Pnt2d(segment.Item1.X, segment.Item1.Y);
                    var end = new Pnt2d(segment.Item2.X, segment.Item2.Y);
                    // Each segment is first oriented along (dx, dy), then flipped for reversed
                    // rows. It is ordered by its start's position along the travel direction, so a
                    // row is walked in one sweep.
                    if ((end.X - start.X) * dx + (end.Y - start.Y) * dy < 0) (start, end) = (end, start);
                    if (reverse) (start, end) = (end, start);
                    return (start, end);
                }).OrderBy(segment => (reverse ? -1 : 1) * (segment.start.X * dx + segment.start.Y * dy)))
                {
                    if (!config.EnableLineConnect) { result.Add([segment.start, segment.end]); continue; }
                    // The move from the previous end to this start is kept only when cell boxes
                    // cover it; otherwise the stroke is emitted and a new one begins.
                    if (stroke.Count > 0 && !IsInsideCells(stroke[stroke.Count - 1], segment.start, cells))
                        FlushStroke();
                    // A start that coincides with the previous end is not repeated.
                    if (stroke.Count == 0 || stroke[stroke.Count - 1].Distance(segment.start) > 1e-10) stroke.Add(segment.start);
                    stroke.Add(segment.end);
                }
            }
            FlushStroke();
            // Strokes never span fill passes, and a stroke of one point is discarded rather than
            // emitted.
            void FlushStroke() { if (stroke.Count > 1) result.Add(stroke.ToArray()); stroke.Clear(); }
        }
        return result;
    }


    /// <summary>
    /// Parameterises a→b over t in [0,1] and clips it to each cell's axis-aligned bounding box. It
    /// succeeds only when those intervals leave no gap; [0,0.6] with [0.55,1] passes, while [0,0.4]
    /// with [0.5,1] fails at 0.5.
    /// </summary>
    private static bool IsInsideCells(Pnt2d a, Pnt2d b, IReadOnlyList<Pnt2d[]> cells)
    {
        var intervals = new List<(double Low, double High)>();
        foreach (var cell in cells)
        {
            double minX = cell.Min(p => p.X), minY = cell.Min(p => p.Y);
            double width = cell.Max(p => p.X) - minX, height = cell.Max(p => p.Y) - minY;
            double low = 0, high = 1;
            if (ClipAxis(a.X - minX, b.X - a.X, width, ref low, ref high) &&
                ClipAxis(a.Y - minY, b.Y - a.Y, height, ref low, ref high))
                intervals.Add((low, high));
        }

        double covered = 0;
        foreach (var interval in intervals.OrderBy(i => i.Low))
        {
            // Intervals are sorted by start, so any start beyond the covered prefix is a gap.
            if (interval.Low > covered + 1e-9) return false;
            covered = Math.Max(covered, interval.High);
            if (covered >= 1 - 1e-9) return true;
        }
        return false;
    }

    /// <summary>
    /// Slab clipping: narrows [low, high] to the t values where center + direction·t lies within
    /// [0,size]. For center 0.4, direction 1 and size 0.8, the limits are −0.4 and 0.4. A direction
    /// near zero leaves the range untouched and only tests whether center is inside.
    /// </summary>
    private static bool ClipAxis(double center, double direction, double size, ref double low, ref double high)
    {
        if (Math.Abs(direction) < 1e-14) return center >= -1e-12 && center <= size + 1e-12;
        double a = -center / direction, b = (size - center) / direction;
        low = Math.Max(low, Math.Min(a, b));
        high = Math.Min(high, Math.Max(a, b));
        return high >= low;
    }

    private static void RectangleSpiral(Geometry result, double w, double h, double spacing)
    {
        // When the spacing cannot fit a second loop, the cell is a single closed rectangle
        // outline.
        if (spacing >= Math.Min(w, h))
        {
            result.Lines.Add([new(0, 0), new(w, 0), new(w, h), new(0, h), new(0, 0)]);
            return;
        }
        // Upper bound on loops; the breaks below normally end the walk once opposite edges cross.
        int maximum = Count(Math.Ceiling(Math.Min(w, h) / spacing) + 1);
        EnsureCapacity(4L * maximum + 1, 1);
        var line = new List<Pnt2d> { new(0, 0) };
        // Points within 1e-12 of the previous one are skipped to avoid zero-length segments.
        void Add(double x, double y) { var p = new Pnt2d(x, y); if (line[line.Count - 1].Distance(p) > 1e-12) line.Add(p); }
        double left = 0, bottom = 0, right = w, top = h;
        for (int i = 0; i < maximum; i++)
        {
            // The walk goes right, up, left and down (counterclockwise with y up), pulling each
            // finished edge inward by the spacing. For 0.8×0.8 and 0.25, it visits (0.8,0),
            // (0.8,0.8), (0,0.8) and (0,0.25), then (0.55,0.25).
            Add(right, bottom); bottom += spacing; if (bottom > top) break;
            Add(right, top);    right -= spacing; if (right < left) break;
            Add(left, top);     top -= spacing;   if (top < bottom) break;
            Add(left, bottom);  left += spacing;  if (left > right) break;
        }
        if (line.Count > 1) result.Lines.Add(line.ToArray());
    }

    private static void Spiral(Geometry result, double w, double h, double spacing, EngravingConfig config)
    {
        double rx = w / 2, ry = h / 2;
        // This is the total sweep in radians. The radius falls from full to zero across it, so
        // each revolution moves in by the spacing on the shorter axis; r = 0.4 and spacing 0.1
        // give 8π, four revolutions.
        double turns = 2 * Math.PI * Math.Min(rx, ry) / spacing;
        // The angular step is capped at 0.2 radians and shrinks for larger radii, keeping the
        // chords close to the curve within arcError.
        double arcError = Math.Min(0.01, spacing / 10), ceiling = Math.Min(0.2, Math.Sqrt(8 * arcError / (Math.Max(rx, ry) * (1 + 2 / turns))));
        int steps = Math.Max(1, Count(Math.Ceiling(turns / ceiling)));
        int ringSteps = config.QrSpiralOuterRing ? Math.Max(12, Count(Math.Ceiling(2 * Math.PI / ceiling))) : 0;
        EnsureCapacity(checked(steps + 1L + (config.QrSpiralOuterRing ? ringSteps + 1L : 0)), 2);
        // Outward spirals are built inward and then reversed, so the angle sign is flipped as well
        // to keep the requested rotation when traversed.
        double sign = (config.QrSpiralCounterClockwise ? 1.0 : -1.0) * (config.QrSpiralInward ? 1.0 : -1.0);
        var spiral = new Pnt2d[steps + 1];
        for (int i = 0; i <= steps; i++)
        {
            double t = (double)i / steps, angle = sign * turns * t;
            // At t = 0 the point is on the full ellipse at angle 0, which is (w, ry); at t = 1 it
            // reaches the centre.
            spiral[i] = new(rx + rx * (1 - t) * Math.Cos(angle), ry + ry * (1 - t) * Math.Sin(angle));
        }
        if (!config.QrSpiralInward) Array.Reverse(spiral);
        result.Lines.Add(spiral);
        if (config.QrSpiralOuterRing)
        {
            var ring = new Pnt2d[ringSteps + 1];
            double direction = config.QrSpiralCounterClockwise ? 1 : -1;
            for (int i = 0; i < ringSteps; i++)
            {
                double angle = direction * 2 * Math.PI * i / ringSteps;
                ring[i] = new(rx + rx * Math.Cos(angle), ry + ry * Math.Sin(angle));
            }
            // The last slot repeats the first point, closing the ring.
            ring[ring.Length - 1] = ring[0];
            result.Lines.Add(ring);
        }
    }

    private static void Custom(Geometry result, double w, double h, EngravingConfig config)
    {
        if (config.CustomShapeTracks == null || config.CustomShapeTracks.Count == 0)
            throw new ArgumentException("请先绘制二维码的自定义单元。");
        foreach (var track in config.CustomShapeTracks)
        {
            if (track?.Points == null || track.Points.Count == 0) continue;
            foreach (Pnt point in track.Points)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z) ||
                    point.X < 0 || point.X > 1 || point.Y < 0 || point.Y > 1 || point.Z != 0)
                    throw new ArgumentException("自定义单元图形必须位于 0 到 1 的二维编辑区域内。");
            }
            // Unit-square coordinates are stretched to the interior, so non-square cells distort
            // the drawing.
            var normalized = track.Points.Select(point => new Pnt2d(point.X * w, point.Y * h)).ToList();
            if (track.IsPointCloud || normalized.Count == 1) { result.Points.AddRange(normalized); continue; }
            // Closed tracks get their first point appended unless the ends already coincide.
            if (track.IsClosed && normalized[0].Distance(normalized[normalized.Count - 1]) > 1e-12) normalized.Add(normalized[0]);
            result.Lines.Add(normalized.ToArray());
        }
        // Reached when every track was null or had no points.
        if (result.PointCount == 0) throw new ArgumentException("自定义单元没有可雕刻的图形。");
    }
}
