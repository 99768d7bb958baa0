/*
 * Caches the dot positions that dot-fill slicing produces, so later runs can replay them without
 * slicing the mesh again. ComputeKey hashes the quantised mesh and the options that shape the
 * dots. Build runs the slicer once with the replay-only options reset, and packs each layer as a
 * 24-byte header followed by deflated varint deltas, grouping layers into chunks of about 8 MB.
 * ReadLayers gets the layer positions from Entries, which parses and checks the chunks once and
 * keeps the result until Chunks is reassigned. It then rebuilds each layer as a single dot-mode
 * track using the caller's speeds, order, stride and XY shift.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Components;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Relief
{
    /// <summary>
    /// Per-layer dot clouds stored once in a blueprint and reused until the mesh or the
    /// option set that shapes the dot layout changes. The cache is held to the x86 document budget.
    /// </summary>
    [SerializeType]
    public sealed partial class ReliefDotCloudComponent : Component
    {
        private const int LayerMagic = 0x3143_4458; // "XDC1"
        /// <summary>
        /// Header layout, little-endian: magic (4), layer index (4), Z in mm as raw double bits
        /// (8), point count (4), deflated body length (4), 24 bytes in all.
        /// </summary>
        private const int LayerHeaderBytes = 4 + 4 + 8 + 4 + 4;
        /// <summary>
        /// Coordinates are stored as whole micrometres, so 1.5 mm is written as 1500 and replayed
        /// positions lie on a 1 µm grid.
        /// </summary>
        private const double MicronsPerMm = 1000.0;
        /// <summary>
        /// 134,217,728 bytes, checked against the total of all chunk lengths both while Build
        /// writes and when Chunks is assigned.
        /// </summary>
        public const long MaximumStoredBytes = 128L * 1024L * 1024L;
        /// <summary>
        /// Counts the dots of one layer summed over all its tracks; Build and Entries both reject
        /// layers with more.
        /// </summary>
        public const int MaximumPointsPerLayer = 1_000_000;
        private const int MaximumLayerCount = 100_000;
        /// <summary>
        /// Layers are appended to one buffer until it reaches this size, and then the buffer
        /// becomes a chunk. A layer is never split, so a chunk can exceed 8 MB by up to one layer's
        /// bytes.
        /// </summary>
        private const int ChunkTargetBytes = 8 * 1024 * 1024;

        /// <summary>
        /// Parsed layer positions built by Entries; null means not yet parsed, and the Chunks
        /// setter resets it so newly assigned data is parsed again.
        /// </summary>
        private List<LayerEntry> _entries;

        /// <summary>
        /// SHA-256 fingerprint of the triangle soup and of every option the stored layers depend on.
        /// </summary>
        [SerializeMember(ExcludeFromCopyPaste = true)]
        public string Key { get; set; } = "";
        /// <summary>Packed per-layer coordinate streams.</summary>
        [SerializeMember(ExcludeFromCopyPaste = true)]
        public List<byte[]> Chunks
        {
            get => _chunks;
            set
            {
                // A null assignment becomes an empty list, so _chunks is never null.
                var safe = value ?? [];
                // Both limits are checked before the data is accepted, so an oversized document
                // fails on load rather than during replay; null chunks count as zero bytes.
                if (safe.Count > MaximumLayerCount
                    || safe.Sum(static chunk => (long)(chunk?.Length ?? 0)) > MaximumStoredBytes)
                {
                    throw new InvalidDataException("Point-cloud cache exceeds the x86 document budget (128 MB).");
                }
                _chunks = safe;
                _entries = null;
            }
        }
        private List<byte[]> _chunks = [];
        /// <summary>
        /// Written by Build and serialized with the chunks; Entries requires the parsed layer and
        /// point totals to equal these values exactly.
        /// </summary>
        [SerializeMember(ExcludeFromCopyPaste = true)] public int LayerCount { get; set; } = 0;
        [SerializeMember(ExcludeFromCopyPaste = true)] public long PointCount { get; set; } = 0;
        /// <summary>
        /// Recomputed on each call by summing chunk lengths.
        /// </summary>
        public long StoredBytes => _chunks.Sum(static chunk => (long)(chunk?.Length ?? 0));

        /// <summary>
        /// Only dot-fill jobs that fire discrete dots qualify; continuous dot scanning and non-dot
        /// jobs return false, and Build rejects them.
        /// </summary>
        public static bool IsCacheable(ReliefSliceOptions o) => o != null && o.DotFill && !o.DotScanContinuous;

        /// <summary>
        /// An empty key never matches, and neither does a component without chunks, so a build that
        /// produced no layers always counts as a miss.
        /// </summary>
        public bool Matches(string key) => !string.IsNullOrEmpty(key) && Key == key && _chunks.Count > 0;

        /// <summary>
        /// Stable fingerprint of the engraving: the mesh, quantised to 1 nm relative to its XY centre,
        /// and every option except those listed in <see cref="KeyExcludedOptions"/>.
        /// </summary>
        public static string ComputeKey(IReadOnlyList<(Pnt a, Pnt b, Pnt c)> tris, ReliefSliceOptions o)
        {
            // A missing mesh or missing options give an empty key, which Matches never accepts.
            if (tris == null || tris.Count == 0 || o == null) return "";
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(Encoding.UTF8.GetBytes(DescribeOptions(o)));

            // XY are hashed relative to the mesh centre, so moving the whole mesh in XY leaves the
            // key unchanged; Z is hashed as it is.
            var (cx, cy) = XyCenter(tris);
            // Each triangle adds 9 values of 8 bytes, 72 bytes, so this 73,728-byte buffer holds
            // exactly 1,024 triangles and fills to its length without overrunning.
            var buffer = new byte[24 * 1024 * 3];
            var used = 0;
            void Put(Pnt p) { Write(p.X - cx); Write(p.Y - cy); Write(p.Z); }
            // The value is scaled by 1,000,000 and rounded, e.g. 0.0000004 becomes 0 and 0.0000006
            // becomes 1.
            void Write(double value)
            {
                // Quantise to 1 nm so rounding noise does not change the key. Integers,
                // not formatted floats.
                System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(
                    buffer.AsSpan(used), (long)Math.Round(value * 1_000_000.0));
                used += 8;
            }
            foreach (var (a, b, c) in tris)
            {
                Put(a); Put(b); Put(c);
                // The buffer is flushed only when it is full. Checking after each whole triangle
                // is enough because the buffer size is a multiple of 72.
                if (used == buffer.Length) { hash.AppendData(buffer, 0, used); used = 0; }
            }
            // Hashes the last partly filled buffer.
            if (used > 0) hash.AppendData(buffer, 0, used);
            // The result is 64 uppercase hex characters.
            return Convert.ToHexString(hash.GetHashAndReset());
        }

        /// <summary>
        /// Options the stored layers do not depend on: replay order, world-XY shift, layer stride,
        /// the progress callback and the speeds and durations applied when the layers are replayed.
        /// </summary>
        private static readonly string[] KeyExcludedOptions =
        [
            nameof(ReliefSliceOptions.BottomUp),
            nameof(ReliefSliceOptions.HonorWorldXY),
            nameof(ReliefSliceOptions.LayerStrideN),
            nameof(ReliefSliceOptions.Progress),
            nameof(ReliefSliceOptions.MarkSpeed),
            nameof(ReliefSliceOptions.DotDurationMs),
            nameof(ReliefSliceOptions.DotScanSpeedMmPerS),
        ];

        private static string DescribeOptions(ReliefSliceOptions o)
        {
            // Reflection over every public field: a field added later is keyed automatically rather
            // than silently colliding. Excluded options and delegates are skipped.
            var sb = new StringBuilder("v").Append(1);
            // Fields are sorted ordinally, so the text, and therefore the key, does not depend on
            // the order in which reflection returns them; the text begins with v1.
            foreach (var field in typeof(ReliefSliceOptions)
                                     .GetFields(BindingFlags.Public | BindingFlags.Instance)
                                     .OrderBy(static f => f.Name, StringComparer.Ordinal))
            {
                if (Array.IndexOf(KeyExcludedOptions, field.Name) >= 0) continue;
                if (typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                var value = field.GetValue(o);
                // Doubles use the round-trip format so distinct values never print alike; other
                // values are printed with the invariant culture.
                sb.Append('|').Append(field.Name).Append('=')
                    .Append(value is double d
                        ? d.ToString("R", CultureInfo.InvariantCulture)
                        : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>Shallow copy of every public field.</summary>
        private static ReliefSliceOptions CopyOptions(ReliefSliceOptions o)
        {
            var copy = new ReliefSliceOptions();
            // Reference-typed values, delegates included, are shared with the original, so Build
            // replaces Progress on the copy and leaves the caller's options untouched.
            foreach (var f in typeof(ReliefSliceOptions).GetFields(BindingFlags.Public | BindingFlags.Instance))
                f.SetValue(copy, f.GetValue(o));
            return copy;
        }

        /// <summary>
        /// Slices every layer once and stores its dot positions.
        /// Only point-by-point dot jobs are cacheable.
        /// </summary>
        public static ReliefDotCloudComponent Build(
            IReadOnlyList<(Pnt a, Pnt b, Pnt c)> tris,
            ReliefSliceOptions o,
            string key,
            Action<int, int> progress = null,
            CancellationToken ct = default)
        {
            if (!IsCacheable(o))
            {   
                throw new ArgumentException("Only point-by-point dot jobs can be cached.", nameof(o));
            }

            // Build works on a copy so the overrides below do not change the caller's options.
            var raw = CopyOptions(o);
            raw.BottomUp = false;        // Stored bottom to top; consumers replay from either end.
            raw.HonorWorldXY = false;    // The consumer applies the world-XY shift on replay.
            raw.LayerStrideN = 1;        // Every layer is stored; the stride is applied on replay.
            // Wraps the caller's callback so cancellation is also checked whenever the slicer
            // reports progress, not only between layers.
            raw.Progress = (done, total) =>
            {
                ct.ThrowIfCancellationRequested();
                progress?.Invoke(done, total);
            };

            // A null key is stored as empty, which Matches never accepts.
            var component = new ReliefDotCloudComponent { Key = key ?? "" };
            // One buffer collects consecutive layers until it reaches ChunkTargetBytes; the points
            // list is reused for every layer.
            using var rawChunk = new MemoryStream();
            var points = new List<Pnt>();
            long storedBytes = 0;
            foreach (var layer in ReliefSlicer.SliceLazy(tris, raw))
            {
                ct.ThrowIfCancellationRequested();
                if (component.LayerCount >= MaximumLayerCount)
                {
                    throw new InvalidDataException("Point-cloud cache exceeds the x86 layer budget.");
                }
                points.Clear();
                foreach (var track in layer.Tracks)
                {
                    if (track is not null && track.IsDotMode && track.Points is not null)
                    {
                        // The comparison uses the room left in the layer, so it cannot overflow;
                        // e.g. with 999,000 points already gathered, a track of 1,500 is rejected.
                        if (track.Points.Count > MaximumPointsPerLayer - points.Count)
                        {
                            throw new InvalidDataException(
                                "Point-cloud layer exceeds the x86 limit (" +
                                "1,000,000 points). Increase the point spacing.");
                        }
                        points.AddRange(track.Points);
                    }
                }
                WriteLayer(rawChunk, layer.Index, layer.ZMm, points, ct);
                // storedBytes covers flushed chunks only, so adding the pending buffer gives the
                // total the document would carry once this layer is included.
                if (storedBytes + rawChunk.Length > MaximumStoredBytes)
                {
                    throw new InvalidDataException(
                        "Point-cloud cache exceeds the x86 document budget (128 MB). Increase the " +
                        "point or layer spacing.");
                }
                // Counts are updated only after the layer passes the budget checks, so they match
                // what Entries will parse.
                component.LayerCount++;
                component.PointCount += points.Count;
                if (rawChunk.Length >= ChunkTargetBytes)
                {
                    component._chunks.Add(rawChunk.ToArray());
                    storedBytes += rawChunk.Length;
                    rawChunk.SetLength(0);
                }
            }
            // The last partial buffer becomes the final chunk; if the slicer yielded no layers, no
            // chunk is added.
            if (rawChunk.Length > 0) component._chunks.Add(rawChunk.ToArray());
            return component;
        }

        /// <summary>
        /// Replays the stored layers in the requested order and stride, shifted back to world XY
        /// when the options ask for it.
        /// </summary>
        public IEnumerable<ReliefLayer> ReadLayers(IReadOnlyList<(Pnt a, Pnt b, Pnt c)> tris, ReliefSliceOptions o)
        {
            // Because this is an iterator, Entries runs only when enumeration starts, so a corrupt
            // cache throws on the first MoveNext rather than at the call.
            var entries = Entries();
            double ox, oy;
            // The offset is the XY centre of the mesh passed here, and it is added to every
            // replayed point.
            if (o.HonorWorldXY)
            {
                var (cx, cy) = XyCenter(tris);
                ox = cx; oy = cy;
            }
            else
            {
                ox = 0; oy = 0;
            }
            // A stride below 1 is treated as 1, which keeps every layer.
            var stride = Math.Max(1, o.LayerStrideN);
            for (int n = 0; n < entries.Count; ++n)
            {
                var entry = entries[o.BottomUp ? entries.Count - 1 - n : n];
                // The stride filters by stored layer index, not by position, e.g. a stride of 3
                // keeps indices 0, 3, 6… in either direction.
                if (stride > 1 && entry.Index % stride != 0) continue;
                // Layers without dots are still yielded, with no tracks, so the sequence of layers
                // and Z heights stays complete.
                var layer = new ReliefLayer { Index = entry.Index, ZMm = entry.ZMm };
                if (entry.Count > 0)
                {
                    // All dots of a layer, gathered from every original track, become one open
                    // dot-mode track that carries the caller's speed and dot duration.
                    layer.Tracks.Add(new LaserTrack
                    {
                        IsClosed = false,
                        MarkSpeed = o.MarkSpeed,
                        Points = ReadPoints(entry, ox, oy),
                        IsPointCloud = true,
                        IsDotMode = true,
                        DotDurationMs = o.DotDurationMs,
                    });
                }
                yield return layer;
            }
        }

        private List<LayerEntry> Entries()
        {
            if (_entries != null) return _entries;
            // The serialized counts are checked before use, because LayerCount sizes the list
            // below.
            if (LayerCount < 0 || LayerCount > MaximumLayerCount || PointCount < 0
                || _chunks.Count > MaximumLayerCount || StoredBytes > MaximumStoredBytes)
            {
                throw new InvalidDataException("Point-cloud cache metadata exceeds the x86 document budget.");
            }
            // Capacity is capped so that a large declared LayerCount cannot reserve memory before
            // the chunks confirm it.
            var entries = new List<LayerEntry>(Math.Min(LayerCount, 4096));
            long actualPoints = 0;
            for (int chunk = 0; chunk < _chunks.Count; ++chunk)
            {
                var raw = _chunks[chunk] ?? [];
                // Each chunk is parsed on its own, with layers laid back to back and no padding.
                for (int offset = 0; offset < raw.Length;)
                {
                    if (raw.Length - offset < LayerHeaderBytes)
                    {
                        throw new InvalidDataException("Point cloud layer header is truncated.");
                    }
                    var header = raw.AsSpan(offset, LayerHeaderBytes);
                    if (System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header) != LayerMagic)
                    {
                        throw new InvalidDataException("Point cloud data has an unsupported format.");
                    }
                    int index = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header[4..]);
                    double z = BitConverter.Int64BitsToDouble(System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(header[8..]));
                    int count = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header[16..]);
                    int length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header[20..]);
                    offset += LayerHeaderBytes;
                    // The check length > raw.Length - offset keeps the body inside this chunk; it
                    // is written as a subtraction so it cannot overflow.
                    if (index < 0 || !double.IsFinite(z) || count < 0 || count > MaximumPointsPerLayer
                        || length < 0 || length > raw.Length - offset)
                    {
                        throw new InvalidDataException("Point cloud layer is truncated.");
                    }
                    if (entries.Count >= MaximumLayerCount)
                    {
                        throw new InvalidDataException("Point-cloud cache exceeds the x86 layer budget.");
                    }
                    // Only the location is recorded here; ReadPoints decodes the points later, on
                    // demand.
                    entries.Add(new LayerEntry(chunk, offset, index, z, count, length));
                    actualPoints += count;
                    offset += length;
                }
            }
            // Any mismatch between the parsed data and the serialized totals rejects the whole
            // cache, even when every layer parsed correctly.
            if (entries.Count != LayerCount || actualPoints != PointCount)
            {
                throw new InvalidDataException("Point-cloud cache counts do not match the document metadata.");
            }
            // Cached until Chunks is reassigned.
            _entries = entries;
            return entries;
        }

        /// <summary>Inflates one layer's zig-zag varint deltas (micrometres) into a new point list.</summary>
        private List<Pnt> ReadPoints(LayerEntry entry, double ox, double oy)
        {
            var points = new List<Pnt>(entry.Count);
            // A read-only view of just this layer's compressed body inside the chunk.
            using var source = new MemoryStream(_chunks[entry.Chunk], entry.Offset, entry.Length, false);
            using var inflate = new DeflateStream(source, CompressionMode.Decompress);
            var reader = new VarintReader(inflate);
            // Deltas start from 0, as in WriteLayer; checked arithmetic turns an overflowing
            // running sum into an OverflowException.
            long x = 0, y = 0;
            for (int i = 0; i < entry.Count; ++i)
            {
                checked
                {
                    x += UnZigZag(reader.Read());
                    y += UnZigZag(reader.Read());
                }
                // Z is 0 here; the layer's height is carried by ReliefLayer.ZMm.
                points.Add(new Pnt(x / MicronsPerMm + ox, y / MicronsPerMm + oy, 0));
            }
            return points;
        }

        /// <summary>
        /// Appends one layer: the header read by Entries, then the points as deflated zig-zag
        /// varint deltas in micrometres, x then y, starting from 0.
        /// </summary>
        private static void WriteLayer(MemoryStream chunk, int index, double zMm, List<Pnt> points,
            CancellationToken ct)
        {
            // The body is compressed into its own stream first, because the header needs its
            // compressed length.
            using var body = new MemoryStream();
            // leaveOpen keeps body usable after the deflater is disposed, which writes the final
            // compressed block; the length is read only after that.
            using (var deflate = new DeflateStream(body, CompressionLevel.Optimal, leaveOpen: true))
            {
                var buffer = new byte[64 * 1024];
                int pos = 0;
                long x = 0, y = 0;
                for (int i = 0; i < points.Count; ++i)
                {
                    // Cancellation is checked once every 4,096 points.
                    if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
                    // Points (0, 0) and then (1.5, −0.25) mm give deltas 1500 and −250, zig-zag
                    // values 3000 and 499, and varint bytes B8 17 and F3 03.
                    long qx = (long)Math.Round(points[i].X * MicronsPerMm);
                    long qy = (long)Math.Round(points[i].Y * MicronsPerMm);
                    // Two values of at most 10 bytes each must still fit.
                    if (pos > buffer.Length - 20) { deflate.Write(buffer, 0, pos); pos = 0; }
                    checked
                    {
                        pos = WriteVarint(buffer, pos, ZigZag(qx - x));
                        pos = WriteVarint(buffer, pos, ZigZag(qy - y));
                    }
                    x = qx; y = qy;
                }
                if (pos > 0) deflate.Write(buffer, 0, pos);
            }
            var header = new byte[LayerHeaderBytes];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header, LayerMagic);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), index);
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(8), BitConverter.DoubleToInt64Bits(zMm));
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), points.Count);
            // A body length that does not fit in an int throws OverflowException.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(20), checked((int)body.Length));
            chunk.Write(header, 0, header.Length);
            // The body stream is rewound because it sits at its end after compression.
            body.Position = 0;
            body.CopyTo(chunk);
        }

        /// <summary>
        /// Chunk and Offset locate the compressed body, Length is its size in bytes, and Count is
        /// the number of points it decodes to.
        /// </summary>
        private readonly record struct LayerEntry(int Chunk, int Offset, int Index, double ZMm, int Count, int Length);

        /// <summary>
        /// Buffers the decompressed stream so varints can be read one byte at a time without a
        /// stream call per byte.
        /// </summary>
        private sealed class VarintReader
        {
            private readonly Stream _stream;
            private readonly byte[] _buffer = new byte[64 * 1024];
            private int _pos, _length;

            internal VarintReader(Stream stream) => _stream = stream;

            /// <summary>
            /// Decodes base-128 varints, low bits first, with the high bit set on every byte but
            /// the last, e.g. B8 17 gives 0x38 + 0x17 × 128 = 3000.
            /// </summary>
            internal ulong Read()
            {
                ulong value = 0;
                for (int shift = 0; shift < 64; shift += 7)
                {
                    byte b = Next();
                    // The tenth byte supplies only bit 63, so any value above 1 there would not
                    // fit in 64 bits.
                    if (shift == 63 && (b & 0xFE) != 0)
                    {
                        throw new InvalidDataException("Point cloud coordinate is malformed.");
                    }
                    value |= (ulong)(b & 0x7F) << shift;
                    if (b < 0x80) return value;
                }
                throw new InvalidDataException("Point cloud coordinate is malformed.");
            }

            private byte Next()
            {
                if (_pos == _length)
                {
                    // A read may return fewer bytes than requested; a return of zero means the
                    // body ended before the expected number of values.
                    _length = _stream.Read(_buffer, 0, _buffer.Length);
                    _pos = 0;
                    if (_length <= 0)
                    {
                        throw new InvalidDataException("Point cloud layer is truncated.");
                    }
                }
                return _buffer[_pos++];
            }
        }

        /// <summary>
        /// Maps signed values to unsigned so small magnitudes stay short as varints: 0→0, −1→1,
        /// 1→2, −2→3, 1500→3000.
        /// </summary>
        private static ulong ZigZag(long value) => unchecked((ulong)((value << 1) ^ (value >> 63)));
        /// <summary>
        /// Inverts ZigZag, e.g. 499 → −250.
        /// </summary>
        private static long UnZigZag(ulong value) => unchecked((long)(value >> 1) ^ -((long)value & 1));

        /// <summary>
        /// Writes at most 10 bytes for a 64-bit value, so the caller must leave that much room in
        /// the buffer.
        /// </summary>
        private static int WriteVarint(byte[] buffer, int pos, ulong value)
        {
            while (value >= 0x80)
            {
                buffer[pos++] = (byte)(value | 0x80);
                value >>= 7;
            }
            buffer[pos++] = (byte)value;
            return pos;
        }

        /// <summary>Centre of the mesh's XY bounds. Input ordering does not affect the result.</summary>
        private static (double x, double y) XyCenter(IReadOnlyList<(Pnt a, Pnt b, Pnt c)> tris)
        {
            // With no triangles the starting values remain and the centre comes out as (0, 0).
            double xmin = 1e30, ymin = 1e30, xmax = -1e30, ymax = -1e30;
            void Grow(Pnt v)
            {
                xmin = Math.Min(xmin, v.X);
                ymin = Math.Min(ymin, v.Y);
                xmax = Math.Max(xmax, v.X);
                ymax = Math.Max(ymax, v.Y);
            }
            foreach (var (a, b, c) in tris) { Grow(a); Grow(b); Grow(c); }
            return ((xmin + xmax) * 0.5, (ymin + ymax) * 0.5);
        }
    }
}
