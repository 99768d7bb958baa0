/*
 * Imports a 3DS file as one mesh body per triangular object. Import validates the request, passes
 * the path to ThreeDsMeshReader.Read, then wraps each returned mesh in a MeshShape and a Body
 * while summing vertex and triangle counts. The reader walks the chunk tree recursively with one
 * ReadContext carrying the reader, limits, cancellation token, the objects found so far, the
 * master scale and running totals. Leaf handlers fill the current ObjectData, and only after the
 * whole tree is read does BuildMeshes apply transforms and scale and validate each mesh. Malformed
 * input raises InvalidDataException or OverflowException, which Import turns into a failure
 * result.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange;

/// <summary>
/// Autodesk/Kinetix 3DS importer. Supports the triangular-mesh subset and
/// optional per-object local-coordinate transforms.
/// </summary>
public sealed class ThreeDsExchanger : ModelImporterBase
{
    public override string[] Extensions { get; } = [ "3ds" ];

    public override string Description =>
        TELVIBEX.Resources.Localization.Tr.T("Exchange_ThreeDsDescription");

    /// <summary>
    /// Declares a flat mesh import: all objects become sibling bodies, with no hierarchy, materials
    /// or unit handling.
    /// </summary>
    public override ModelImportCapabilities Capabilities { get; } = new()
    {
        Kind = ModelImportKind.Mesh,
        SupportsHierarchy = false,
        SupportsMaterials = false,
        SupportsUnits = false
    };

    [AutoRegister]
    internal static void Register() => ExchangeRegistry.Register(new ThreeDsExchanger());

    public override ModelImportResult Import(ModelImportRequest request)
    {
        // On a rejected request the out error is the result to return, and file is only used on
        // the success path.
        if (!TryValidateRequest(request, out var file, out var error))
            return error!;
        try
        {
            var meshes = ThreeDsMeshReader.Read(file!.FullName, request.Limits, request.CancellationToken);
            // A file whose objects all lack a vertex list or a face list yields no meshes and
            // fails here rather than returning zero bodies.
            if (meshes.Count == 0)
                return ModelImportResult.Failure("3DS_EMPTY", TELVIBEX.Resources.Localization.Tr.T("Exchange_MeshNoGeometry"));

            var bodies = new System.Collections.Generic.List<Body>(meshes.Count);
            int vertexCount = 0, triangleCount = 0;
            // The statistics are summed from the built meshes, so dropped objects count toward
            // nothing.
            foreach (var mesh in meshes)
            {
                request.CancellationToken.ThrowIfCancellationRequested();
                var shape = MeshShape.Create(mesh.Mesh, file.FullName, "3ds");
                bodies.Add(Body.CreateForImport(shape, mesh.Name));
                vertexCount += mesh.Mesh.Vertices.Length;
                triangleCount += mesh.Mesh.TriangleCount;
            }
            return new ModelImportResult(bodies, null, new ModelImportStatistics
            {
                BodyCount = bodies.Count,
                VertexCount = vertexCount,
                TriangleCount = triangleCount
            });
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (
            ex is System.IO.IOException or UnauthorizedAccessException
            or System.IO.InvalidDataException or OverflowException)
        {
            return ModelImportResult.Failure(
                "3DS_READ_FAILED",
                string.Format(TELVIBEX.Resources.Localization.Tr.T("Exchange_ThreeDsReadFailed"), ex.Message));
        }
    }
}

/// <summary>
/// Recursive chunk reader for 3DS triangular objects. Known unsupported
/// objects, materials and animation are skipped by their explicit chunk sizes.
/// </summary>
internal static class ThreeDsMeshReader
{
    // Chunk identifiers are fixed by the Autodesk 3DS binary specification.
    private const ushort MainChunk = 0x4D4D;
    private const ushort MasterScaleChunk = 0x0100;
    private const ushort EditorChunk = 0x3D3D;
    private const ushort ObjectChunk = 0x4000;
    private const ushort TriangularMeshChunk = 0x4100;
    private const ushort VertexListChunk = 0x4110;
    private const ushort FaceListChunk = 0x4120;
    private const ushort LocalCoordinatesChunk = 0x4160;
    // Upper bound on container nesting; rejects recursive payloads.
    private const int MaximumChunkDepth = 32;
    /// <summary>
    /// Caps the bytes gathered for an object name before its terminator.
    /// </summary>
    private const int MaximumObjectNameBytes = 4096;

    public static System.Collections.Generic.IReadOnlyList<NamedMesh> Read(
        string fileName,
        ModelImportLimits? limits,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // A null limits argument falls back to the default limits.
        limits ??= ModelImportLimits.Default;
        using var stream = new System.IO.FileStream(
            fileName,
            System.IO.FileMode.Open,
            System.IO.FileAccess.Read,
            System.IO.FileShare.Read);
        // BinaryReader reads little-endian values, matching the 3DS layout; leaveOpen lets the
        // stream's own using dispose it.
        using var reader = new System.IO.BinaryReader(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        var context = new ReadContext(reader, limits, cancellationToken);
        var main = _ReadChunkHeader(context, stream.Length);
        // The file must be exactly one main chunk whose declared end is the file end; trailing
        // bytes or a short length are rejected.
        if (main.Id != MainChunk || main.End != stream.Length)
            throw new System.IO.InvalidDataException("3DS main chunk is invalid.");
        // Children of the main chunk start right after its 6-byte header, at depth 0 and with no
        // current object.
        _ReadContainer(context, main.End, currentObject: null, depth: 0);
        return context.BuildMeshes();
    }

    /// <summary>
    /// End is an absolute stream offset one past the chunk's last byte, including its header.
    /// </summary>
    private readonly struct ChunkHeader(ushort id, long end)
    {
        public ushort Id { get; } = id;
        public long End { get; } = end;
    }

    /// <summary>
    /// Collects one object's pieces as they are read; any of them may stay null if its chunk is
    /// absent.
    /// </summary>
    private sealed class ObjectData
    {
        public required string Name { get; init; }
        /// <summary>
        /// Vertices and indices are set at most once each per object.
        /// </summary>
        public Pnt[]? Vertices { get; set; }
        public int[]? Indices { get; set; }
        // 4x3 transform from 3DS local coordinates to parent coordinates.
        // First nine floats are rotation/shear; last three are translation.
        public double[]? Transform { get; set; }
    }

    internal sealed class NamedMesh(string? name, IndexedMesh mesh)
    {
        public string? Name { get; } = name;
        public IndexedMesh Mesh { get; } = mesh;
    }

    /// <summary>
    /// Holds the state shared by every recursive read, so one instance must be used for a whole
    /// file.
    /// </summary>
    private sealed class ReadContext
    {
        public ReadContext(
            System.IO.BinaryReader reader,
            ModelImportLimits limits,
            System.Threading.CancellationToken cancellationToken)
        {
            Reader = reader;
            Limits = limits;
            CancellationToken = cancellationToken;
        }

        public System.IO.BinaryReader Reader { get; }
        public ModelImportLimits Limits { get; }
        public System.Threading.CancellationToken CancellationToken { get; }
        /// <summary>
        /// Objects are appended in file order, and that order becomes the body order.
        /// </summary>
        public System.Collections.Generic.List<ObjectData> Objects { get; } = [];
        // 3DS stores an optional global scale (unit multiplier). Missing
        // scale chunks keep the neutral multiplier.
        public double MasterScale { get; set; } = 1.0;
        /// <summary>
        /// Running totals across all objects, checked against the limits before each list is
        /// allocated.
        /// </summary>
        public int TotalVertices { get; set; }
        public int TotalTriangles { get; set; }
        public long Position
        {
            get => Reader.BaseStream.Position;
            set => Reader.BaseStream.Position = value;
        }

        /// <summary>
        /// Runs after the whole tree is read, so a master scale found anywhere in the file applies
        /// to every object.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<NamedMesh> BuildMeshes()
        {
            var meshes = new System.Collections.Generic.List<NamedMesh>();
            foreach (var obj in Objects)
            {
                CancellationToken.ThrowIfCancellationRequested();
                // Objects missing vertices or faces are dropped silently.
                if (obj.Vertices is null || obj.Indices is null || obj.Indices.Length == 0)
                    continue;

                var points = new Pnt[obj.Vertices.Length];
                for (int i = 0; i < points.Length; i++)
                {
                    var source = obj.Vertices[i];
                    // The 12 values are read column by column: x' = m0·x + m3·y + m6·z + m9. For
                    // example, m = [1,0,0, 0,1,0, 0,0,1, 10,0,0] with MasterScale 2 maps (1,2,3)
                    // to (22,4,6).
                    if (obj.Transform is { Length: 12 } m)
                    {
                        points[i] = new Pnt(
                            (m[0] * source.X + m[3] * source.Y + m[6] * source.Z + m[9]) * MasterScale,
                            (m[1] * source.X + m[4] * source.Y + m[7] * source.Z + m[10]) * MasterScale,
                            (m[2] * source.X + m[5] * source.Y + m[8] * source.Z + m[11]) * MasterScale);
                    }
                    else
                    {
                        points[i] = new Pnt(source.X * MasterScale, source.Y * MasterScale, source.Z * MasterScale);
                    }
                }
                var mesh = new IndexedMesh(points, obj.Indices);
                // Each assembled mesh is checked against the vertex and triangle limits before it
                // is returned.
                mesh.Validate(Limits.MaximumVertexCount, Limits.MaximumTriangleCount);
                meshes.Add(new NamedMesh(obj.Name, mesh));
            }
            return meshes;
        }
    }

    /// <summary>
    /// Reads sibling chunks from the current position up to end. Containers recurse with depth + 1,
    /// and object chunks pass themselves down as the current object for the leaf handlers.
    /// </summary>
    private static void _ReadContainer(
        ReadContext context,
        long end,
        ObjectData? currentObject,
        int depth)
    {
        // The main chunk's children run at depth 0, so nesting beyond 32 levels below it is
        // rejected.
        if (depth > MaximumChunkDepth)
            throw new System.IO.InvalidDataException("3DS chunk nesting exceeds the supported limit.");

        while (context.Position < end)
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            var header = _ReadChunkHeader(context, end);
            // Chunk ids without a case are skipped through the seek to header.End below.
            switch (header.Id)
            {
                case MainChunk:
                case EditorChunk:
                case TriangularMeshChunk:
                    _ReadContainer(context, header.End, currentObject, depth + 1);
                    break;
                // A later master-scale chunk replaces an earlier one; zero, negative, NaN and
                // infinite scales are rejected.
                case MasterScaleChunk:
                    if (header.End - context.Position < 4)
                        throw new System.IO.InvalidDataException("3DS master-scale chunk is incomplete.");
                    var scale = context.Reader.ReadSingle();
                    if (!float.IsFinite(scale) || scale <= 0)
                        throw new System.IO.InvalidDataException("3DS master scale is invalid.");
                    context.MasterScale = scale;
                    break;
                // The name comes first in the object chunk, and its subchunks begin right after
                // the name's terminator.
                case ObjectChunk:
                    var obj = new ObjectData { Name = _ReadNullTerminatedString(context, header.End) };
                    // The object count is checked before adding, so MaximumPartCount objects are
                    // allowed and the next one fails.
                    if (context.Objects.Count >= context.Limits.MaximumPartCount)
                        throw new System.IO.InvalidDataException("3DS object count exceeds the import limit.");
                    context.Objects.Add(obj);
                    _ReadContainer(context, header.End, obj, depth + 1);
                    break;
                case VertexListChunk:
                    _ReadVertices(context, currentObject, header.End);
                    break;
                case FaceListChunk:
                    _ReadFaces(context, currentObject, header.End);
                    break;
                case LocalCoordinatesChunk:
                    _ReadLocalCoordinates(context, currentObject, header.End);
                    break;
            }
            // Realigns to the declared chunk end, so payload bytes that the handlers do not
            // consume are skipped.
            context.Position = header.End;
        }
        // Children must tile the parent exactly; reading or seeking past end throws rather than
        // running on into the next sibling.
        if (context.Position != end)
            throw new System.IO.InvalidDataException("3DS chunk boundary is invalid.");
    }

    /// <summary>
    /// A header is a 2-byte id and a 4-byte length that counts the header itself. Start 100 and
    /// length 18 give end 118 with 12 payload bytes; a length under 6 or an end past parentEnd is
    /// rejected.
    /// </summary>
    private static ChunkHeader _ReadChunkHeader(ReadContext context, long parentEnd)
    {
        if (parentEnd - context.Position < 6)
            throw new System.IO.InvalidDataException("3DS chunk header is incomplete.");
        long start = context.Position;
        ushort id = context.Reader.ReadUInt16();
        uint length = context.Reader.ReadUInt32();
        if (length < 6)
            throw new System.IO.InvalidDataException("3DS chunk length is invalid.");
        // The checked addition turns an overflowing offset into OverflowException, which Import
        // reports as a read failure.
        long end = checked(start + length);
        if (end > parentEnd)
            throw new System.IO.InvalidDataException("3DS chunk extends beyond its parent.");
        return new ChunkHeader(id, end);
    }

    /// <summary>
    /// Reads bytes up to a zero byte within the chunk and decodes them as ASCII. An empty name
    /// becomes "3DS Object", and a missing terminator or a name of 4096 or more bytes throws.
    /// </summary>
    private static string _ReadNullTerminatedString(ReadContext context, long chunkEnd)
    {
        var bytes = new System.Collections.Generic.List<byte>();
        while (context.Position < chunkEnd)
        {
            byte b = context.Reader.ReadByte();
            if (b == 0)
            {
                return bytes.Count == 0 ? "3DS Object" : System.Text.Encoding.ASCII.GetString(bytes.ToArray());
            }
            if (bytes.Count >= MaximumObjectNameBytes)
                throw new System.IO.InvalidDataException("3DS object name is too long.");
            bytes.Add(b);
        }
        throw new System.IO.InvalidDataException("3DS object name is not terminated.");
    }

    private static void _ReadVertices(ReadContext context, ObjectData? currentObject, long chunkEnd)
    {
        if (currentObject is null)
            throw new System.IO.InvalidDataException("3DS vertex list appears outside an object.");
        if (currentObject.Vertices is not null)
            throw new System.IO.InvalidDataException("3DS object contains more than one vertex list.");
        if (chunkEnd - context.Position < 2)
            throw new System.IO.InvalidDataException("3DS vertex list is incomplete.");

        // Each vertex is three 4-byte floats, so count 100 needs 1200 bytes after the count.
        ushort count = context.Reader.ReadUInt16();
        long bytes = checked((long)count * 3 * sizeof(float));
        if (chunkEnd - context.Position < bytes)
            throw new System.IO.InvalidDataException("3DS vertex data is incomplete.");
        // The vertex limit is shared by all objects: with a maximum of 1000 and 900 already read,
        // a list of 150 fails. An empty list is also rejected.
        if (count == 0 || count > context.Limits.MaximumVertexCount - context.TotalVertices)
            throw new System.IO.InvalidDataException("3DS vertex count exceeds the import limit.");

        var vertices = new Pnt[count];
        for (int i = 0; i < count; i++)
        {
            float x = context.Reader.ReadSingle();
            float y = context.Reader.ReadSingle();
            float z = context.Reader.ReadSingle();
            // Every coordinate must be finite, so NaN or infinity rejects the file.
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z))
                throw new System.IO.InvalidDataException("3DS contains a non-finite vertex.");
            vertices[i] = new Pnt(x, y, z);
        }
        currentObject.Vertices = vertices;
        // The total is only raised after the whole list is read and validated.
        context.TotalVertices += count;
    }

    private static void _ReadFaces(ReadContext context, ObjectData? currentObject, long chunkEnd)
    {
        if (currentObject is null)
            throw new System.IO.InvalidDataException("3DS face list appears outside an object.");
        if (currentObject.Indices is not null)
            throw new System.IO.InvalidDataException("3DS object contains more than one face list.");
        if (chunkEnd - context.Position < 2)
            throw new System.IO.InvalidDataException("3DS face list is incomplete.");

        ushort count = context.Reader.ReadUInt16();
        // Each face is three vertex indices plus a flags word, 8 bytes per face, so count 100
        // needs 800 bytes.
        long bytes = checked((long)count * 4 * sizeof(ushort));
        if (chunkEnd - context.Position < bytes)
            throw new System.IO.InvalidDataException("3DS face data is incomplete.");
        // The triangle limit is shared across objects the same way as the vertex limit, and an
        // empty face list is rejected.
        if (count == 0 || count > context.Limits.MaximumTriangleCount - context.TotalTriangles)
            throw new System.IO.InvalidDataException("3DS triangle count exceeds the import limit.");

        var indices = new int[checked(count * 3)];
        for (int i = 0; i < count; i++)
        {
            indices[i * 3] = context.Reader.ReadUInt16();
            indices[i * 3 + 1] = context.Reader.ReadUInt16();
            indices[i * 3 + 2] = context.Reader.ReadUInt16();
            _ = context.Reader.ReadUInt16();
            // Face flags describe hidden edges, material grouping and cull
            // state; they carry no geometry and are skipped.
        }
        currentObject.Indices = indices;
        context.TotalTriangles += count;
    }

    private static void _ReadLocalCoordinates(ReadContext context, ObjectData? currentObject, long chunkEnd)
    {
        if (currentObject is null)
            throw new System.IO.InvalidDataException("3DS local coordinates appear outside an object.");
        // The matrix needs 48 bytes: twelve 4-byte floats.
        if (chunkEnd - context.Position < 12 * sizeof(float))
            throw new System.IO.InvalidDataException("3DS local-coordinate matrix is incomplete.");
        var matrix = new double[12];
        for (int i = 0; i < matrix.Length; i++)
        {
            matrix[i] = context.Reader.ReadSingle();
            if (!double.IsFinite(matrix[i]))
                throw new System.IO.InvalidDataException("3DS local-coordinate matrix is invalid.");
        }
        // A second local-coordinate chunk in the same object replaces the first.
        currentObject.Transform = matrix;
    }
}
