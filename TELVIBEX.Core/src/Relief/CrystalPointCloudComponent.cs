/*
 * Stores a point cloud in a document component as a compressed binary blob and turns it into laser
 * relief layers. Create adopts or copies the points, records their bounds and encodes them.
 * GetSourcePoints lazily decodes the blob and caches it, and setting PointData clears that cache.
 * GetMappedPoints stretches the cloud per axis into a mesh's local bounds and GetWorldPoints
 * applies the body's transformation. BuildLayers slices points into Z layers, each with one
 * dot-mode track thinned to one point per pitch cell; continuous scanning is rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Components;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Relief
{
    /// <summary>
    /// Document payload holding a crystal source point cloud, serialized as one
    /// compressed little-endian float32 blob. At most 2,000,000 points per cloud.
    /// </summary>
    [SerializeType]
    public sealed class CrystalPointCloudComponent : Component
    {
        /// <summary>
        /// Written first in every blob; Decode refuses data whose first Int32 differs.
        /// </summary>
        private const int Magic = 0x31504358;
        private byte[] _pointData = Array.Empty<byte>();
        /// <summary>
        /// Null means the blob must be decoded on next access.
        /// </summary>
        private List<Pnt> _sourcePoints;

        /// <summary>
        /// Min/max pairs in the order x0,x1,y0,y1,z0,z1, as produced by Bounds.
        /// </summary>
        [SerializeMember] public double[] SourceBounds { get; set; } = Array.Empty<double>();
        [SerializeMember] public string SourcePath { get; set; }
        [SerializeMember]
        public byte[] PointData
        {
            get => _pointData;
            // Null becomes an empty array, and new bytes drop the cache so the next read decodes
            // them.
            set { _pointData = value ?? Array.Empty<byte>(); _sourcePoints = null; }
        }
        /// <summary>
        /// Compared with the count in the blob header when decoding, but only when it is positive.
        /// </summary>
        [SerializeMember] public int PointCount { get; set; }

        public static CrystalPointCloudComponent Create(IReadOnlyList<Pnt> points, string sourcePath)
        {
            if (points == null || points.Count == 0)
                throw new ArgumentException("Point cloud is empty.", nameof(points));
            if (points.Count > 2_000_000)
                throw new InvalidDataException($"Point count exceeds {2_000_000:N0}.");
            // A List<Pnt> argument is kept by reference and served by GetSourcePoints; other list
            // types are copied.
            var copy = points as List<Pnt> ?? new List<Pnt>(points);
            // Initializers run in order, so _sourcePoints is set after the PointData setter has
            // cleared it; reversing them would force a decode.
            return new CrystalPointCloudComponent
            {
                SourcePath = sourcePath,
                PointCount = copy.Count,
                SourceBounds = Bounds(copy),
                PointData = Encode(copy),
                _sourcePoints = copy
            };
        }

        public IReadOnlyList<Pnt> GetSourcePoints()
        {
            // Decoded points carry float32 precision, unlike the list cached by Create.
            _sourcePoints ??= Decode(PointData, PointCount);
            return _sourcePoints;
        }

        public List<Pnt> GetMappedPoints(MeshShape mesh)
        {
            IReadOnlyList<Pnt> src = GetSourcePoints();
            // An empty cloud, a null mesh or a mesh without local bounds gives an empty list
            // instead of throwing.
            if (src.Count == 0 || mesh == null ||
                !mesh.TryGetLocalBounds(out double target0, out double target1, out double target2,
                    out double target3, out double target4, out double target5))
                return new List<Pnt>();
            // Stored bounds are used when they hold at least six values; otherwise bounds are
            // recomputed from the points.
            double[] sourceBounds = SourceBounds is { Length: >= 6 } ? SourceBounds : Bounds(src);
            // Each axis scales on its own, so the cloud is stretched non-uniformly. Source X 0..10
            // into target -5..15 gives sx=2, and X=3 maps to -5+3*2=1.
            double sx = Ratio(target1 - target0, sourceBounds[1] - sourceBounds[0]);
            double sy = Ratio(target3 - target2, sourceBounds[3] - sourceBounds[2]);
            double sz = Ratio(target5 - target4, sourceBounds[5] - sourceBounds[4]);
            var points = new List<Pnt>(src.Count);
            foreach (Pnt p in src)
                points.Add(new Pnt(
                    target0 + (p.X - sourceBounds[0]) * sx,
                    target2 + (p.Y - sourceBounds[2]) * sy,
                    target4 + (p.Z - sourceBounds[4]) * sz));
            return points;
        }

        public List<Pnt> GetWorldPoints(Body body)
        {
            // Only a body whose shape is a MeshShape yields points; a null body or other shape
            // gives an empty list.
            if (body?.Shape is not MeshShape mesh) return new List<Pnt>();
            List<Pnt> points = GetMappedPoints(mesh);
            Trsf transform = body.GetTransformation();
            // Mapped points are in mesh-local space; the body's transformation places them in
            // world space.
            for (int i = 0; i < points.Count; ++i) points[i] = points[i].Transformed(transform);
            return points;
        }

        public List<ReliefLayer> BuildWorldLayers(Body body, double layerHeightMm, double dotPitchMm,
            double dotDurationMs, bool bottomUp, bool continuousScan = false)
        {
            ValidateExecutionMode(continuousScan);
            // After validation continuousScan can only be false, so false is passed on.
            return BuildLayers(GetWorldPoints(body), layerHeightMm, dotPitchMm,
                dotDurationMs, bottomUp, false);
        }

        public static List<ReliefLayer> BuildLayers(IReadOnlyList<Pnt> points, double layerHeightMm,
            double dotPitchMm, double dotDurationMs, bool bottomUp, bool continuousScan = false)
        {
            ValidateExecutionMode(continuousScan);
            if (points == null || points.Count == 0) return new List<ReliefLayer>();
            if (points.Count > 2_000_000)
                throw new InvalidDataException($"Point count exceeds the x86 limit ({2_000_000:N0}).");
            if (!double.IsFinite(layerHeightMm) || !double.IsFinite(dotPitchMm) ||
                !double.IsFinite(dotDurationMs))
                throw new InvalidDataException("Point-cloud layer settings must be finite.");
            // Tiny positive minimums keep the divisions below off zero and negative divisors.
            double layerHeight = Math.Max(0.0001, layerHeightMm);
            double pitch = Math.Max(0.001, dotPitchMm);
            double topZ = double.NegativeInfinity;
            foreach (Pnt p in points)
            {
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))
                    throw new InvalidDataException("Point cloud contains a non-finite coordinate.");
                topZ = Math.Max(topZ, p.Z);
            }
            // The sorted keys give ascending layer index, top layer first, with no later sort.
            var buckets = new SortedDictionary<int, LayerBucket>();
            foreach (Pnt point in points)
            {
                // Index counts layers down from the highest point, rounded to the nearest. With
                // topZ 5, height 0.1 and Z 4.76 the raw value is 2.4, giving layer 2.
                double rawIndex = Math.Round((topZ - point.Z) / layerHeight, MidpointRounding.AwayFromZero);
                // A wide Z span over a tiny layer height can exceed the int range.
                if (!double.IsFinite(rawIndex) || rawIndex > int.MaxValue)
                    throw new InvalidDataException("Point-cloud layer range is too large.");
                int index = Math.Max(0, (int)rawIndex);
                if (!buckets.TryGetValue(index, out LayerBucket bucket))
                {
                    bucket = new LayerBucket(pitch);
                    buckets.Add(index, bucket);
                }
                bucket.Add(point);
            }
            var layers = new List<ReliefLayer>(buckets.Count);
            foreach (KeyValuePair<int, LayerBucket> item in buckets)
            {
                if (item.Value.Points.Count == 0) continue;
                // ZMm is depth below the top point, zero or negative, not absolute Z.
                var layer = new ReliefLayer { Index = item.Key, ZMm = -item.Key * layerHeight };
                // The bucket has already flattened these points to Z=0; the layer carries the
                // height.
                layer.Tracks.Add(new LaserTrack
                {
                    Points = item.Value.Points,
                    IsPointCloud = true,
                    IsDotMode = true,
                    DotDurationMs = Math.Max(0, dotDurationMs),
                    StitchTolerance = 0
                });
                layers.Add(layer);
            }
            // Reversing puts the deepest layer first.
            if (bottomUp) layers.Reverse();
            return layers;
        }

        public static void ValidateExecutionMode(bool continuousScan)
        {
            if (continuousScan)
                throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.T("Relief_PointSourceRequiresPointMode"));
        }

        /// <summary>
        /// A near-zero source span keeps scale 1, so a flat axis is only shifted.
        /// </summary>
        private static double Ratio(double target, double source) =>
            source > 1e-12 ? target / source : 1;

        /// <summary>
        /// An empty list returns infinities, since no extreme moves off its start value.
        /// </summary>
        public static double[] Bounds(IReadOnlyList<Pnt> points)
        {
            double x0 = double.PositiveInfinity, x1 = double.NegativeInfinity;
            double y0 = double.PositiveInfinity, y1 = double.NegativeInfinity;
            double z0 = double.PositiveInfinity, z1 = double.NegativeInfinity;
            foreach (Pnt p in points)
            {
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))
                    throw new InvalidDataException("Point cloud contains a non-finite coordinate.");
                x0 = Math.Min(x0, p.X); x1 = Math.Max(x1, p.X);
                y0 = Math.Min(y0, p.Y); y1 = Math.Max(y1, p.Y);
                z0 = Math.Min(z0, p.Z); z1 = Math.Max(z1, p.Z);
            }
            return new[] { x0, x1, y0, y1, z0, z1 };
        }

        private static byte[] Encode(IReadOnlyList<Pnt> points)
        {
            using var stream = new MemoryStream();
            // The 8-byte header stays uncompressed so Decode can read it before opening its
            // DeflateStream; leaveOpen keeps the MemoryStream usable.
            using (var header = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                header.Write(Magic);
                header.Write(points.Count);
            }
            // Closing the deflate stream at the end of this block flushes the compressed tail,
            // which must happen before ToArray.
            using (var deflate = new DeflateStream(stream, CompressionLevel.Optimal, leaveOpen: true))
            using (var writer = new BinaryWriter(deflate, Encoding.UTF8, leaveOpen: true))
                foreach (Pnt p in points)
                {
                    // Values beyond float range would cast to infinity and then fail Decode's
                    // finiteness check, so they are rejected here.
                    if (Math.Abs(p.X) > float.MaxValue ||
                        Math.Abs(p.Y) > float.MaxValue ||
                        Math.Abs(p.Z) > float.MaxValue)
                        throw new InvalidDataException(
                            "Point coordinate exceeds the document format range.");
                    // Each point is 12 bytes before compression, little-endian float32 as
                    // BinaryWriter writes them.
                    writer.Write((float)p.X);
                    writer.Write((float)p.Y);
                    writer.Write((float)p.Z);
                }

            return stream.ToArray();
        }

        private static List<Pnt> Decode(byte[] data, int expectedCount)
        {
            // Fewer than 8 bytes cannot hold the header.
            if (data == null || data.Length < 8)
                throw new InvalidDataException("Crystal point data is missing.");
            using var stream = new MemoryStream(data, writable: false);
            int magic, count;
            using (var header = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
            {
                magic = header.ReadInt32();
                count = header.ReadInt32();
            }
            if (magic != Magic)
                throw new InvalidDataException("Crystal point data has an unsupported format.");
            // A non-positive expectedCount skips the check against PointCount.
            if (count <= 0 || count > 2_000_000 ||
                (expectedCount > 0 && count != expectedCount))
                throw new InvalidDataException("Crystal point count is invalid.");
            using var deflate = new DeflateStream(stream, CompressionMode.Decompress, leaveOpen: true);
            // A truncated stream makes ReadSingle throw instead of returning short data.
            using var reader = new BinaryReader(deflate);
            var points = new List<Pnt>(count);
            for (int i = 0; i < count; ++i)
            {
                var p = new Pnt(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))
                    throw new InvalidDataException("Point cloud contains a non-finite coordinate.");
                points.Add(p);
            }
            return points;
        }

        /// <summary>
        /// Keeps only the first point that falls in each pitch-sized XY grid cell of one layer.
        /// </summary>
        private sealed class LayerBucket
        {
            private readonly double _pitch;
            private readonly HashSet<(long, long)> _occupied = new HashSet<(long, long)>();
            internal readonly List<Pnt> Points = new List<Pnt>();
            internal LayerBucket(double pitch) => _pitch = pitch;
            internal void Add(Pnt point)
            {
                // De-duplicate physical dots inside the laser spot resolution.
                var key = ((long)Math.Round(point.X / _pitch), (long)Math.Round(point.Y / _pitch));
                // With pitch 0.05, X 0.11 and 0.12 give 2.2 and 2.4, both cell 2, so the second
                // point is dropped; Z is reset to 0.
                if (_occupied.Add(key)) Points.Add(new Pnt(point.X, point.Y, 0));
            }
        }
    }
}
