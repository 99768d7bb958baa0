/*
 * Locates one named block in an SLDPRT file by scanning its raw bytes, loads that block's payload,
 * and turns the triangle-strip tables inside it into a flat triangle list. Read drives the
 * sequence: FindDisplayMesh scans the stream for a block header carrying the nibble-swapped name,
 * ReadPayload loads the bytes and, unless they are stored as-is, inflates them as zlib or raw
 * deflate and verifies a CRC-32, and the decoded bytes are then searched for table signatures.
 * TryReadTable and TryReadDescriptor check each candidate table fully before any vertex is read,
 * so a false signature match is skipped rather than used. Cancellation is polled throughout, and
 * the ModelImportLimits cap both the block size and the triangle count.
 */
using System.Buffers.Binary;
using System.Text;
using TELVIBEX.Core;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Exchange;

/// <summary>Reads the validated shaded-body display mesh from SLDPRT DisplayLists.</summary>
internal static class SldprtDisplayMeshReader
{
    /// <summary>
    /// Fixed header bytes before the block name; fields are read from it at offsets 10, 14, 18 and
    /// 22.
    /// </summary>
    private const int BlockHeaderSize = 26;
    private const int DescriptorSize = 16;
    /// <summary>
    /// Chunk size for scanning, reading and inflating; cancellation is checked once per chunk.
    /// </summary>
    private const int BufferSize = 64 * 1024;
    /// <summary>
    /// A 256 MiB ceiling on the encoded and expanded sizes, applied together with the caller's
    /// MaximumSourceBytes.
    /// </summary>
    private const long MaximumBlockBytes = 268_435_456L;
    /// <summary>
    /// Held in nibble-swapped form so it can be compared byte for byte with names on disk.
    /// </summary>
    private static readonly byte[] DisplayMeshName =
        EncodeBlockName("Contents/DisplayLists");
    private static readonly uint[] ChecksumTable = BuildChecksumTable();

    private static ReadOnlySpan<byte> BlockSignature =>
        [0x14, 0x00, 0x06, 0x00, 0x08, 0x00];

    private static ReadOnlySpan<byte> TableSignature =>
        [0x04, 0x00, 0x00, 0x00, 0x08, 0x00, 0x00, 0x00, 0x02, 0x00, 0x00, 0x00];

