/*
 * Builds relief layers in two cached stages kept in streams from NewFile: mesh sections, keyed by
 * geometry, and per-layer laser tracks, keyed by fill settings. A later call reuses whichever
 * stage still matches its key. Read rebuilds a stage under the shared lock only when its key
 * changes, then streams layers from the track stage without holding the lock. SectionTriangleIndex
 * groups triangles by Z band so that each slice tests only triangles near its height, and
 * SliceMeshEdge gives an edge one canonical endpoint order.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Clipper2Lib;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Relief;

public static partial class ReliefSlicer {
    public sealed partial class CustomPathCache : IDisposable {
        private sealed partial record FillKey;
        /// <summary>
        /// This is an iterator, so cancellation, validation and any cache rebuild only run when
        /// enumeration begins, not when Read is called.
        /// </summary>
        internal IEnumerable<ReliefLayer> Read(IReadOnlyList<(Pnt A, Pnt B, Pnt C)> mesh,
            ReliefSliceOptions o, CancellationToken ct) {
            ct.ThrowIfCancellationRequested();
            if (mesh == null || mesh.Count == 0) yield break;
            // A null CustomStockContours gives null, and null != false is true, so both a missing
            // contour list and any null ring throw.
            if (o.CustomStockContours?.Any(ring => ring == null) != false)
                throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("Relief_CustomSelect"));
            // minx, miny and boundaryScale come from the geometry stage and are also used for the
            // cleaning frame and for shifting points on output.
            var key = GeometryKey(mesh, o, ct, out double minx, out double miny, out double boundaryScale);
            // FillKey holds the options that shape the track stage, so changing only these
            // rebuilds tracks while reusing the sections.
            var fill = new FillKey(o.FillPattern, o.HatchMm, o.Angle0Deg, o.AngleIncDeg, o.SpotSizeMm,
                o.ContourEnabled, o.AutoConnectMm, o.CleaningEveryNLayers, o.CleaningAutoSize, o.CleaningWholeArea,
                o.CleaningShape, o.CleaningRadiusMm, o.CleaningAngleDeg, o.CleaningHatchMm, o.CleaningContourEnabled, o.Program ?? ReliefProcessingProgram.Legacy,
                o.SourceSlot, o.MarkSpeed);
            BinaryReader reader;
            // _sections, _paths and both keys are shared across calls, and this lock keeps the
            // check-and-replace steps together; the final reader is taken before the lock is
            // released.
            lock (_sync) {
                ct.ThrowIfCancellationRequested();
                if (_sections == null || _geometryKey != key) {
                    var sections = NewFile();
                    try {
                        using var writer = new BinaryWriter(sections, Encoding.UTF8, true);
                        // Records are written by the callback, so the empty loop only drives
                        // SliceMesh. Each record is an int index, two doubles, an int segment
                        // count, then four doubles per segment.
                        foreach (var _ in SliceMesh(mesh, o, ct, (index, z, world, region) => {
                            writer.Write(index);
                            writer.Write(z);
                            writer.Write(world);
                            writer.Write(region.Count);
                            foreach (var s in region) { writer.Write(s.Ax); writer.Write(s.Ay); writer.Write(s.Bx); writer.Write(s.By); }
                        })) { }
                        writer.Flush();
                    } catch { sections.Dispose(); throw; }
                    // New sections make the old tracks stale, so _paths is dropped and the track
                    // stage always rebuilds after this.
                    _sections?.Dispose(); _sections = sections; _geometryKey = key; _paths?.Dispose(); _paths = null;
                }
                if (_paths == null || _fillKey != fill) {
                    var paths = NewFile();
                    try {
                        var frame = CustomFrame(o.CustomStockContours, minx, miny, boundaryScale);
                        using var input = Reader(_sections!);
                        using var writer = new BinaryWriter(paths, Encoding.UTF8, true);
                        int counter = 0;
                        while (input.BaseStream.Position < input.BaseStream.Length) {
                            ct.ThrowIfCancellationRequested();
                            var layer = new ReliefLayer { Index = input.ReadInt32(), ZMm = input.ReadDouble(), WorldZMm = input.ReadDouble() };
                            int count = input.ReadInt32();
                            // A rejected layer is skipped by seeking past its segments; for
                            // example, count 10 skips 10 × 4 × 8 = 320 bytes.
                            if (!TryLayerDecision(o, layer.Index, out var rawDecision)) {
                                input.BaseStream.Seek((long)count * 4 * sizeof(double), SeekOrigin.Current); continue;
                            }
                            var region = new List<Seg>(count);
                            for (int i = 0; i < count; i++) region.Add(new Seg(input.ReadDouble(), input.ReadDouble(), input.ReadDouble(), input.ReadDouble()));
                            var motion = AddProgramGeometry(layer, region, region, o, rawDecision, false, ct);
                            // The counter counts only accepted layers, so with N = 3 cleaning is
                            // added on the 3rd, 6th and later accepted layers.
                            if (o.CleaningEveryNLayers > 0 && ++counter >= o.CleaningEveryNLayers) { AddCleaning(layer, region, frame, motion, boundaryScale); counter = 0; }
                            StampLayerTracks(layer, o.SourceSlot, rawDecision.ProcessSlot);
                            // The record layout must match the reading loop below: index, offset
                            // of the next record, two Z values, track count, then each track's
                            // header and points.
                            WriteLayer(writer, layer, ct);
                        }
                        writer.Flush();
                    } catch { paths.Dispose(); throw; }
                    _paths?.Dispose(); _paths = paths; _fillKey = fill;
                }
                reader = Reader(_paths!);
            }
            using (reader) {
                // With HonorWorldXY the stored points are shifted back by minx and miny; otherwise
                // they are returned as stored.
                var rescale = o.HonorWorldXY;
                while (reader.BaseStream.Position < reader.BaseStream.Length) {
                    ct.ThrowIfCancellationRequested();
                    int index = reader.ReadInt32();
                    long next = reader.ReadInt64();
                    // The stored offset lets a stride skip a whole layer without reading its
                    // tracks; stride 2 keeps indices 0, 2, 4 and so on.
                    if (o.LayerStrideN > 1 && index % o.LayerStrideN != 0) { reader.BaseStream.Position = next; continue; }
                    var layer = new ReliefLayer { Index = index, ZMm = reader.ReadDouble(), WorldZMm = reader.ReadDouble() };
                    int tc = reader.ReadInt32();
                    for (int t = 0; t < tc; t++) {
                        ct.ThrowIfCancellationRequested();
                        var track = new LaserTrack { FillStyle = (HatchStyle)reader.ReadInt32(), IsCleaning = reader.ReadBoolean(), IsClosed = reader.ReadBoolean(), MarkSpeed = reader.ReadDouble(), ReliefSourceSlot = reader.ReadInt32(), ReliefProcessSlot = reader.ReadInt32() };
                        int pc = reader.ReadInt32(); track.Points = new(pc);
                        // Output points are planar and always get Z 0; layer height is carried by
                        // ZMm and WorldZMm.
                        for (int p = 0; p < pc; p++) track.Points.Add(new Pnt(reader.ReadDouble() + (rescale ? minx : 0), reader.ReadDouble() + (rescale ? miny : 0), 0));
                        layer.Tracks.Add(track);
                    }
                    yield return layer;
                }
            }
        }
    }

    /// <summary>
    /// Mutable segment from (Ax, Ay) to (Bx, By), stored as four doubles in the section stream.
    /// </summary>
    private struct Seg(double ax, double ay, double bx, double by) {
        public double Ax = ax, Ay = ay, Bx = bx, By = by;
    }

    /// <summary>
    /// Grid cell at (Gx, Gy) holding its points, with a Next link and a Visited flag for callers to
    /// use.
    /// </summary>
    private sealed class DotCellBucket(int gx, int gy) {
        public int Gx { get; } = gx;
        public int Gy { get; } = gy;
        public int Next { get; set; }
        public bool Visited { get; set; }
        public List<Pnt> Points { get; } = [];
    }
    private readonly record struct SliceMeshEdge(
        (double X, double Y, double Z) Start,
        (double X, double Y, double Z) End) {
        /// <summary>
        /// Endpoints are ordered by X, then Y, then Z, so the same edge from either neighbouring
        /// triangle gives an equal value; direction is 1 when a comes first or equals b, and -1
        /// when they were swapped.
        /// </summary>
        internal static SliceMeshEdge Create(Pnt a, Pnt b, out int direction) {
            var start = (a.X, a.Y, a.Z);
            var end = (b.X, b.Y, b.Z);
            direction = start.CompareTo(end) <= 0 ? 1 : -1;
            return direction == 1
                ? new SliceMeshEdge(start, end)
                : new SliceMeshEdge(end, start);
        }
    }

    /// <summary>
    /// Holds each triangle in one list only: either the bands its Z range touches or, when it spans
    /// too many bands, a list of long triangles that is checked at every height.
    /// </summary>
    private sealed class SectionTriangleIndex {
        private const int MaxBandsPerTriangle = 4;
        private readonly List<(Pnt A, Pnt B, Pnt C)> _triangles;
        private readonly List<int>[] _bands;
        private readonly List<int> _longTriangles = [];
        private readonly double _bottom;
        private readonly double _top;
        private readonly double _bandsPerMm;
        private readonly CancellationToken _cancellation;

        internal SectionTriangleIndex(List<(Pnt A, Pnt B, Pnt C)> triangles, double bottom, double top,
            int planeCount, CancellationToken cancellation) {
            _triangles = triangles;
            _bottom = bottom;
            _top = top;
            _cancellation = cancellation;
            // The band count follows the plane count but is kept between 1 and 256.
            _bands = new List<int>[Math.Clamp(planeCount, 1, 256)];
            // For example, 100 bands over a 50 mm range gives 2 bands per mm; an empty or inverted
            // range gives 0.
            _bandsPerMm = top > bottom ? _bands.Length / (top - bottom) : 0;
            // Small meshes, fewer than 16 bands or an empty range leave the bands empty, and
            // SliceAt applies the same test to fall back to a full scan.
            if (triangles.Count < 16384 || _bands.Length < 16 || top <= bottom)
                return;
            for (int i = 0; i < triangles.Count; i++) {
                if ((i & 4095) == 0)
                    cancellation.ThrowIfCancellationRequested();
                var triangle = triangles[i];
                double minZ = Math.Min(triangle.A.Z, Math.Min(triangle.B.Z, triangle.C.Z));
                double maxZ = Math.Max(triangle.A.Z, Math.Max(triangle.B.Z, triangle.C.Z));
                // Flat triangles go into no band and are never tested by an indexed slice.
                if (minZ == maxZ) continue;
                int firstBand = Band(minZ);
                int lastBand = Band(maxZ);
                // For example, first band 2 and last band 6 differ by 4, so the triangle goes to
                // the long list instead of five band lists.
                if (lastBand - firstBand >= MaxBandsPerTriangle) _longTriangles.Add(i);
                else for (int band = firstBand; band <= lastBand; band++)
                        (_bands[band] ??= []).Add(i);
            }
        }

        private int Band(double z) {
            // The clamp keeps z at or past _top in the last band; with bottom 0 and 2 bands per
            // mm, z 10.3 maps to band 20.
            return Math.Clamp((int)((z - _bottom) * _bandsPerMm), 0, _bands.Length - 1);
        }

        internal List<Seg> SliceAt(double z) {
            var sections = new List<Seg>();
            // Only heights in (bottom, top] are sliced; other heights give an empty list.
            if (z <= _bottom || z > _top) return sections;
            if (_triangles.Count < 16384 || _bands.Length < 16 || _top <= _bottom) {
                for (int i = 0; i < _triangles.Count; i++) {
                    if ((i & 4095) == 0)
                        _cancellation.ThrowIfCancellationRequested();
                    AddTriangleSection(_triangles[i], z, sections);
                }
                return sections;
            }

            var candidates = _bands[Band(z)];
            int count = candidates?.Count ?? 0;
            int regularIndex = 0;
            int longIndex = 0;
            // Both lists were filled in rising triangle order, so this merge tests triangles in
            // the same order as a full scan, and no triangle is tested twice.
            while (regularIndex < count || longIndex < _longTriangles.Count) {
                if (((regularIndex + longIndex) & 4095) == 0)
                    _cancellation.ThrowIfCancellationRequested();
                int triangleIndex = regularIndex < count &&
                    (longIndex == _longTriangles.Count || candidates![regularIndex] < _longTriangles[longIndex])
                    ? candidates![regularIndex++]
                    : _longTriangles[longIndex++];
                AddTriangleSection(_triangles[triangleIndex], z, sections);
            }
            return sections;
        }
    }
}
