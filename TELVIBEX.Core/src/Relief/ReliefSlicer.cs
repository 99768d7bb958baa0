using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using TELVIBEX.Occt;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using M = OpenCvSharp;

namespace TELVIBEX.Core.Relief;

/// <summary>Converts one mesh into ordered Z layers and marking-cleaned scan paths.</summary>
public static partial class ReliefSlicer
{
    public const int DotLayoutVersion = 1;
    private const double FootprintCoordinateScale = 1_000_000.0;
    private const double OptimizedCellFraction = 0.5;
    private const int OptimizedStride = 4;
    private const int TourSearchRings = 8;
    private const double RepairSeamWidthMm = 0.01;
    private const double RepairSeamWidthSquared = RepairSeamWidthMm * RepairSeamWidthMm;

    /// <summary>
    /// Turns each closed ring, given as flat x,y pairs, into segments that are shifted by (cx, cy)
    /// and then multiplied by scale. A null or empty ring array, a ring with fewer than three
    /// points, an odd value count or a non-finite coordinate all throw the same localized error.
    /// For example, the ring [0,0, 1,0, 0,1] with cx = cy = 0 and scale 2 gives (0,0)-(2,0),
    /// (2,0)-(0,2) and (0,2)-(0,0).
    /// </summary>
    private static List<Seg> CustomFrame(double[][] rings, double cx, double cy, double scale)
    {
        if (rings is null || rings.Length == 0)
            throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("Relief_CustomSelect"));
        var segs = new List<Seg>();
        foreach (var r in rings)
        {
            if (r is null || r.Length < 6 || r.Length % 2 != 0)
                throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("Relief_CustomSelect"));
            for (int i = 0; i < r.Length; i += 2)
            {
                if (!double.IsFinite(r[i]) || !double.IsFinite(r[i + 1]))
                    throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("Relief_CustomSelect"));
                // The index wraps to 0 on the last point, so every ring is closed back to its
                // first vertex without the caller repeating that point.
                int j = (i + 2) % r.Length;
                segs.Add(new Seg((r[i] - cx) * scale, (r[i + 1] - cy) * scale,
                                 (r[j] - cx) * scale, (r[j + 1] - cy) * scale));
            }
        }
        return segs;
    }


    /// <summary>Options that slice a single layer as a polishing contour.</summary>
    internal static ReliefSliceOptions PolishingContourOptions(ReliefSliceOptions options,
        int layerNumber)
    {
        // Works on a copy so that the caller's options stay unchanged while slicing is narrowed to
        // exactly one layer.
        var copy = options.Copy();
        copy.FitFraction = 0d;
        copy.DotFill = false;
        copy.HonorWorldXY = true;
        // LayerStart and LayerEnd are zero-based, while layerNumber is one-based, so layer 3 is
        // sliced at index 2.
        copy.LayerStart = layerNumber - 1;
        copy.LayerEnd = layerNumber - 1;
        copy.LayerStrideN = 1;
        // NaN on both ends turns the Z window off. ZWindowFraction then returns 1, and
        // EstimateLayerCount skips both Z tests.
        copy.ZStartMm = copy.ZEndMm = double.NaN;
        copy.BottomUp = false;
        copy.Progress = null;
        copy.CleaningEveryNLayers = 0;
        copy.DeferCleaningToMergedPlane = false;
        copy.CustomPaths = null;
        // The program covers only this layer. It overrides the fill with fixed engraving values
        // and no auto-connect, so per-range settings in the caller's program do not reach the
        // polishing slice.
        copy.Program = ReliefProcessingProgram.Create(
            [new ReliefProcessingRange { StartLayer = layerNumber, EndLayer = layerNumber }],
            [new ReliefAdvancedParameters
            {
                OverrideFill = true,
                AutoConnectMm = 0d,
                Parameters = new ObjectEngravingValues(1000d, 75d, 30d, 1, 1, 1, 0.1,
                    true, false, true, ObjectProcessField.None)
            }]);
        return copy;
    }

    /// <summary>Polishing boundary at an existing selected section.</summary>
    internal static ReliefPolishingPlane PolishingPlaneFromSection(ReliefSliceSection section,
        double[][] stock, Func<double, double, Pnt2d> map, bool positive,
        double worldHeight, CancellationToken ct)
    {
        var slice = new List<Seg>();
        int vertexScan = 0;
        foreach (var edge in section.ReadEdges())
        {
            // The cancellation check runs every 1024 edges and the memory headroom check every
            // 65536 edges, which keeps the cost of both checks low on very large sections.
            if ((vertexScan & 1023) == 0) ct.ThrowIfCancellationRequested();
            if ((vertexScan++ & 65535) == 0) SurfaceMeshMemoryBudget.EnsureMappingHeadroom(4L << 20);
            slice.Add(new Seg(edge[0], edge[1], edge[2], edge[3]));
        }
        // A positive section is cut against the stock outline to get the region being removed.
        // Otherwise the section edges are used unchanged. A null result means the boundary could
        // not be closed.
        var region = positive ? ReliefRemovalBoundary(RingsToSegments(stock), slice, false) : slice;
        if (region is null) throw new InvalidOperationException("所选切面包含未闭合的轮廓，无法生成抛光区域。");
        ct.ThrowIfCancellationRequested();
        // ClosedRings yields flat x,y arrays. Each pair goes through map, so the contours come out
        // in the caller's plane coordinates.
        var contours = ClosedRings(region).Select(r =>
            Enumerable.Range(0, r.Length / 2).Select(i => map(r[2 * i], r[2 * i + 1])));
        // Index is zero-based and the plane is numbered from one. The plane lies at the section's
        // Z and uses the world X and Y axes.
        return new ReliefPolishingPlane(section.Index + 1, worldHeight,
            new Pnt(0, 0, section.ZMm), new Vec(1, 0, 0), new Vec(0, 1, 0), contours);
    }

    internal static ReliefPolishingPlane PolishingPlaneFromMesh(
        IReadOnlyList<(Pnt p0, Pnt p1, Pnt p2)> mesh, ReliefSliceOptions options,
        int layerNumber, double height, Trsf parentToWorld, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Capturing the complete section is needed for bounds and orientation checks.
        // Account for that temporary region before allocating its segment list.
        SurfaceMeshMemoryBudget.EnsureMappingHeadroom(checked(mesh.Count * 128L));
        double xmin = double.PositiveInfinity, xmax = double.NegativeInfinity, ymin = xmin, ymax = xmax;
        void Add(Pnt p)
        {
            if (p.X < xmin) xmin = p.X; if (p.X > xmax) xmax = p.X;
            if (p.Y < ymin) ymin = p.Y; if (p.Y > ymax) ymax = p.Y;
        }
        foreach (var (p0, p1, p2) in mesh) { Add(p0); Add(p1); Add(p2); }
        // The centre of the mesh's XY bounds becomes the plane origin offset passed to
        // HorizontalPolishingPlane.
        double bedX = (xmin + xmax) * 0.5, bedY = (ymin + ymax) * 0.5;
        List<Seg>? captured = null;
        // In non-relief mode each callback replaces the region, so only the last region reported
        // is kept.
        void Capture(int layer, double z, List<Seg> region) => captured = region;
        // In relief mode the oriented regions are added together, so every band reported by the
        // slicer ends up in one boundary.
        void CaptureOriented(int layer, double bottom, double top, List<Seg> region)
        {
            ct.ThrowIfCancellationRequested();
            if (captured is null) captured = region;
            else captured.AddRange(region);
        }
        // The loop body is empty because only the callbacks matter. The enumeration must be run to
        // the end so that SliceMesh actually calls them.
        foreach (var _ in SliceMesh(mesh, options, ct,
            options.Relief ? CaptureOriented : null,
            options.Relief ? null : Capture, null)) { }
        ct.ThrowIfCancellationRequested();
        if (captured is null || captured.Count == 0) throw new InvalidOperationException("所选切面没有可生成的闭合轮廓。");
        return HorizontalPolishingPlane(captured, layerNumber, height, bedX, bedY, parentToWorld);
    }

    internal static ReliefPolishingPlane PolishingFootprint(
        IReadOnlyList<(Pnt p0, Pnt p1, Pnt p2)> mesh, int layerNumber, double height,
        Trsf pose, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        SurfaceMeshMemoryBudget.EnsureMappingHeadroom(4L << 20);
        // The footprint is centred at offset 0,0, and the progress callback is only used to check
        // for cancellation.
        return HorizontalPolishingPlane(ProjectModelFootprint(mesh, (_, _) =>
            ct.ThrowIfCancellationRequested(), 1), layerNumber, height, 0, 0, pose);
    }

    internal static ReliefPolishingPlane PolishingPlaneFromLayer(ReliefLayer layer,
        int layerNumber, Trsf parentToWorld, CancellationToken ct)
    {
        var region = new List<Seg>();
        // Each pair of neighbouring points in a track becomes one segment, so tracks with fewer
        // than two points add nothing to the region.
        foreach (var track in layer.Tracks)
        {
            ct.ThrowIfCancellationRequested();
            for (int i = 1; i < track.Points.Count; i++)
            {
                var a = track.Points[i - 1]; var b = track.Points[i];
                region.Add(new Seg(a.X, a.Y, b.X, b.Y));
            }
        }
        // A layer without a world cut height cannot be placed as a plane and is rejected.
        return HorizontalPolishingPlane(region, layerNumber,
            layer.WorldZMm ?? throw new InvalidDataException("Missing cut height."), 0, 0, parentToWorld);
    }

    /// <summary>
    /// The contours stay in the region's own XY coordinates. The origin and the two in-plane axes
    /// are moved into the parent frame by the inverse of parentToWorld.
    /// </summary>
    private static ReliefPolishingPlane HorizontalPolishingPlane(List<Seg> region, int layerNumber,
        double height, double offsetX, double offsetY, Trsf parentToWorld)
    {
        var world = ClosedRings(region);
        var inverse = parentToWorld.Inverted();
        // The origin is built in world space at the given offset and height, then mapped into
        // parent coordinates.
        var origin = new Pnt(offsetX, offsetY, height).Transformed(inverse);
        return new ReliefPolishingPlane(layerNumber, height, origin,
            new Vec(1, 0, 0).Transformed(inverse), new Vec(0, 1, 0).Transformed(inverse),
            world.Select(r => Enumerable.Range(0, r.Length / 2)
                .Select(i => new Pnt2d(r[i * 2], r[i * 2 + 1]))));
    }

    internal static void FillPolishingLayer(ReliefLayer layer, ReliefPolishingCurve curve,
        CancellationToken ct)
    {
        SurfaceMeshMemoryBudget.EnsureMappingHeadroom(4L << 20);
        // Each contour is closed by appending its first point again. The hatch generator and the
        // outline loop both rely on that closing edge.
        var contours = curve.Plane.Contours
            .Select(r => r.Append(r[0]).ToArray()).ToArray();
        // The curve's speed is used only when the Speed override flag is set. Otherwise the mark
        // speed is 1000.
        var speed = (curve.Parameters.Overrides & ObjectProcessField.Speed) != 0
            ? curve.Parameters.Speed : 1000.0;
        void Outline()
        {
            long outlineScan = 0;
            foreach (var contour in contours)
            {
                ct.ThrowIfCancellationRequested();
                // With auto-connect on, each contour becomes one continuous polyline track.
                // Without it, every edge becomes its own two-point track.
                if (curve.AutoConnectMm > 0d)
                {
                    // Only contours of 65536 points or more reserve memory up front, at about 24
                    // bytes per point.
                    if (contour.Length >= 65536)
                        SurfaceMeshMemoryBudget.EnsureMappingHeadroom(checked(contour.Length * 24L));
                    List<Pnt> points = new(contour.Length);
                    for (int i = 0; i < contour.Length; i++)
                    {
                        if ((i & 1023) == 0) ct.ThrowIfCancellationRequested();
                        if ((++outlineScan & 65535) == 0) SurfaceMeshMemoryBudget.EnsureMappingHeadroom(4L << 20);
                        points.Add(new Pnt(contour[i].X, contour[i].Y, 0));
                    }
                    layer.Tracks.Add(new LaserTrack { MarkSpeed = speed, Points = points });
                }
                else for (int i = 1; i < contour.Length; i++)
                {
                    if ((i & 1023) == 0) ct.ThrowIfCancellationRequested();
                    // Adds two because each edge track holds two points. Since the counter starts
                    // at 0, it lands exactly on each multiple of 65536.
                    outlineScan += 2;
                    if ((outlineScan & 65535) == 0) SurfaceMeshMemoryBudget.EnsureMappingHeadroom(4L << 20);
                    layer.Tracks.Add(new LaserTrack
                    {
                        MarkSpeed = speed,
                        Points = [new Pnt(contour[i - 1].X, contour[i - 1].Y, 0),
                                  new Pnt(contour[i].X, contour[i].Y, 0)]
                    });
                }
            }
        }
        void Fill()
        {
            // Unidirectional hatching maps to ZNoConnect and Concentric to Concentric. Every other
            // pattern, Cross included, uses Bow.
            var style = curve.FillPattern switch
            {
                ReliefFillPattern.Unidirectional => HatchStyle.ZNoConnect,
                ReliefFillPattern.Concentric => HatchStyle.Concentric,
                _ => HatchStyle.Bow
            };
            // Cross runs a second pass with the hatch angle turned by 90 degrees. For example, 30
            // degrees becomes 120 degrees.
            int layers = curve.FillPattern == ReliefFillPattern.Cross ? 2 : 1;
            for (int direction = 0; direction < layers; direction++)
            {
                ct.ThrowIfCancellationRequested();
                var cfg = new EngravingConfig
                {
                    IsFillEnabled = true, IsOutlineEnabled = false, Style = style,
                    HatchSpacing = curve.HatchMm, StartAngle = curve.AngleDeg + direction * 90.0,
                    OutlineMargin = curve.SpotSizeMm * .5
                };
                SurfaceMeshMemoryBudget.EnsureMappingHeadroom(PolishingFillAllocationBytes(
                    contours, curve.HatchMm, cfg.StartAngle, style));
                LaserTrack? current = null;
                long emittedFillPoints = 0;
                foreach (var track in PreciseHatchAlgorithm.GenerateSegments(contours, cfg))
                {
                    ct.ThrowIfCancellationRequested();
                    if (track.Length < 2) continue;
                    // Reserves memory whenever the running point count crosses a 65536 boundary.
                    // For example, going from 65530 to 65540 points moves the shifted value from 0
                    // to 1 and triggers the check.
                    if ((emittedFillPoints >> 16) != ((emittedFillPoints + track.Length) >> 16))
                        SurfaceMeshMemoryBudget.EnsureMappingHeadroom(Math.Max(4L << 20,
                            checked((current?.Points.Count ?? 0) * 48L)));
                    emittedFillPoints += track.Length;
                    var first = new Pnt(track[0].X, track[0].Y, 0);
                    // Outside ZNoConnect, a hatch piece that starts within 1e-10 of the previous
                    // track's end is joined onto that track. Its first point is skipped, so the
                    // shared point is not doubled.
                    if (style != HatchStyle.ZNoConnect && current is not null &&
                        current.Points[^1].Distance(first) < 1e-10)
                    { current.Points.AddRange(track.Skip(1).Select(p => new Pnt(p.X, p.Y, 0))); continue; }
                    current = new LaserTrack
                    {
                        FillStyle = style, MarkSpeed = speed,
                        Points = track.Select(p => new Pnt(p.X, p.Y, 0)).ToList()
                    };
                    layer.Tracks.Add(current);
                }
            }
        }
        // FillFirst decides whether the outline is marked before or after the fill. When both
        // flags are set, it is marked only once.
        if (curve.Parameters.Outline && !curve.Parameters.FillFirst) Outline();
        if (curve.Parameters.Fill) Fill();
        if (curve.Parameters.Outline && curve.Parameters.FillFirst) Outline();
    }

    /// <summary>
    /// Estimates the bytes needed for one hatch pass from the contour geometry, and never returns
    /// less than 4 MiB.
    /// </summary>
    internal static long PolishingFillAllocationBytes(IReadOnlyList<Pnt2d[]> contours,
        double pitch, double angle, HatchStyle style)
    {
        double segments = 0, scanPasses = 0, radians = angle * Math.PI / 180d;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity,
               minY = minX, maxY = maxX;
        foreach (var contour in contours)
        {
            for (int i = 0; i < contour.Length; i++)
            {
                var p = contour[i];
                minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
                if (i == 0) continue;
                var a = contour[i - 1]; segments += 1;
                // Counts roughly how many hatch lines cross the edge. This is the edge's extent
                // across the hatch direction divided by the pitch, plus one.
                scanPasses += Math.Ceiling(Math.Abs((p.Y - a.Y) * cos - (p.X - a.X) * sin) / pitch) + 1;
            }
        }
        // Concentric fill allows one inward offset per pitch up to half the smaller bounding-box
        // side, for every segment. The other styles take half of the crossings, since lines cross
        // the boundary in pairs, and allow three entries each. For a closed 10 by 10 square at
        // angle 0 and pitch 1, the crossings are 11+1+11+1 = 24, which gives 36 passes and 36*256
        // + 4*96 = 9600 bytes. The 4 MiB floor then applies.
        scanPasses = style == HatchStyle.Concentric
            ? segments * (Math.Ceiling(Math.Min(maxX - minX, maxY - minY) / (2d * pitch)) + 1d)
            : Math.Ceiling(scanPasses * .5) * 3d;
        double bytes = scanPasses * 256d + segments * 96d;
        // A non-finite estimate or one beyond long range is reported as an argument error instead
        // of being cast.
        if (!double.IsFinite(bytes) || bytes >= long.MaxValue)
            throw new System.ArgumentException("当前抛光填充所需内存超出可表示范围，请增大间距或缩小区域。");
        return Math.Max(4L << 20, (long)Math.Ceiling(bytes));
    }

    /// <summary>
    /// Estimates the average length of one continuous scan contour.
    /// </summary>
    public static ReliefContourEstimate EstimateAverageContinuousContour(
        IReadOnlyList<(Pnt p0, Pnt p1, Pnt p2)> tris, double[]? transform3x4 = null,
        CancellationToken cancellationToken = default)
    {
        if (tris is null || tris.Count == 0) return default;

        // The transform is used only when it has at least 12 entries and all 12 are finite.
        // Otherwise the triangles are read as given.
        bool has = transform3x4 is not null && transform3x4.Length >= 12;
        if (has) for (int i = 0; i < 12; i++)
            if (!double.IsFinite(transform3x4![i])) { has = false; break; }

        double minZ = double.PositiveInfinity, maxZ = double.NegativeInfinity, length = 0, area = 0;
        for (int i = 0; i < tris.Count; i++)
        {
            if ((i & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
            var (p0, p1, p2) = tris[i];
            double x0 = p0.X, y0 = p0.Y, z0 = p0.Z;
            double x1 = p1.X, y1 = p1.Y, z1 = p1.Z;
            double x2 = p2.X, y2 = p2.Y, z2 = p2.Z;
            if (has)
            {
                TransformPoint(transform3x4!, x0, y0, z0, out x0, out y0, out z0);
                TransformPoint(transform3x4!, x1, y1, z1, out x1, out y1, out z1);
                TransformPoint(transform3x4!, x2, y2, z2, out x2, out y2, out z2);
            }
            // Triangles with any non-finite coordinate after the transform are skipped and add
            // nothing to the bounds or the sums.
            if (!double.IsFinite(x0) || !double.IsFinite(y0) || !double.IsFinite(z0) ||
                !double.IsFinite(x1) || !double.IsFinite(y1) || !double.IsFinite(z1) ||
                !double.IsFinite(x2) || !double.IsFinite(y2) || !double.IsFinite(z2)) continue;

            minZ = Math.Min(minZ, Math.Min(z0, Math.Min(z1, z2)));
            maxZ = Math.Max(maxZ, Math.Max(z0, Math.Max(z1, z2)));

            double ux = x1 - x0, uy = y1 - y0, uz = z1 - z0;
            double vx = x2 - x0, vy = y2 - y0, vz = z2 - z0;
            // Only the horizontal parts of the cross product are used. Half of their length is the
            // wall area measured against the vertical, and its sum over all triangles equals the
            // section perimeter integrated over height.
            double cx = uy * vz - uz * vy, cy = uz * vx - ux * vz;
            area += .5 * Math.Sqrt(cx * cx + cy * cy);
            // Adds each triangle's Z extent. Divided by the height, this gives the average number
            // of triangles a horizontal plane cuts.
            length += Math.Max(0, Math.Max(z0, Math.Max(z1, z2)) -
                Math.Min(z0, Math.Min(z1, z2)));
        }

        double height = maxZ - minZ;
        // An empty, non-finite or flat mesh, with height at or below 1e-12, returns default
        // instead of dividing by zero.
        if (!double.IsFinite(height) || height <= 1e-12) return default;
        return new ReliefContourEstimate(area / height, length / height);
    }

    /// <summary>
    /// Applies a row-major 3x4 affine matrix. The last entry of each row is the translation.
    /// </summary>
    private static void TransformPoint(double[] m, double x, double y, double z,
        out double tx, out double ty, out double tz)
    {
        tx = m[0] * x + m[1] * y + m[2] * z + m[3];
        ty = m[4] * x + m[5] * y + m[6] * z + m[7];
        tz = m[8] * x + m[9] * y + m[10] * z + m[11];
    }
    /// <summary>
    /// Collects the whole lazy sequence into a list.
    /// </summary>
    public static List<ReliefLayer> Slice(IReadOnlyList<(Pnt p0, Pnt p1, Pnt p2)> tris,
        ReliefSliceOptions o)
    {
        var layers = new List<ReliefLayer>();
        foreach (ReliefLayer layer in SliceLazy(tris, o))
            layers.Add(layer);
        return layers;
    }

    /// <summary>Per-layer Z-window fraction with the 1 µm plateau guard.</summary>
    private static double ZWindowFraction(ReliefSliceOptions o, double zEff, double zMinEff)
    {
        // A span of 1e-9 or less counts as zero height and yields 0.
        double zSpan = zEff - zMinEff;
        if (zSpan <= 1e-9) return 0d;
        if (double.IsNaN(o.ZStartMm) && double.IsNaN(o.ZEndMm)) return 1d;
        double hi = double.IsNaN(o.ZStartMm) ? zEff : Math.Min(zEff, o.ZStartMm);
        double lo = double.IsNaN(o.ZEndMm) ? zMinEff : Math.Max(zMinEff, o.ZEndMm);
        // Gives the share of the span that falls inside the Z window, clamped to the range 0 to 1.
        // For example, with a span from 0 to 10, ZStartMm 8 and ZEndMm 2, the result is (8 - 2) /
        // 10 = 0.6.
        return Math.Max(0d, Math.Min(1d, (hi - lo) / zSpan));
    }

    /// <summary>Number of layers the projection layout would produce, computed
    /// without rasterising or slicing any column (parameter estimation).</summary>
    public static int EstimateLayerCount(IReadOnlyList<(Pnt p0, Pnt p1, Pnt p2)> tris,
        ReliefSliceOptions o, bool ignoreLayerWindow = false)
    {
        if (tris is null || tris.Count == 0) return 0;
        o ??= new ReliefSliceOptions();
        double zMin = 1e30, zMax = -1e30, xmin = 1e30, xmax = -1e30, ymin = 1e30, ymax = -1e30;
        foreach (var (p0, p1, p2) in tris)
            foreach (var p in new[] { p0, p1, p2 })
            {
                if (p.Z < zMin) zMin = p.Z; if (p.Z > zMax) zMax = p.Z;
                if (p.X < xmin) xmin = p.X; if (p.X > xmax) xmax = p.X;
                if (p.Y < ymin) ymin = p.Y; if (p.Y > ymax) ymax = p.Y;
            }
        double k = 1.0;
        // FitFraction scales the largest XY extent of the mesh to that fraction of the field. For
        // example, a 100 mm field, a fit of 0.8 and a 40 mm extent give k = 2.
        if (o.FitFraction > 0.0)
            k = o.FieldMm * o.FitFraction /
                Math.Max(1e-9, Math.Max(xmax - xmin, ymax - ymin));
        // In relief mode the stock top replaces the mesh top, and the bottom is the lower of the
        // mesh and the stock bottom.
        double zTop = o.Relief && !double.IsNaN(o.StockTopZMm)
            ? o.StockTopZMm : zMax;
        double zBottom = o.Relief && !double.IsNaN(o.StockBottomZMm)
            ? Math.Min(zMin, o.StockBottomZMm) : zMin;
        double h = Math.Max(0d, (zTop - zBottom) * k);
        if (h <= 1e-9) return 0;
        // The layer height passed to the layout is never below 0.0001 mm, so a zero or negative
        // setting cannot stall the layout.
        var (planes, pitch) = HorizontalPlaneLayout(h, Math.Max(RepairSeamWidthSquared,
            o.LayerHeightMm), o.MaxLayers, o.DotFill);
        if (ignoreLayerWindow) return planes;
        // The legacy index window is applied only when UsesLegacyLayerWindow allows it. Otherwise
        // every plane index is counted.
        int s = UsesLegacyLayerWindow(o) ? Math.Max(0, o.LayerStart) : 0;
        int e = !UsesLegacyLayerWindow(o) || o.LayerEnd == int.MaxValue ? planes - 1
            : Math.Min(planes - 1, o.LayerEnd);
        if (s > e) return 0;
        double off = pitch, cz = (zMin + zMax) * .5, sf = (zTop - cz) * k;
        int n = 0;
        for (int li = s; li <= e; li++)
        {
            // Turns the plane's offset from the scaled top back into unscaled mesh Z around the
            // mesh centre, so it can be compared with the Z window in model units.
            double zEff = (sf + HorizontalPlaneOffset(h, off, li, o.DotFill)) / k + cz;
            if (!double.IsNaN(o.ZStartMm) && zEff > o.ZStartMm) continue;
            if (!double.IsNaN(o.ZEndMm) && zEff < o.ZEndMm) continue;
            // A plane counts only when TryLayerDecision accepts its index.
            if (TryLayerDecision(o, li, out _)) n++;
        }
        return n;
    }
}
