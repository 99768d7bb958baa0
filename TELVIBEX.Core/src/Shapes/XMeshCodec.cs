/*
 * Converts an IndexedMesh to and from a fixed little-endian binary layout. The layout is a 20-byte
 * header (signature, version, flags, vertex count, index count), then one xyz double triple per
 * vertex, the int32 indices, and, when flag bit 0 is set, one xyz double triple per vertex normal.
 * Encode sizes its buffer exactly with GetExpectedLength. Decode checks the header, the counts and
 * the total length against that same function before allocating any array, then checks each value
 * as it is read.
 */
using System;
using System.IO;
using System.Text;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// Compact versioned binary codec used by vector-union mesh persistence. Every
/// count and every index is validated before an arithmetic, allocation, or
/// indexing operation is executed.
/// </summary>
public static class XMeshCodec
{
    private const uint Magic = 0x48534D58; // XMSH, little-endian.
    private const int CurrentVersion = 1;
    private const int FlagNormals = 1 << 0;
    /// <summary>
    /// Five 32-bit header fields give 20 bytes.
    /// </summary>
    private const int HeaderSize = 4 + 4 + 4 + 4 + 4;

    public static byte[] Encode(IndexedMesh mesh)
    {
        if (mesh == null)
        {
            throw new ArgumentNullException(nameof(mesh));
        }
        // With int.MaxValue for both limits, no count cap applies when encoding; caps are enforced
        // only by Decode when a caller passes them.
        mesh.Validate(int.MaxValue, int.MaxValue);
        int flags = mesh.Normals != null ? FlagNormals : 0;
        // For example, 3 vertices, 3 indices and normals give 20 + 3*24 + 3*4 + 3*24 = 176 bytes.
        long expected = GetExpectedLength(mesh.Vertices.Length, mesh.Indices.Length, flags);
        if (expected > Array.MaxLength)
        {
            throw new InvalidDataException("Mesh persistence payload is too large.");
        }
        // A MemoryStream over a fixed array cannot grow, so writing more bytes than were computed
        // throws instead of silently resizing.
        byte[] buffer = new byte[(int)expected];
        using (var stream = new MemoryStream(buffer, true))
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(Magic);
            writer.Write(CurrentVersion);
            writer.Write(flags);
            writer.Write(mesh.Vertices.Length);
            writer.Write(mesh.Indices.Length);
            foreach (Pnt vertex in mesh.Vertices)
            {
                writer.Write(vertex.X);
                writer.Write(vertex.Y);
                writer.Write(vertex.Z);
            }
            foreach (int index in mesh.Indices)
            {
                writer.Write(index);
            }
            // Normals go after the indices, in the same order Decode reads them back.
            if (mesh.Normals != null)
            {
                foreach (Dir normal in mesh.Normals)
                {
                    writer.Write(normal.X);
                    writer.Write(normal.Y);
                    writer.Write(normal.Z);
                }
            }
        }
        return buffer;
    }

    public static IndexedMesh Decode(
        byte[] data,
        int maximumVertexCount = int.MaxValue,
        int maximumTriangleCount = int.MaxValue)
    {
        // Requiring the full header length up front lets the five header reads below run without
        // hitting the end of the data.
        if (data == null || data.Length < HeaderSize)
        {
            throw new InvalidDataException("Mesh persistence payload is missing or truncated.");
        }
        using (var stream = new MemoryStream(data, false))
        using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
        {
            uint signature = reader.ReadUInt32();
            if (signature != Magic)
            {
                throw new InvalidDataException("Mesh persistence payload has an invalid signature.");
            }
            int version = reader.ReadInt32();
            if (version != CurrentVersion)
            {
                throw new InvalidDataException($"Mesh persistence version {version} is not supported.");
            }
            int flags = reader.ReadInt32();
            // Any bit other than the normals bit is rejected, so data that uses unknown flags
            // fails instead of being misread.
            if ((flags & ~FlagNormals) != 0)
            {
                throw new InvalidDataException("Mesh persistence payload contains unknown flags.");
            }
            int vertexCount = reader.ReadInt32();
            int indexCount = reader.ReadInt32();
            if (vertexCount <= 0 || vertexCount > maximumVertexCount)
            {
                throw new InvalidDataException("Mesh persistence vertex count is invalid.");
            }
            // Index count must be a positive multiple of three. For example, 9 indices means 3
            // triangles, which is then compared against maximumTriangleCount.
            if (indexCount <= 0 || indexCount % 3 != 0 || indexCount / 3 > maximumTriangleCount)
            {
                throw new InvalidDataException("Mesh persistence index count is invalid.");
            }
            // Both counts are positive ints at this point, so the long sum cannot overflow. An
            // exact length match rejects both truncated and padded data before any array is sized
            // from the counts.
            long expected = GetExpectedLength(vertexCount, indexCount, flags);
            if (stream.Length != expected)
            {
                throw new InvalidDataException("Mesh persistence payload length is invalid.");
            }

            var vertices = new Pnt[vertexCount];
            for (int vertex = 0; vertex < vertices.Length; vertex++)
            {
                double x = reader.ReadDouble();
                double y = reader.ReadDouble();
                double z = reader.ReadDouble();
                if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
                {
                    throw new InvalidDataException("Mesh persistence payload contains a non-finite vertex.");
                }
                vertices[vertex] = new Pnt(x, y, z);
            }
            var indices = new int[indexCount];
            for (int i = 0; i < indices.Length; i++)
            {
                int index = reader.ReadInt32();
                // The unsigned cast folds the negative check into one comparison: -1 becomes
                // 4294967295, which is never below vertexCount.
                if ((uint)index >= (uint)vertexCount)
                {
                    throw new InvalidDataException("Mesh persistence payload contains an out-of-range index.");
                }
                indices[i] = index;
            }
            Dir[] normals = null;
            if ((flags & FlagNormals) != 0)
            {
                normals = new Dir[vertexCount];
                for (int vertex = 0; vertex < normals.Length; vertex++)
                {
                    double x = reader.ReadDouble();
                    double y = reader.ReadDouble();
                    double z = reader.ReadDouble();
                    // A squared length at or below 1e-24, meaning a length of 1e-12 or less,
                    // rejects zero or near-zero normals before a Dir is built from them.
                    if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z) ||
                        x * x + y * y + z * z <= 1e-24)
                    {
                        throw new InvalidDataException("Mesh persistence payload contains an invalid normal.");
                    }
                    normals[vertex] = new Dir(x, y, z);
                }
            }
            var mesh = new IndexedMesh(vertices, indices, normals);
            // The mesh is checked again as a whole, with the caller's limits, after the per-value
            // checks.
            mesh.Validate(maximumVertexCount, maximumTriangleCount);
            return mesh;
        }
    }

    /// <summary>
    /// Sizes are summed in long arithmetic under checked, so an overflow throws instead of wrapping
    /// to a small buffer size.
    /// </summary>
    private static long GetExpectedLength(int vertexCount, int indexCount, int flags)
    {
        long result = HeaderSize;
        result = checked(result + (long)vertexCount * 3L * sizeof(double));
        result = checked(result + (long)indexCount * sizeof(int));
        if ((flags & FlagNormals) != 0)
        {
            result = checked(result + (long)vertexCount * 3L * sizeof(double));
        }
        return result;
    }
}
