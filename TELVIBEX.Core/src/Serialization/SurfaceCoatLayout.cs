/*
 * Packs coat triangles into one byte buffer: a 4-byte magic value, a 4-byte count, then 72 bytes
 * per triangle (three points of three little-endian doubles). SurfaceCoatMesh builds the buffer,
 * checks it through TriangleCount, and hands out read-only triangle views in a requested frame.
 * When serialized it becomes a clone index, base64 text or a blob id. Within one serialization
 * context, Pool shares buffers whose content is identical, matching by SHA-256 and then by bytes.
 * SurfaceCoatLayout bundles a mesh with a frame matrix and an anchor, and compares meshes by Guid.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.SurfaceMapping;

namespace TELVIBEX.Core.Auxiliary;

[SerializeType]
public sealed class SurfaceCoatMesh
{
    private const int Magic = 0x314D4358;
    private const int MaximumTriangles = 2_000_000;
    /// <summary>
    /// Equals 8 + 72 * 2,000,000, the size of a buffer holding the most triangles allowed.
    /// </summary>
    private const int MaximumBytes = 144_000_008;
    private byte[]? _data;
    /// <summary>
    /// Points to the IndexedMesh that MatchesIndexedGeometry last verified. GetTriangles reads from
    /// it while it is still alive.
    /// </summary>
    private WeakReference<IndexedMesh>? _matchedIndex;
    [SerializeMember(ReaderFunc = nameof(ReadData), WriterFunc = nameof(WriteData))]
    public byte[]? Data
    {
        // Both accessors copy, so each read of Data allocates a full buffer. DataLength gives the
        // size without a copy.
        get => (byte[]?)_data?.Clone();
        private set => _data = (byte[]?)value?.Clone();
    }

    public int DataLength => _data?.Length ?? 0;

    [SerializeMember] public string? GeometrySignature { get; private set; }
    [SerializeMember, SerializeReferenceId] public Guid Guid { get; private set; } = Guid.NewGuid();
    public int TriangleCount
    {
        get
        {
            // Reads and checks the header on every access. Other methods evaluate it and discard
            // the result just to run these checks.
            if (_data is null || _data.Length < 8 || BinaryPrimitives.ReadInt32LittleEndian(_data) != Magic)
            {
                throw new SurfaceMappingException("包裹网格数据不完整，请重新应用包裹。");
            }
            int count = BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(4));
            // Computed as long so the product cannot overflow. For example, 10 triangles need
            // exactly 8 + 720 = 728 bytes.
            long expected = 8L + 72L * count;
            if (count <= 0 || count > MaximumTriangles || _data.Length != expected)
            {
                throw new SurfaceMappingException("包裹网格数量无效，请重新应用包裹。");
            }
            return count;
        }
    }

    internal static SurfaceCoatMesh Create(
        IReadOnlyList<CoatTriangle> triangles,
        string geometrySignature,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(triangles);
        // Adapts the list to the index-based overload.
        return Create(triangles.Count, i => triangles[i], geometrySignature, cancellation);
    }
    internal static SurfaceCoatMesh Create(
        int count,
        Func<int, CoatTriangle> triangleAt,
        string geometrySignature,
        CancellationToken cancellation = default)
    {
        if (count <= 0 || count > MaximumTriangles)
        {
            throw new SurfaceMappingException("模型缺少有效的包裹三角面。");
        }
        cancellation.ThrowIfCancellationRequested();
        // Checked before allocating, so an over-budget request fails before any large array
        // exists.
        SurfaceMeshMemoryBudget.EnsureCoatStorageHeadroom(count, 0L);
        // With count at most 2,000,000 the size is at most 144,000,008, which fits in an int.
        byte[] data = new byte[checked(8 + 72 * count)];
        void Write(CoatPoint p, int offset)
        {
            if (!p.IsFinite)
            {
                throw new SurfaceMappingException("模型三角面包含无效点。");
            }
            BinaryPrimitives.WriteDoubleLittleEndian(data.AsSpan(offset), p.X);
            BinaryPrimitives.WriteDoubleLittleEndian(data.AsSpan(offset + 8), p.Y);
            BinaryPrimitives.WriteDoubleLittleEndian(data.AsSpan(offset + 16), p.Z);
        }
        BinaryPrimitives.WriteInt32LittleEndian(data, Magic);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4), count);
        for (int i = 0; i < count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            CoatTriangle t = triangleAt(i);
            // Triangle i starts at 8 + 72i, and its points B and C follow 24 and 48 bytes later.
            Write(t.A, 8 + 72 * i);
            Write(t.B, 32 + 72 * i);
            Write(t.C, 56 + 72 * i);
        }
        // Every Create gives a new Guid, so two meshes built from identical triangles still
        // compare unequal in SurfaceCoatLayout.
        return new SurfaceCoatMesh { _data = data, GeometrySignature = geometrySignature };
    }

    internal IReadOnlyList<CoatTriangle> GetTriangles(
        CoatLocalFrame frameToTarget,
        CancellationToken cancellation)
    {
        // Evaluated first so a damaged buffer throws even when the indexed path is taken.
        int count = TriangleCount;
        // Reads vertices from the matched indexed mesh if it has not been collected; otherwise
        // decodes the packed bytes.
        if (_matchedIndex is not null && _matchedIndex.TryGetTarget(out IndexedMesh? indexed))
        {
            return new IndexedTriangleView(indexed, frameToTarget, cancellation);
        }

        // TriangleCount has already thrown if _data were null.
        return new TriangleView(_data!, count, frameToTarget, cancellation);
    }

    internal CoatTriangle[] ReadTriangles(
        CoatLocalFrame frameToTarget,
        CancellationToken cancellation)
    {
        // Copies every triangle out of the lazy view, so cancellation and frame conversion happen
        // here, once per triangle.
        IReadOnlyList<CoatTriangle> view = GetTriangles(frameToTarget, cancellation);
        CoatTriangle[] result = new CoatTriangle[view.Count];
        for (int index = 0; index < result.Length; index++)
        {
            result[index] = view[index];
        }
        return result;
    }

    internal bool MatchesIndexedGeometry(IndexedMesh mesh)
    {
        // Each triangle contributes three indices, so any other index count cannot match.
        if (mesh.Indices.Length != TriangleCount * 3)
        {
            return false;
        }
        byte[] packed = _data!;
        int[] indices = mesh.Indices;
        Occt.Pnt[] vertices = mesh.Vertices;
        bool Verify(int start, int end)
        {
            // Index position k corresponds to packed point k, whose bytes start at 8 + 24k. The
            // range start..end therefore begins at that byte and walks forward 24 bytes per index.
            Span<byte> rest = packed.AsSpan(8 + start * 24);
            Span<int> ordered = indices.AsSpan(start, end - start);
            for (int local = 0; local < ordered.Length; local++)
            {
                int vertex = ordered[local];
                if ((uint)vertex >= (uint)vertices.Length)
                {
                    return false;
                }
                Occt.Pnt point = vertices[vertex];
                // Exact double comparison: only bit-for-bit equal coordinates count as a match.
                if (point.X != BinaryPrimitives.ReadDoubleLittleEndian(rest)
                    || point.Y != BinaryPrimitives.ReadDoubleLittleEndian(rest[8..])
                    || point.Z != BinaryPrimitives.ReadDoubleLittleEndian(rest[16..]))
                {
                    return false;
                }
                rest = rest[24..];
            }
            return true;
        }

        // Chunks are counted in index entries. For 1,000,000 indices, (999,999 / 262,144) + 1 = 4
        // chunks.
        const int ChunkTriangles = 262_144;
        int chunks = (indices.Length - 1) / ChunkTriangles + 1;
        // At most 16 workers, and never more than the number of chunks or processors.
        int workers = Math.Min(chunks, Math.Min(Environment.ProcessorCount, 16));
        // A failing chunk calls Stop, which leaves IsCompleted false, so any mismatch returns
        // false.
        if (workers == 1
            ? !Verify(0, indices.Length)
            : !Parallel.For(
                0,
                chunks,
                new ParallelOptions { MaxDegreeOfParallelism = workers },
                (chunk, state) =>
                {
                    int start = chunk * ChunkTriangles;
                    if (!Verify(start, Math.Min(start + ChunkTriangles, indices.Length)))
                    {
                        state.Stop();
                    }
                }).IsCompleted)
        {
            return false;
        }

        // Recorded only after every index matched, so GetTriangles can then use the indexed mesh
        // in place of the bytes.
        _matchedIndex = new WeakReference<IndexedMesh>(mesh);
        return true;
    }

    /// <summary>
    /// Compares buffers by reference. Pool interning makes equal content arriving through one
    /// context share a reference.
    /// </summary>
    internal bool SharesStorageWith(SurfaceCoatMesh? other) => ReferenceEquals(_data, other?._data);

    /// <summary>
    /// Uppercase hex of the SHA-256 digest. Pool uses it as its first-pass content key.
    /// </summary>
    internal static string Signature(byte[] geometry) =>
        Convert.ToHexString(SHA256.HashData(geometry));

    /// <summary>
    /// Accepts null, a clone reference, a blob reference, or base64 text. Each non-null form is
    /// checked through TriangleCount before returning.
    /// </summary>
    private bool ReadData(Reader reader, SerializationContext context)
    {
        string? encoded = reader.ReadValueString();
        if (encoded is null)
        {
            _data = null;
            return true;
        }
        // The prefix is 11 characters long, so the index is parsed from position 11.
        if (encoded.StartsWith("coat_clone_", StringComparison.Ordinal))
        {
            if (context is null
                || !context.TryGetInstance(out CloneStorage? cloneStorage)
                || !int.TryParse(encoded.AsSpan(11), out int cloneIndex))
            {
                // A clone reference is only valid with a CloneStorage present in the context.
                throw new InvalidDataException("Private Coat clone reference outside its owner.");
            }
            // Takes the registered buffer itself, without copying, so meshes read this way share
            // storage.
            _data = cloneStorage.Resolve(cloneIndex);
            _ = TriangleCount;
            return true;
        }
        // Fetched before the branch so that blob and base64 data both go through the same
        // per-context pool.
        Pool pool = Pool.For(context);
        // The prefix is 5 characters long; negative ids are rejected.
        if (encoded.StartsWith("blob_", StringComparison.Ordinal))
        {
            if (context?.BlobArchive is null
                || !int.TryParse(encoded.AsSpan(5), out int id)
                || id < 0)
            {
                throw new InvalidDataException("Invalid Coat mesh blob reference.");
            }
            // A streamed blob lets Pool.Read compare it with existing buffers as it arrives,
            // without first allocating a full array.
            if (context.BlobArchive is IStreamBlobArchive streamed)
            {
                using Stream stream = streamed.OpenReadBlob(id, out long length)
                    ?? throw new InvalidDataException("Missing Coat mesh blob.");
                _data = pool.Read(stream, length);
            }
            else
            {
                _data = pool.Intern(context.BlobArchive.ReadBlob(id));
            }
        }
        else
        {
            _data = pool.Intern(Convert.FromBase64String(encoded));
        }
        _ = TriangleCount;
        return true;
    }

    /// <summary>
    /// Tries clone storage first, then inline base64 when there is no blob archive, otherwise a
    /// pooled blob id.
    /// </summary>
    private bool WriteData(Writer writer, SerializationContext? context)
    {
        // Refuses to write a buffer that would fail to read back.
        _ = TriangleCount;
        if (context is not null
            && context.TryGetInstance(out CloneStorage? cloneStorage))
        {
            string cloneEncoded = $"coat_clone_{cloneStorage.Register(_data!)}";
            writer.WriteValueString(ref cloneEncoded);
            return true;
        }
        if (context?.BlobArchive is null)
        {
            string encoded = Convert.ToBase64String(_data!);
            writer.WriteValueString(ref encoded);
            return true;
        }
        int id = Pool.For(context).Write(context.BlobArchive, _data!);
        if (id < 0)
        {
            throw new IOException("Unable to write Coat mesh blob.");
        }
        string referenced = $"blob_{id}";
        writer.WriteValueString(ref referenced);
        return true;
    }

    /// <summary>
    /// Runs in two phases: Register assigns indices while writing, Seal switches to reading, and
    /// Resolve works only after Seal.
    /// </summary>
    internal sealed class CloneStorage : IDisposable
    {
        private readonly List<byte[]> _buffers = [];
        private bool _reading;

        internal void Seal() => _reading = true;

        internal int Register(byte[] bytes)
        {
            if (_reading)
            {
                throw new InvalidOperationException("Clone storage is sealed.");
            }
            // The search is by reference, so registering the same buffer twice returns its first
            // index.
            int existing = _buffers.FindIndex(buffer => ReferenceEquals(buffer, bytes));
            if (existing >= 0)
            {
                return existing;
            }
            _buffers.Add(bytes);
            return _buffers.Count - 1;
        }

        internal byte[] Resolve(int index)
        {
            if (!_reading || (uint)index >= (uint)_buffers.Count)
            {
                throw new InvalidDataException("Invalid private Coat clone reference.");
            }
            return _buffers[index];
        }

        /// <summary>
        /// Only drops the references; the buffers themselves stay with any mesh that holds them.
        /// </summary>
        public void Dispose() => _buffers.Clear();
    }

    /// <summary>
    /// One deserialization/op graph canonicalizes packed coat result caches
    /// by content.
    /// </summary>
    private sealed class Pool
    {
        private const int ChunkBytes = 0x10000;
        private sealed class Entry
        {
            public WeakReference<byte[]> Bytes = null!;
            public string Hash = null!;
            public IBlobArchive? Archive;
            public int WrittenId = -1;
        }
        private readonly List<Entry> _entries = [];

        /// <summary>
        /// A null context gets a fresh pool each call, so nothing is shared across calls.
        /// </summary>
        public static Pool For(SerializationContext? context)
        {
            if (context is null)
            {
                return new Pool();
            }
            if (context.TryGetInstance(out Pool? existing))
            {
                return existing;
            }
            Pool created = new();
            context.SetInstance(created);
            return created;
        }

        /// <summary>
        /// Removes entries whose buffer has been garbage-collected, which keeps the scans below
        /// short.
        /// </summary>
        private void Prune() => _entries.RemoveAll(e => !e.Bytes.TryGetTarget(out _));

        private static void ValidateLength(long length)
        {
            if (length < 8 || length > MaximumBytes)
                throw new InvalidDataException("Invalid Coat mesh byte count.");
        }

        public byte[] Intern(byte[] bytes)
        {
            if (bytes is null)
            {
                throw new InvalidDataException("Missing Coat mesh bytes.");
            }
            ValidateLength(bytes.Length);
            Prune();
            // The hash is only a filter; a full byte comparison still confirms the match.
            string hash = Signature(bytes);
            foreach (Entry entry in _entries)
            {
                if (entry.Hash == hash
                    && entry.Bytes.TryGetTarget(out byte[]? existing)
                    && bytes.AsSpan().SequenceEqual(existing))
                {
                    // Returns the existing buffer so callers share it, and the new array can be
                    // collected.
                    return existing;
                }
            }
            _entries.Add(new Entry { Bytes = new WeakReference<byte[]>(bytes), Hash = hash });
            return bytes;
        }

        public byte[] Read(Stream stream, long length)
        {
            ValidateLength(length);
            Prune();
            List<byte[]> candidates = [];
            foreach (Entry entry in _entries)
            {
                if (entry.Bytes.TryGetTarget(out byte[]? existing) && existing.Length == length)
                {
                    candidates.Add(existing);
                }
            }
            // No live buffer has this length, so the blob is read whole and interned.
            if (candidates.Count == 0)
            {
                byte[] single = new byte[checked((int)length)];
                stream.ReadExactly(single);
                End(stream);
                return Intern(single);
            }

            // 64 KiB scratch chunks. When a match is found, this scratch array is the only
            // allocation.
            byte[] scratch = new byte[ChunkBytes];
            byte[]? independent = null;
            int offset = 0;
            while (offset < length)
            {
                int count = (int)Math.Min(ChunkBytes, length - offset);
                stream.ReadExactly(scratch.AsSpan(0, count));
                byte[] reference = candidates[0];
                // Keeps only the candidates whose bytes at this offset equal the chunk just read.
                candidates.RemoveAll(candidate =>
                    !scratch.AsSpan(0, count).SequenceEqual(candidate.AsSpan(offset, count)));
                // All candidates diverged in this chunk. Every candidate that entered this
                // iteration matched bytes 0..offset, so the first one supplies that prefix. The
                // current chunk is copied next, and the rest is read straight from the stream.
                if (candidates.Count == 0)
                {
                    // Diverged: abandon chunk comparison.
                    independent = new byte[checked((int)length)];
                    reference.AsSpan(0, offset).CopyTo(independent);
                    scratch.AsSpan(0, count).CopyTo(independent.AsSpan(offset));
                    offset += count;
                    stream.ReadExactly(independent.AsSpan(offset));
                    break;
                }
                offset += count;
            }
            // Also checked on the shared-buffer path: trailing bytes beyond the declared length
            // are rejected.
            End(stream);
            if (independent is not null)
            {
                return Intern(independent);
            }
            SurfaceMemoryTrace.Step("coat.mesh.storage.reused",
                $"bytes={length};scratchBytes={ChunkBytes}");
            // The full stream matched an existing buffer, which is returned as is.
            return candidates[0];
        }

        private static void End(Stream stream)
        {
            if (stream.ReadByte() != -1)
            {
                throw new InvalidDataException("Coat mesh expanded beyond its declared length.");
            }
        }

        /// <summary>
        /// Returns an archive id for the bytes. It reuses an id already written to the same archive
        /// for the same buffer or identical content, and otherwise writes the bytes and records the
        /// id.
        /// </summary>
        public int Write(IBlobArchive archive, byte[] bytes)
        {
            Prune();
            string? hash = null;
            foreach (Entry entry in _entries)
            {
                if (!entry.Bytes.TryGetTarget(out byte[]? existing))
                {
                    continue;
                }
                if (!ReferenceEquals(existing, bytes))
                {
                    // Hashed at most once, and only when some entry holds a different buffer.
                    hash ??= Signature(bytes);
                    if (entry.Hash != hash || !bytes.AsSpan().SequenceEqual(existing))
                    {
                        continue;
                    }
                }
                // If the matching entry was written to another archive, the bytes are written here
                // and the entry is repointed to this archive.
                if (ReferenceEquals(entry.Archive, archive) && entry.WrittenId >= 0)
                {
                    return entry.WrittenId;
                }
                int written = archive.WriteBlob(bytes);
                entry.Archive = archive;
                entry.WrittenId = written;
                return written;
            }
            int id = archive.WriteBlob(bytes);
            // Reuses the hash if it was already computed during the scan.
            _entries.Add(new Entry { Bytes = new WeakReference<byte[]>(bytes), Hash = hash ?? Signature(bytes), Archive = archive, WrittenId = id });
            return id;
        }
    }

    /// <summary>
    /// Serves triangles straight from the matched indexed mesh's vertices, converting each one on
    /// access.
    /// </summary>
    private sealed class IndexedTriangleView : ICoatIndexedTriangles
    {
        private readonly IndexedMesh _index;
        private readonly CoatLocalFrame _frame;
        private readonly CancellationToken _cancellation;
        private readonly bool _identity;

        public IndexedTriangleView(
            IndexedMesh index,
            CoatLocalFrame frame,
            CancellationToken cancellation)
        {
            _index = index;
            _frame = frame;
            _cancellation = cancellation;
            // Checked once, so the identity frame skips ToLocal for every vertex.
            _identity = _frame == CoatLocalFrame.Identity;
        }

        public int Count => _index.TriangleCount;
        public ReadOnlySpan<int> Indices => _index.Indices;
        public int VertexCount => _index.Vertices.Length;
        public CoatPoint Vertex(int index)
        {
            Occt.Pnt point = _index.Vertices[index];
            CoatPoint result = new(point.X, point.Y, point.Z);
            return _identity ? result : _frame.ToLocal(result);
        }
        public CoatTriangle this[int index]
        {
            get
            {
                _cancellation.ThrowIfCancellationRequested();
                // Triangle i uses index entries 3i, 3i+1 and 3i+2.
                int offset = 3 * index;
                return new CoatTriangle(
                    Vertex(_index.Indices[offset]),
                    Vertex(_index.Indices[offset + 1]),
                    Vertex(_index.Indices[offset + 2]));
            }
        }
        public IEnumerator<CoatTriangle> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Decodes each triangle from the packed bytes on every access, with no caching.
    /// </summary>
    private sealed class TriangleView : IReadOnlyList<CoatTriangle>
    {
        private readonly byte[] _bytes;
        private readonly CoatLocalFrame _frame;
        private readonly CancellationToken _cancellation;

        public int Count { get; }

        public TriangleView(byte[] bytes, int count, CoatLocalFrame frame, CancellationToken cancellation)
        {
            _bytes = bytes;
            Count = count;
            _frame = frame;
            _cancellation = cancellation;
        }

        public CoatTriangle this[int index]
        {
            get
            {
                // The unsigned cast also rejects negative indices.
                if ((uint)index >= (uint)Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(index));
                }
                _cancellation.ThrowIfCancellationRequested();
                return new CoatTriangle(
                    Read(8 + 72 * index),
                    Read(32 + 72 * index),
                    Read(56 + 72 * index));
            }
        }

        private CoatPoint Read(int offset)
        {
            CoatPoint result = new(
                BinaryPrimitives.ReadDoubleLittleEndian(_bytes.AsSpan(offset)),
                BinaryPrimitives.ReadDoubleLittleEndian(_bytes.AsSpan(offset + 8)),
                BinaryPrimitives.ReadDoubleLittleEndian(_bytes.AsSpan(offset + 16)));
            // Rejects NaN or infinite coordinates at read time, as Create does at write time.
            if (!result.IsFinite)
            {
                throw new SurfaceMappingException("模型三角面包含无效点。");
            }
            // ToLocal is always applied here, even for the identity frame.
            return _frame.ToLocal(result);
        }

        public IEnumerator<CoatTriangle> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

[SerializeType]
public sealed class SurfaceCoatLayout
{
    [SerializeMember] public int AlgorithmVersion { get; set; } = 1;
    [SerializeMember] public SurfaceCoatMesh? Mesh { get; set; }
    /// <summary>
    /// Defaults to the identity frame as a 3x4 row-major array of 12 values.
    /// </summary>
    [SerializeMember] public double[]? FrameToTarget { get; set; } = CoatLocalFrame.Identity.ToRowMajor3x4();
    [SerializeMember] public double AnchorX { get; set; }
    [SerializeMember] public double AnchorY { get; set; }
    /// <summary>
    /// The clone shares the same mesh instance but gets its own copy of the frame array.
    /// </summary>
    public SurfaceCoatLayout Clone() => new()
    {
        AlgorithmVersion = AlgorithmVersion,
        Mesh = Mesh,
        FrameToTarget = (double[]?)FrameToTarget?.Clone(),
        AnchorX = AnchorX,
        AnchorY = AnchorY
    };
    /// <summary>
    /// Checks the version, mesh and anchors, then whether the frame parses, then the mesh buffer.
    /// </summary>
    public void Validate()
    {
        if (AlgorithmVersion != 1 || Mesh is null || !double.IsFinite(AnchorX) || !double.IsFinite(AnchorY))
        {
            throw new SurfaceMappingException("贴覆参数无效，请重新应用包裹。");
        }
        if (FrameToTarget is null)
        {
            throw new SurfaceMappingException("贴覆坐标系无效，请重新应用包裹。");
        }
        try
        {
            CoatLocalFrame.FromRowMajor3x4(FrameToTarget);
            _ = Mesh.TriangleCount;
        }
        catch (ArgumentException)
        {
            throw new SurfaceMappingException("贴覆坐标系无效，请重新应用包裹。");
        }
    }

    /// <summary>
    /// Meshes are compared by Guid, not by content, and frames element by element. A null frame
    /// equals only another null frame.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is not SurfaceCoatLayout other
            || AlgorithmVersion != other.AlgorithmVersion
            || Mesh?.Guid != other.Mesh?.Guid
            || AnchorX != other.AnchorX
            || AnchorY != other.AnchorY
            || FrameToTarget?.Length != other.FrameToTarget?.Length)
        {
            return false;
        }
        if (FrameToTarget is null)
        {
            return other.FrameToTarget is null;
        }
        for (int index = 0; index < FrameToTarget.Length; index++)
        {
            if (FrameToTarget[index] != other.FrameToTarget![index])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Uses the same fields as Equals, hashing each frame value in order.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = new();
        hash.Add(AlgorithmVersion);
        hash.Add(Mesh?.Guid);
        hash.Add(AnchorX);
        hash.Add(AnchorY);
        if (FrameToTarget is not null)
        {
            foreach (double value in FrameToTarget)
            {
                hash.Add(value);
            }
        }
        return hash.ToHashCode();
    }
}