    /// <summary>
    /// Returns an empty list when no matching block exists; throws InvalidDataException for a
    /// malformed block, a non-finite vertex or too many triangles.
    /// </summary>
    internal static List<(Pnt A, Pnt B, Pnt C)> Read(string path,
        ModelImportLimits limits, CancellationToken cancellation)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read);
        Block? block = FindDisplayMesh(stream, limits, cancellation);
        if (block is null)
            return [];

        byte[] data = ReadPayload(stream, block.Value, cancellation);
        var result = new List<(Pnt A, Pnt B, Pnt C)>();
        int search = 0;
        while (search < data.Length)
        {
            cancellation.ThrowIfCancellationRequested();
            int relative = data.AsSpan(search).IndexOf(TableSignature);
            if (relative < 0)
                break;

            int position = search + relative;
            if (!TryReadTable(data, position, cancellation, out StripTable table))
            {
                // A signature match that fails validation may just be a coincidence inside other
                // data, so the scan resumes one byte later instead of stopping.
                search = position + 1;
                continue;
            }
            // A strip of n vertices yields n − 2 triangles, so a table gives Positions − 2 ×
            // strips; strips of 4 and 5 vertices give 9 − 4 = 5. Comparing with the remaining
            // budget avoids overflowing a sum, and triangles dropped later as degenerate only
            // lower the real count.
            if (checked(table.Positions.Count - 2 * table.Counts.Count)
                    > limits.MaximumTriangleCount - result.Count)
            {
                throw new InvalidDataException(Tr.T("Exchange_SldprtMeshTooLarge"));
            }

            // Unroll each triangle strip, alternating the winding of odd triangles.
            ReadOnlySpan<byte> positions = data.AsSpan(
                table.Positions.Offset, checked(table.Positions.Count * 12));
            // Byte offset into positions, 12 bytes (three floats) per vertex, advanced past each
            // strip in turn.
            int vertex = 0;
            for (int strip = 0; strip < table.Counts.Count; strip++)
            {
                // Cancellation is polled every 4096 strips to keep the check off the hot path.
                if ((strip & 0xFFF) == 0)
                    cancellation.ThrowIfCancellationRequested();
                int count = checked((int)ReadUInt32(data,
                    table.Counts.Offset + strip * sizeof(uint)));
                Pnt a = ReadVertex(positions, vertex);
                Pnt b = ReadVertex(positions, vertex + 12);
                // For a strip v0..v3, i = 2 emits (v0, v1, v2); i = 3 slides a and b to v1 and v2
                // and emits (v1, v3, v2), so every triangle keeps the same facing.
                for (int i = 2; i < count; i++)
                {
                    if ((i & 0xFFF) == 0)
                        cancellation.ThrowIfCancellationRequested();
                    Pnt c = ReadVertex(positions, vertex + i * 12);
                    // Only triangles whose cross product is exactly zero are dropped; the window
                    // still slides past them.
                    if (HasArea(a, b, c))
                        result.Add((i & 1) == 0 ? (a, b, c) : (a, c, b));
                    a = b;
                    b = c;
                }
                vertex += count * 12;
            }
            // Resume after the whole validated table so its contents are not rescanned for
            // signatures.
            search = table.End;
        }
        return result;
    }

    /// <summary>
    /// Reads the file in BufferSize chunks looking for a block header followed by the expected
    /// name; returns null at end of file and throws when a matching header has zero or oversized
    /// lengths.
    /// </summary>
    private static Block? FindDisplayMesh(FileStream stream,
        ModelImportLimits limits, CancellationToken cancellation)
    {
        byte[] buffer = new byte[BufferSize];
        // Bytes needed after a signature match: the fixed header plus the name that follows it.
        int marker = BlockHeaderSize + DisplayMeshName.Length;
        int retained = 0;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            // File offset of buffer[0], since the buffer begins with the bytes carried over from
            // the previous pass.
            long retainedOffset = stream.Position - retained;
            int read = stream.ReadAtLeast(buffer.AsSpan(retained),
                buffer.Length - retained, throwOnEndOfStream: false);
            if (read == 0)
                return null;

            Span<byte> searchable = buffer.AsSpan(0, retained + read);
            for (int search = 0; search <= searchable.Length - marker;)
            {
                int relative = searchable[search..].IndexOf(BlockSignature);
                // A match too close to the end to hold a full header is left for the next pass,
                // where the carried-over tail completes it.
                if (relative < 0 || search + relative > searchable.Length - marker)
                    break;
                int headerOffset = search + relative;
                // Advancing by one keeps overlapping candidates in reach.
                search = headerOffset + 1;
                Span<byte> header = searchable.Slice(headerOffset, marker);
                // The name length stored at offset 22 must match before the name bytes themselves
                // are compared.
                if (ReadUInt32(header, 22) != DisplayMeshName.Length
                        || !header[BlockHeaderSize..].SequenceEqual(DisplayMeshName))
                    continue;

                // The payload starts directly after the name.
                long offset = retainedOffset + headerOffset + marker;
                uint decodedLength = ReadUInt32(header, 10);
                uint encodedLength = ReadUInt32(header, 14);
                uint checksum = ReadUInt32(header, 18);
                // A header whose fields meet both relations (field at 10 equal to twice the field
                // at 18, field at 14 equal to half of it) is skipped and the scan goes on.
                if (decodedLength != 2UL * checksum
                    || encodedLength != checksum / 2)
                {
                    // Zero sizes, or an encoded length running past the end of the file, leave the
                    // block unreadable.
                    if (encodedLength == 0 || checksum == 0
                        || encodedLength > stream.Length - offset)
                    {
                        throw new InvalidDataException(
                            Tr.T("Exchange_SldprtInvalidMesh"));
                    }
                    long maxSource = Math.Min(limits.MaximumSourceBytes,
                        MaximumBlockBytes);
                    if (encodedLength > maxSource || checksum > maxSource)
                        throw new InvalidDataException(
                            Tr.T("Exchange_SldprtMeshTooLarge"));
                    // The field at 14 becomes the on-disk length, the field at 18 the expanded
                    // length and the field at 10 the CRC that ReadPayload checks; both sizes are
                    // at most MaximumBlockBytes here, so the int casts cannot overflow.
                    return new Block(offset, checked((int)encodedLength),
                        checked((int)checksum), decodedLength);
                }
            }

            // Keeps the last marker − 1 bytes at the front of the buffer so a header split across
            // two reads is still found; a complete header needs marker bytes, so none is seen
            // twice.
            retained = Math.Min(searchable.Length, marker - 1);
            searchable[^retained..].CopyTo(buffer);
        }
    }

    /// <summary>
    /// Reads Block.Length bytes at Block.Offset, then returns them either as-is or inflated to
    /// ExpandedLength, whichever form passes the CRC.
    /// </summary>
    private static byte[] ReadPayload(FileStream stream, Block block,
        CancellationToken cancellation)
    {
        stream.Position = block.Offset;
        var encoded = new byte[block.Length];
        for (int read = 0; read < encoded.Length; read += BufferSize)
        {
            cancellation.ThrowIfCancellationRequested();
            stream.ReadExactly(encoded.AsSpan(read,
                Math.Min(BufferSize, encoded.Length - read)));
        }

        // A payload already at its expanded size with a matching CRC is stored uncompressed and
        // used directly.
        if (encoded.Length == block.ExpandedLength
            && ChecksumMatches(encoded, block.Checksum, cancellation))
        {
            return encoded;
        }

        var decoded = new byte[block.ExpandedLength];
        // Standard zlib header test (RFC 1950): method 8, window field at most 7, and the first
        // two bytes as a big-endian number divisible by 31. If that test or the zlib inflate
        // fails, the bytes are retried as raw deflate.
        if ((encoded.Length >= 2 && (encoded[0] & 0x0F) == 8
            && (encoded[0] >> 4) <= 7
            && ((encoded[0] << 8) | encoded[1]) % 31 == 0
            && TryInflate(encoded, decoded, block.Checksum, zlib: true, cancellation))
            || TryInflate(encoded, decoded, block.Checksum, zlib: false, cancellation))
        {
            return decoded;
        }

        // Neither form produced exactly ExpandedLength bytes with a matching CRC.
        throw new InvalidDataException(Tr.T("Exchange_SldprtInvalidMesh"));
    }

    /// <summary>
    /// Returns true only when the stream yields exactly decoded.Length bytes, then ends, and the
    /// output passes the CRC; corrupt or short input returns false rather than throwing.
    /// </summary>
    private static bool TryInflate(byte[] encoded, byte[] decoded, uint checksum,
        bool zlib, CancellationToken cancellation)
    {
        using var source = new MemoryStream(encoded, writable: false);
        using Stream inflater = zlib
            ? new System.IO.Compression.ZLibStream(source,
                System.IO.Compression.CompressionMode.Decompress)
            : new System.IO.Compression.DeflateStream(source,
                System.IO.Compression.CompressionMode.Decompress);
        try
        {
            for (int written = 0; written < decoded.Length; written += BufferSize)
            {
                cancellation.ThrowIfCancellationRequested();
                inflater.ReadExactly(decoded.AsSpan(written,
                    Math.Min(BufferSize, decoded.Length - written)));
            }
            // A leftover byte means the stream expands past the expected length, so the payload is
            // rejected.
            return inflater.ReadByte() == -1
                && ChecksumMatches(decoded, checksum, cancellation);
        }
        catch (Exception e) when (e is InvalidDataException
            or EndOfStreamException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parses six consecutive descriptors after the signature and checks that the strip counts
    /// agree with the position array; on success table.End is the offset just past the last
    /// descriptor's elements.
    /// </summary>
    private static bool TryReadTable(ReadOnlySpan<byte> data, int offset,
        CancellationToken cancellation, out StripTable table)
    {
        table = default;
        // The second uint array and the byte array are parsed only to step over them. Normals may
        // be absent, but when present there must be one per position.
        if (!TryReadDescriptor(data, ref offset, sizeof(uint), 8,
                out Descriptor counts)
            || counts.Count == 0
            || !TryReadDescriptor(data, ref offset,
                3 * sizeof(float), 100, out Descriptor positions)
            || !TryReadDescriptor(data, ref offset,
                3 * sizeof(float), 100, out Descriptor normals)
            || !TryReadDescriptor(data, ref offset, sizeof(uint), 8, out _)
            || !TryReadDescriptor(data, ref offset, sizeof(uint), 8,
                out Descriptor headers)
            || !TryReadDescriptor(data, ref offset, sizeof(byte), 8, out _)
            || (normals.Count != 0 && normals.Count != positions.Count)
            || headers.Count != counts.Count)
        {
            return false;
        }

        long vertices = 0;
        for (int i = 0; i < counts.Count; i++)
        {
            if ((i & 0xFFF) == 0)
                cancellation.ThrowIfCancellationRequested();
            uint count = ReadUInt32(data, counts.Offset + i * sizeof(uint));
            vertices += count;
            // count < 3 is tested first, so 2 * (count − 1) cannot wrap; a 5-vertex strip needs a
            // header value of 8. The running total is checked against positions at each step.
            if (count < 3 || vertices > positions.Count
                || ReadUInt32(data, headers.Offset + i * sizeof(uint))
                    != 2 * (count - 1))
            {
                return false;
            }
        }
        // Strips must use up every position exactly, which lets Read walk the vertices with no
        // further bounds checks.
        if (vertices != positions.Count)
            return false;

        table = new StripTable(offset, counts, positions);
        return true;
    }

    /// <summary>
    /// A descriptor is 16 bytes: element size, kind, a field that must equal 2, and element count,
    /// followed directly by the elements. On success offset moves past those elements.
    /// </summary>
    private static bool TryReadDescriptor(ReadOnlySpan<byte> data, ref int offset,
        int elementSize, uint kind, out Descriptor descriptor)
    {
        descriptor = default;
        if (offset > data.Length - DescriptorSize
            || ReadUInt32(data, offset) != elementSize
            || ReadUInt32(data, offset + 4) != kind
            || ReadUInt32(data, offset + 8) != 2)
        {
            return false;
        }

        uint count = ReadUInt32(data, offset + 12);
        int start = offset + DescriptorSize;
        // Dividing the remaining length rather than multiplying the count keeps this bound check
        // free of overflow.
        if (count > (data.Length - start) / elementSize)
            return false;

        descriptor = new Descriptor(start, checked((int)count));
        offset = start + checked((int)count) * elementSize;
        return true;
    }

    /// <summary>
    /// Reads three little-endian floats at a byte offset and scales each by 1000; a NaN or infinity
    /// rejects the whole mesh.
    /// </summary>
    private static Pnt ReadVertex(ReadOnlySpan<byte> data, int offset)
    {
        double x = BinaryPrimitives.ReadSingleLittleEndian(data[offset..]) * 1000.0;
        double y = BinaryPrimitives.ReadSingleLittleEndian(data[(offset + 4)..]) * 1000.0;
        double z = BinaryPrimitives.ReadSingleLittleEndian(data[(offset + 8)..]) * 1000.0;
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
            throw new InvalidDataException(Tr.T("Exchange_SldprtInvalidMesh"));
        return new Pnt(x, y, z);
    }

    /// <summary>
    /// Tests each component of the cross product of the two edges from a with exact comparisons, so
    /// only exactly collinear or coincident points count as having no area.
    /// </summary>
    private static bool HasArea(Pnt a, Pnt b, Pnt c)
    {
        double x1 = b.X - a.X, y1 = b.Y - a.Y, z1 = b.Z - a.Z;
        double x2 = c.X - a.X, y2 = c.Y - a.Y, z2 = c.Z - a.Z;
        return y1 * z2 != z1 * y2 || z1 * x2 != x1 * z2 || x1 * y2 != y1 * x2;
    }

    /// <summary>
    /// Little-endian read; Slice throws if fewer than four bytes remain at offset.
    /// </summary>
    private static uint ReadUInt32(ReadOnlySpan<byte> data, int offset)
    {
        Span<byte> value = stackalloc byte[4];
        data.Slice(offset, 4).CopyTo(value);
        return BinaryPrimitives.ReadUInt32LittleEndian(value);
    }

    /// <summary>
    /// Swaps the two nibbles of each ASCII byte, so 'C' (0x43) becomes 0x34.
    /// </summary>
    private static byte[] EncodeBlockName(string name)
    {
        byte[] result = Encoding.ASCII.GetBytes(name);
        for (int i = 0; i < result.Length; i++)
            result[i] = (byte)((result[i] << 4) | (result[i] >> 4));
        return result;
    }

    /// <summary>
    /// Standard reflected CRC-32 lookup table for polynomial 0xEDB88320.
    /// </summary>
    private static uint[] BuildChecksumTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < table.Length; i++)
        {
            uint value = i;
            for (int bit = 0; bit < 8; bit++)
                value = (value & 1) != 0 ? (value >> 1) ^ 0xEDB88320U : value >> 1;
            table[i] = value;
        }
        return table;
    }

    /// <summary>
    /// CRC-32 with an all-ones start and final inversion, compared with the expected value;
    /// cancellation is checked every 65,536 bytes.
    /// </summary>
    private static bool ChecksumMatches(byte[] data, uint expected,
        CancellationToken cancellation)
    {
        uint value = uint.MaxValue;
        for (int i = 0; i < data.Length; i++)
        {
            if ((i & 0xFFFF) == 0)
                cancellation.ThrowIfCancellationRequested();
            value = value >> 8 ^ ChecksumTable[(int)((value ^ data[i]) & 0xFF)];
        }
        return ~value == expected;
    }

    /// <summary>
    /// Length is the size on disk, ExpandedLength the size after inflation, and Checksum the CRC-32
    /// of the final bytes.
    /// </summary>
    private readonly record struct Block(long Offset, int Length,
        int ExpandedLength, uint Checksum);
    private readonly record struct Descriptor(int Offset, int Count);
    /// <summary>
    /// End is the byte offset just past the table; Counts and Positions locate their element arrays
    /// in the payload.
    /// </summary>
    private readonly record struct StripTable(int End, Descriptor Counts,
        Descriptor Positions);
}
