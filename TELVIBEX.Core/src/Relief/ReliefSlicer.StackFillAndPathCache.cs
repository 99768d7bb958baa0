/*
 * Turns relief slice sections into per-layer laser tracks, and supplies helpers for layer layout,
 * coordinate mapping and a temp-file path cache. FillStack maps each section's edges into a frame
 * centred on `center` and builds a removal boundary against the stock frame. It then adds program
 * geometry and optional cleaning, and shifts points back by the centre before yielding each layer.
 * HorizontalPlaneLayout and HorizontalPlaneOffset decide how many cutting planes there are and
 * where each one sits. CustomPathCache hashes the mesh and layout options into a SHA-256 key, and
 * writes layers into delete-on-close temp files under one lock.
 */
using System.Security.Cryptography;
using System.Collections.Immutable;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Relief;

/// <summary>
/// 浮雕平面切片：取 3D 模型与水平面的截交线，得到当前高度的轮廓。
/// </summary>
public static partial class ReliefSlicer
{
    /// <summary>
    /// Each ring is a flat x,y array and is closed by wrapping the end index: 6 values give pairs
    /// i=0→2, 2→4 and 4→0, which is three segments including the closing edge. A null rings array
    /// yields an empty list.
    /// </summary>
    private static List<Seg> RingsToSegments(double[][] rings)
    {
        var segs = new List<Seg>();
        foreach (var ring in rings ?? Array.Empty<double[]>())
        {
            for (var i = 0; i + 1 < ring.Length; i += 2)
            {
                var j = (i + 2) % ring.Length;
                segs.Add(new Seg(ring[i], ring[i + 1], ring[j], ring[j + 1]));
            }
        }
        return segs;
    }
    /// <summary>逐层生成切片轮廓的加工轨迹；预览时只输出指定层。</summary>
    public static IEnumerable<ReliefLayer> FillStack(
        ReliefSliceSection[] sections, double[][] stock, Func<double, double, Pnt2d> map,
        ReliefSliceOptions options, CancellationToken ct = default, Pnt2d center = default,
        int? previewLayer = null, double? worldTopZMm = null)
    {
        var worldMap = map;
        // The original delegate is captured in worldMap first, because a lambda that called `map`
        // itself would recurse into the new delegate. The centre removed here is added back to
        // every track point before the layer is yielded.
        map = (x, y) => { var p = worldMap(x, y); return new Pnt2d(p.X - center.X, p.Y - center.Y); };
        // The stock rings pass through the same centred mapping, so frame and section edges share
        // coordinates; a null stock gives an empty frame.
        var frame = RingsToSegments((stock ?? Array.Empty<double[]>()).Select(r => MapRing(r, map)).ToArray());
        var sinceClean = 0;              // 末次清场后经过的层数
        // `pos` indexes the sections array in the order the enumerator chooses, while
        // section.Index is the layer number used for preview, stride and output.
        foreach (var pos in EnumeratePhysicalIndices(sections.Length, options))
        {
            ct.ThrowIfCancellationRequested();
            var section = sections[pos];
            // World Z exists only when a top is supplied, e.g. top 10 with ZMm -0.5 gives 9.5.
            var worldZ = worldTopZMm is { } topWorldZ ? topWorldZ + section.ZMm : (double?)null;
            if (!TryStackLayerDecision(options, section.Index, worldZ, previewLayer,
                    out var decision, out var final))
                continue;
            // In preview mode, layers other than the previewed one are still processed when
            // cleaning is enabled, so sinceClean reaches the preview layer with the same count a
            // full run would have.
            var emit = !previewLayer.HasValue || section.Index == previewLayer.Value;
            if (!emit && options.CleaningEveryNLayers <= 0)
                continue;
            var raw = new List<Seg>();
            foreach (var e in section.ReadEdges())
            {
                var a = map(e[0], e[1]);
                var b = map(e[2], e[3]);
                raw.Add(new Seg(a.X, a.Y, b.X, b.Y));
            }
            // In relief mode the boundary is derived from frame and raw edges, and a null result
            // aborts with the localized error. Otherwise the raw edges are used directly.
            List<Seg>? boundary = options.Relief
                ? ReliefRemovalBoundary(frame, raw, false) : raw;
            if (boundary is null)
                throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("Relief_CustomOpenSlice"));
            // Empty layers are skipped before the counter below, so they never count toward the
            // cleaning cadence.
            if (boundary.Count == 0)
                continue;
            // Short-circuiting means sinceClean only advances on final, non-deferred layers. With
            // CleaningEveryNLayers = 3 the third such layer cleans and resets the count to 0.
            var networkClean = final && !options.DeferCleaningToMergedPlane &&
                options.CleaningEveryNLayers > 0 && ++sinceClean >= options.CleaningEveryNLayers;
            if (networkClean) sinceClean = 0;
            if (emit)
            {
                var layer = new ReliefLayer
                {
                    Index = section.Index, ZMm = section.ZMm, WorldZMm = worldZ
                };
                var processed = AddProgramGeometry(layer, boundary, boundary, options,
                    decision, true, ct);
                // Deferred plane cleaning and per-layer network cleaning are mutually exclusive
                // for one layer.
                if (final && options.DeferCleaningToMergedPlane)
                    DeferPlaneCleaning(layer, boundary, frame, processed,
                        1.0, center.X, center.Y);
                else if (networkClean)
                    AddCleaning(layer, boundary, frame, processed, 1.0);
                StampLayerTracks(layer, options.SourceSlot, decision.ProcessSlot);
                // Outside preview, only layers whose Index is a multiple of LayerStrideN are
                // yielded; with stride 3 that is 0, 3, 6. Skipped layers have still been computed
                // and counted.
                if (previewLayer.HasValue || options.LayerStrideN <= 1 ||
                    section.Index % options.LayerStrideN == 0)
                {
                    // Points return from the centred frame to output coordinates, and Z is set to
                    // 0.
                    foreach (var tk in layer.Tracks)
                        for (var k = 0; k < tk.Points.Count; k++) tk.Points[k] = new Pnt(tk.Points[k].X + center.X, tk.Points[k].Y + center.Y, 0);
                    yield return layer;
                }
                // A preview stops after its single emitted layer.
                if (previewLayer.HasValue)
                    break;
            }
        }
    }
    /// <summary>按范围与层高计算层数；超出最大层数时扩大层高。</summary>
    public static (int Count, double Pitch) HorizontalPlaneLayout(
        double extent, double pitch, int limit, bool dots = false)
    {
        if (!double.IsFinite(extent) || !double.IsFinite(pitch) ||
            pitch <= 0 || limit < 1)
            throw new ArgumentException(
                "请输入有效的浮雕层数和层高。");
        // A non-positive extent means no planes, and the pitch is returned unchanged.
        if (extent <= 0) return (0, pitch);
        if (dots)
        {
            // Dot mode widens the pitch so the count cannot exceed limit. The count rounds
            // extent/pitch to the nearest integer, with exact halves going down: extent 10, pitch
            // 3 gives ceil(2.833) = 3.
            if (Math.Ceiling(extent / pitch) > limit) pitch = extent / limit;
            return ((int)Math.Max(0, Math.Ceiling((extent - 1e-9) / pitch - 0.5)), pitch);
        }
        // Planes cover both ends, so the count is floor(extent/pitch)+1. BitIncrement keeps an
        // exact multiple that divides to just under an integer from losing a plane: extent 1,
        // pitch 0.25 gives 5. Over the limit, limit planes are spread at extent/(limit-1) so both
        // ends are still hit.
        var n = Math.Floor(Math.BitIncrement(extent / pitch)) + 1;
        return n <= limit ? ((int)n, pitch)
            : (limit, limit > 1 ? extent / (limit - 1) : pitch);
    }
    /// <summary>按第 0 层最近与末层最远顺序给出的厚度平面坐标。</summary>
    public static double HorizontalPlaneOffset(
        double extent, double pitch, int index, bool dots = false)
    {
        // Dot planes sit mid-slab: index 0 is at -0.5·pitch, index 1 at -1.5·pitch.
        if (dots) return -(index + 0.5) * pitch;
        // The first and last planes are moved inside by min(5e-6, extent/4) so they do not lie
        // exactly on a face. With extent 1 and pitch 0.25: index 0 gives -5e-6, index 2 gives
        // -0.5, and index 4 gives 5e-6 - 1.
        var sample = Math.Min(5e-6, extent * 0.25);
        if (index == 0) return -sample;
        var v = index * pitch;
        return v >= Math.BitDecrement(extent) ? sample - extent : -v;
    }
    private static void AddPlanarFill(ReliefLayer layer, List<Seg> region,
        ReliefSliceOptions options, double angle, CancellationToken ct)
    {
        var polys = StitchLoops(region).Select(loop =>
            loop.Select(p => new Pnt2d(p[0], p[1])).ToArray()).ToArray();
        // Cross and any unlisted pattern use Bow hatching; Cross differs only in its second pass.
        var style = options.FillPattern switch
        {
            ReliefFillPattern.Unidirectional => HatchStyle.ZNoConnect,
            ReliefFillPattern.Concentric => HatchStyle.Concentric,
            _ => HatchStyle.Bow
        };
        // Cross runs a second pass rotated by 90°.
        var passes = options.FillPattern == ReliefFillPattern.Cross ? 2 : 1;
        for (var pass = 0; pass < passes; pass++)
        {
            ct.ThrowIfCancellationRequested();
            var cfg = new EngravingConfig
            {
                IsFillEnabled = true,
                IsOutlineEnabled = false,
                Style = style,
                HatchSpacing = options.HatchMm,
                StartAngle = angle + pass * 90,
                OutlineMargin = Math.Max(0, options.SpotSizeMm * 0.5)
            };
            // `current` is reset for each pass, so tracks from the two Cross passes are never
            // joined.
            LaserTrack? current = null;
            foreach (var seg in PreciseHatchAlgorithm.GenerateSegments(polys, cfg))
            {
                ct.ThrowIfCancellationRequested();
                if (seg.Length < 2) continue;
                var first = new Pnt(seg[0].X, seg[0].Y, 0);
                // For connected styles, a segment starting within 1e-10 of the current track's end
                // is appended without its duplicate first point, so the hatch stays one continuous
                // track. ZNoConnect always starts a new track.
                if (style != HatchStyle.ZNoConnect && current is not null &&
                    current.Points[^1].Distance(first) < 1e-10)
                {
                    current.Points.AddRange(seg.Skip(1).Select(p => new Pnt(p.X, p.Y, 0)));
                    continue;
                }
                var points = seg.Select(p => new Pnt(p.X, p.Y, 0)).ToList();
                current = new LaserTrack { FillStyle = style, MarkSpeed = options.MarkSpeed, Points = points };
                layer.Tracks.Add(current);
            }
        }
    }

    /// <summary>用映射函数变换环上的每个坐标点。</summary>
    public static double[] MapRing(double[] ring, Func<double, double, Pnt2d> map)
    {
        // An odd trailing value is not mapped and stays 0 in the output.
        var output = new double[ring.Length];
        for (var i = 0; i + 1 < ring.Length; i += 2)
        {
            var p = map(ring[i], ring[i + 1]);
            output[i] = p.X;
            output[i + 1] = p.Y;
        }
        return output;
    }

    /// <summary>
    /// Grows the box on each axis to include v; the box is passed by ref so its fields are updated
    /// in place.
    /// </summary>
    private static void ExpandBounds(Pnt v, ref BoundingBox3d box)
    {
        box.xmin = Math.Min(box.xmin, v.X); box.ymin = Math.Min(box.ymin, v.Y); box.zmin = Math.Min(box.zmin, v.Z);
        box.xmax = Math.Max(box.xmax, v.X); box.ymax = Math.Max(box.ymax, v.Y); box.zmax = Math.Max(box.zmax, v.Z);
    }
    /// <summary>
    /// Scales millimetre coordinates into Clipper2's 64-bit integer grid.
    /// </summary>
    internal static Clipper2Lib.Point64 ToPoint64(Pnt p) => new(p.X * FootprintCoordinateScale, p.Y * FootprintCoordinateScale);
    internal static Pnt ToPnt((double X, double Y, double Z) p) => new(p.X, p.Y, p.Z);
    /// <summary>
    /// Endpoints on the same side of the plane, where exactly on it counts as below, add nothing.
    /// After ordering by Z, a.Z ≤ plane &lt; b.Z, so the divisor is positive and t lies in [0, 1).
    /// For example, Z 0→2 with plane 0.5 gives t = 0.25.
    /// </summary>
    private static void AddPlaneCrossing(Pnt a, Pnt b, ref PlaneCut cut)
    {
        if (a.Z > cut.plane == b.Z > cut.plane) return;
        if (a.Z > b.Z) (a, b) = (b, a);
        var t = (cut.plane - a.Z) / (b.Z - a.Z);
        cut.crossings.Add(new Pnt(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, cut.plane));
    }

    public sealed partial class CustomPathCache : IDisposable
    {
        /// <summary>
        /// Guards the file handles and cache keys.
        /// </summary>
        private readonly object _sync = new();
        private FileStream? _sections, _paths;
        private string? _geometryKey;
        private FillKey? _fillKey;

        /// <summary>
        /// Creates a uniquely named temp file that is deleted when the stream closes. Sharing Read
        /// and Delete lets Reader open a second handle.
        /// </summary>
        private static FileStream NewFile()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            return new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite,
                FileShare.Read | FileShare.Delete, 65536,
                FileOptions.DeleteOnClose | FileOptions.SequentialScan);
        }
        /// <summary>
        /// Opens an independent read handle with its own position, so reading does not move the
        /// writer. ReadWrite|Delete sharing is required because the writer stays open.
        /// </summary>
        private static BinaryReader Reader(FileStream file)
            => new(new FileStream(file.Name, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 65536,
                FileOptions.SequentialScan));

        public void Dispose()
        {
            lock (_sync)
            {
                _paths?.Dispose();
                _sections?.Dispose();
                _paths = _sections = null;
                _geometryKey = null;
            }
        }
        /// <summary>
        /// Hashes triangle vertices, stock contours and layout options, checking cancellation every
        /// 4096 triangles. While hashing it also collects XY bounds for the centre and fit scale:
        /// field 100, fit 0.8 and a 40×20 span give 80/40 = 2. A fit fraction of 0 or less gives
        /// scale 1.
        /// </summary>
        private static string GeometryKey(IReadOnlyList<(Pnt A, Pnt B, Pnt C)> mesh,
            ReliefSliceOptions o, CancellationToken ct, out double cx, out double cy,
            out double scale)
        {
            using var sha = SHA256.Create();
            using var crypto = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write);
            using var buffered = new BufferedStream(crypto, 64 * 1024);
            var xmin = double.PositiveInfinity; var ymin = xmin; var xmax = -xmin; var ymax = -xmin;
            using var w = new BinaryWriter(buffered, System.Text.Encoding.UTF8, true);
            void Point(Pnt p)
            {
                w.Write(p.X); w.Write(p.Y); w.Write(p.Z);
                xmin = Math.Min(xmin, p.X); xmax = Math.Max(xmax, p.X);
                ymin = Math.Min(ymin, p.Y); ymax = Math.Max(ymax, p.Y);
            }
            w.Write(mesh.Count);
            for (var i = 0; i < mesh.Count; i++)
            {
                if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
                var (a, b, c) = mesh[i];
                Point(a); Point(b); Point(c);
            }
            foreach (var contour in o.CustomStockContours)
            {
                w.Write(contour.Length);
                foreach (var value in contour) w.Write(value);
            }
            w.Write(o.FieldMm); w.Write(o.FitFraction); w.Write(o.LayerHeightMm);
            w.Write(o.MaxLayers);
            var legacy = UsesLegacyLayerWindow(o);
            // Outside the legacy window, fixed bounds are hashed instead, so LayerStart and
            // LayerEnd then do not change the key.
            w.Write(legacy ? o.LayerStart : 0);
            w.Write(legacy ? o.LayerEnd : int.MaxValue);
            w.Write(o.ZStartMm); w.Write(o.ZEndMm);
            w.Write(o.StockTopZMm); w.Write(o.StockBottomZMm); w.Write(o.BottomUp);
            // Each layer is flushed in turn, and FlushFinalBlock must run before sha.Hash is read.
            w.Flush();
            buffered.Flush();
            crypto.FlushFinalBlock();
            cx = (xmin + xmax) / 2;
            cy = (ymin + ymax) / 2;
            scale = o.FitFraction > 0
                ? o.FieldMm * o.FitFraction
                    / Math.Max(1e-9, Math.Max(xmax - xmin, ymax - ymin))
                : 1;
            return Convert.ToHexString(sha.Hash!);
        }
        /// <summary>
        /// Writes the index, a placeholder long, Z, world Z, then every track's flags, slots and XY
        /// points; point Z is not stored. The placeholder is back-patched with the absolute end
        /// offset so a reader can skip the layer. This needs a seekable stream and a non-null
        /// WorldZMm.
        /// </summary>
        private static void WriteLayer(BinaryWriter w, ReliefLayer layer,
            CancellationToken ct)
        {
            w.Write(layer.Index);
            var countPosition = w.BaseStream.Position;
            w.Write(0L);
            w.Write(layer.ZMm);
            w.Write(layer.WorldZMm!.Value);
            w.Write(layer.Tracks.Count);
            foreach (var track in layer.Tracks)
            {
                ct.ThrowIfCancellationRequested();
                w.Write((int)track.FillStyle);
                w.Write(track.IsCleaning);
                w.Write(track.IsClosed);
                w.Write(track.MarkSpeed);
                w.Write(track.ReliefSourceSlot);
                w.Write(track.ReliefProcessSlot);
                w.Write(track.Points.Count);
                foreach (var point in track.Points)
                {
                    w.Write(point.X);
                    w.Write(point.Y);
                }
            }
            var end = w.BaseStream.Position;
            w.BaseStream.Position = countPosition;
            w.Write(end);
            w.BaseStream.Position = end;
        }
        private sealed partial record FillKey(ReliefFillPattern Pattern, double Hatch, double Angle,
            double Increment, double Spot, bool Outline, double Connect, int CleanEvery,
            bool Auto, bool Whole, ReliefFrameShape Shape, double Radius, double CleanAngle,
            double CleanHatch, bool CleanOutline, ReliefProcessingProgram Program,
            int SourceSlot, double Speed);
    }
}
