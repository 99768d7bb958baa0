/*
 * Reads a PLY polygon file into an IndexedMesh. The file may be ASCII or binary, and binary may
 * use either byte order. The header is read byte by byte to collect element and property
 * declarations. PlyValueReader then decodes the body from the same stream position, walking the
 * elements in header order. The vertex element supplies positions and optional normals.
 * Vertex-index lists in the face element are fan-triangulated into one flat index list. Every
 * other element is read and discarded. Fixed constants and ModelImportLimits bound every count,
 * and cancellation is polled once per element and every 16384 records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange;

internal static class PlyMeshReader
{
    /// <summary>
    /// Header size cap of 1 &lt;&lt; 20 = 1,048,576 bytes, summed over all header lines in
    /// _ReadHeaderLine.
    /// </summary>
    private const int MaximumHeaderBytes = 1 << 20;
    private const int MaximumHeaderLines = 4096;
    private const int MaximumPropertiesPerElement = 256;
    private const int MaximumAsciiTokenCharacters = 4096;
    /// <summary>
    /// Applied to every element before its records are touched, including elements that are only
    /// skipped.
    /// </summary>
    private const long MaximumRecordCount = 50_000_000;

    /// <summary>
    /// Encoding chosen by the header's format line; the two binary variants differ only in byte
    /// order, which PlyValueReader._ReadBytes handles.
    /// </summary>
    private enum PlyFormat
    {
        Ascii,
        BinaryLittleEndian,
        BinaryBigEndian,
    }

    /// <summary>
    /// Target of _ParseType, which maps both the classic names (char, uchar, short, ...) and the
    /// sized names (int8, uint8, int16, ...) onto the same value.
    /// </summary>
    private enum PlyScalarType
    {
        Int8,
        UInt8,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Float32,
        Float64,
    }

    /// <summary>
    /// Elements are kept in declaration order, which is also the order their records appear in the
    /// body.
    /// </summary>
    private sealed class PlyHeader
    {
        public PlyFormat Format { get; set; }
        public List<PlyElement> Elements { get; } = new();
    }

    /// <summary>
    /// Count is the number of records that follow in the body; each record holds one value or list
    /// per entry of Properties, in that order.
    /// </summary>
    private sealed class PlyElement
    {
        public PlyElement(string name, long count)
        {
            Name = name;
            Count = count;
        }

        public string Name { get; }
        public long Count { get; }
        public List<PlyProperty> Properties { get; } = new();
    }

    private sealed class PlyProperty
    {
        public PlyProperty(
            string name,
            PlyScalarType valueType,
            PlyScalarType? countType = null)
        {
            Name = name;
            ValueType = valueType;
            // Scalar properties get Int8 here, but CountType is only read when IsList is true.
            CountType = countType ?? default;
            IsList = countType is not null;
        }

        public string Name { get; }
        public PlyScalarType ValueType { get; }
        public PlyScalarType CountType { get; }
        public bool IsList { get; }
    }

    /// <summary>
    /// PLY records carry no length prefixes, so every element must be decoded in order even when
    /// its data is unused. Throws InvalidDataException unless a vertex element and at least one
    /// face with three or more indices are found.
    /// </summary>
    public static IndexedMesh Read(
        string fileName,
        ModelImportLimits limits,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // A null limits argument falls back to the default limits.
        limits ??= ModelImportLimits.Default;
        using var stream = new FileStream(
            fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Leaves the stream positioned on the first body byte, where the value reader starts.
        var header = _ReadHeader(stream);
        var values = new PlyValueReader(stream, header.Format);
        Pnt[]? positions = null;
        Dir[]? normals = null;
        var indices = new List<int>();
        // -1 means no vertex element has been seen yet.
        int vertexCount = -1;

        foreach (var element in header.Elements)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (element.Count < 0 || element.Count > MaximumRecordCount)
            {
                throw new InvalidDataException(
                    $"PLY element '{element.Name}' has an invalid record count.");
            }

            if (element.Name.Equals("vertex", StringComparison.OrdinalIgnoreCase))
            {
                if (positions is not null)
                {
                    throw new InvalidDataException("PLY contains more than one vertex element.");
                }
                // A zero-count vertex element is rejected here, so a non-null positions array
                // always holds at least one vertex.
                if (element.Count <= 0 || element.Count > limits.MaximumVertexCount)
                {
                    throw new InvalidDataException("PLY vertex count exceeds the import limit.");
                }

                vertexCount = checked((int)element.Count);
                positions = new Pnt[vertexCount];
                // Normals are kept only when all three of nx, ny and nz are declared; if one or
                // two are declared, their values are still read but dropped.
                bool hasNormals = element.Properties.Any(property =>
                    property.Name.Equals("nx", StringComparison.OrdinalIgnoreCase))
                    && element.Properties.Any(property =>
                        property.Name.Equals("ny", StringComparison.OrdinalIgnoreCase))
                    && element.Properties.Any(property =>
                        property.Name.Equals("nz", StringComparison.OrdinalIgnoreCase));
                if (hasNormals)
                {
                    normals = new Dir[vertexCount];
                }
                // Starts true only when normals are declared and is cleared by the first
                // degenerate normal.
                bool normalsValid = hasNormals;

                for (int index = 0; index < vertexCount; ++index)
                {
                    // The mask 0x3FFF makes the token be checked at records 0, 16384, 32768 and so
                    // on, rather than on every record.
                    if ((index & 0x3FFF) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    // The NaN defaults make a missing x, y or z property fail the IsFinite check
                    // below; missing normal components stay zero.
                    double x = double.NaN, y = double.NaN, z = double.NaN;
                    double normalX = 0, normalY = 0, normalZ = 0;
                    foreach (var property in element.Properties)
                    {
                        // List properties on a vertex are consumed only to keep the stream aligned
                        // with the next property.
                        if (property.IsList)
                        {
                            _SkipList(values, property, limits.MaximumVertexCount);
                            continue;
                        }

                        // Every scalar is read even when its name is unused, because the next
                        // property's bytes start right after it.
                        var value = values.ReadDouble(property.ValueType);
                        // Unrecognised names are ignored, and if a name is declared twice the
                        // later value wins.
                        switch (property.Name.ToLowerInvariant())
                        {
                            case "x": x = value; break;
                            case "y": y = value; break;
                            case "z": z = value; break;
                            case "nx": normalX = value; break;
                            case "ny": normalY = value; break;
                            case "nz": normalZ = value; break;
                        }
                    }
                    if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
                    {
                        throw new InvalidDataException(
                            "PLY vertex is missing a finite x, y or z coordinate.");
                    }
                    positions[index] = new Pnt(x, y, z);
                    if (normals is not null)
                    {
                        // The squared length is compared with 1e-24, which equals a length of
                        // 1e-12. For example, (1e-13, 0, 0) gives 1e-26 and counts as degenerate.
                        double length = normalX * normalX
                            + normalY * normalY
                            + normalZ * normalZ;
                        if (!double.IsFinite(length) || length <= 1e-24)
                        {
                            normalsValid = false;
                            // Only fills the slot; once any normal is degenerate the whole array
                            // is dropped after the loop, so either every vertex has a normal or
                            // none does.
                            normals[index] = Dir.DZ;
                        }
                        else
                        {
                            normals[index] = new Dir(normalX, normalY, normalZ);
                        }
                    }
                }
                if (!normalsValid)
                {
                    normals = null;
                }
            }
            else if (element.Name.Equals("face", StringComparison.OrdinalIgnoreCase))
            {
                // If more than one face element is declared, the triangles of each are appended to
                // the same index list.
                for (long record = 0; record < element.Count; ++record)
                {
                    if ((record & 0x3FFF) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    // Stays null unless an index list with three or more entries is read, in which
                    // case the record produces triangles.
                    int[]? face = null;
                    bool indexListFound = false;
                    foreach (var property in element.Properties)
                    {
                        // Scalar face properties, such as per-face colours, are decoded and
                        // discarded.
                        if (!property.IsList)
                        {
                            values.ReadDouble(property.ValueType);
                            continue;
                        }

                        // List length is bounded by MaximumVertexCount for every list, including
                        // the ones that are only skipped.
                        int count = _ReadListCount(values, property, limits.MaximumVertexCount);
                        // Both common spellings of the index list name are accepted,
                        // case-insensitively.
                        bool indexList = property.Name.Equals(
                            "vertex_indices", StringComparison.OrdinalIgnoreCase)
                            || property.Name.Equals(
                                "vertex_index", StringComparison.OrdinalIgnoreCase);
                        if (!indexList)
                        {
                            for (int item = 0; item < count; ++item)
                            {
                                values.ReadDouble(property.ValueType);
                            }
                            continue;
                        }
                        // A second index list is rejected even when the first was too short to
                        // produce triangles.
                        if (indexListFound)
                        {
                            throw new InvalidDataException(
                                "PLY face contains more than one vertex-index list.");
                        }
                        indexListFound = true;

                        // Lists of zero to two indices are still consumed so the stream stays
                        // aligned, but the record adds no triangles.
                        if (count < 3)
                        {
                            for (int item = 0; item < count; ++item)
                            {
                                values.ReadInteger(property.ValueType);
                            }
                            continue;
                        }
                        // A fan over n indices gives n - 2 triangles.
                        long triangleCount = (long)count - 2;
                        // Compares against the room left instead of adding, so the sum cannot
                        // overflow. Example: limit 100 with 98 triangles stored (294 indices); a
                        // pentagon adds 3, 3 > 2, so it throws.
                        if (triangleCount > limits.MaximumTriangleCount - indices.Count / 3)
                        {
                            throw new InvalidDataException(
                                "PLY triangle count exceeds the import limit.");
                        }

                        face = new int[count];
                        for (int item = 0; item < count; ++item)
                        {
                            long value = values.ReadInteger(property.ValueType);
                            // Negative indices, and UInt32 values above int.MaxValue, are rejected
                            // here.
                            if (value < 0 || value > int.MaxValue)
                            {
                                throw new InvalidDataException(
                                    "PLY contains an invalid vertex index.");
                            }
                            face[item] = checked((int)value);
                        }
                    }

                    if (face is not null)
                    {
                        // Fan triangulation around the first index: [a,b,c,d,e] becomes (a,b,c),
                        // (a,c,d), (a,d,e).
                        for (int item = 1; item + 1 < face.Length; ++item)
                        {
                            indices.Add(face[0]);
                            indices.Add(face[item]);
                            indices.Add(face[item + 1]);
                        }
                    }
                }
            }
            else
            {
                // Elements other than vertex and face are decoded record by record and thrown
                // away, only to reach the data behind them.
                for (long record = 0; record < element.Count; ++record)
                {
                    if ((record & 0x3FFF) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    foreach (var property in element.Properties)
                    {
                        if (property.IsList)
                        {
                            _SkipList(values, property, limits.MaximumVertexCount);
                        }
                        else
                        {
                            values.ReadDouble(property.ValueType);
                        }
                    }
                }
            }
        }

        if (positions is null || vertexCount <= 0)
        {
            throw new InvalidDataException("PLY does not contain a vertex element.");
        }
        if (indices.Count == 0)
        {
            throw new InvalidDataException("PLY does not contain triangulatable faces.");
        }

        var mesh = new IndexedMesh(positions, indices.ToArray(), normals);
        // The assembled mesh is passed the same vertex and triangle limits that bounded the read.
        mesh.Validate(limits.MaximumVertexCount, limits.MaximumTriangleCount);
        return mesh;
    }

    /// <summary>
    /// Consumes a list property (its count, then count values of ValueType) without keeping
    /// anything.
    /// </summary>
    private static void _SkipList(
        PlyValueReader reader,
        PlyProperty property,
        int maximumCount)
    {
        int count = _ReadListCount(reader, property, maximumCount);
        for (int index = 0; index < count; ++index)
        {
            reader.ReadDouble(property.ValueType);
        }
    }

    /// <summary>
    /// Reads a list length in the property's CountType and accepts 0 through maximumCount. Because
    /// maximumCount is an int, the cast to int cannot overflow.
    /// </summary>
    private static int _ReadListCount(
        PlyValueReader reader,
        PlyProperty property,
        int maximumCount)
    {
        long count = reader.ReadInteger(property.CountType);
        if (count < 0 || count > maximumCount)
        {
            throw new InvalidDataException("PLY list count is outside the supported range.");
        }
        return (int)count;
    }

    /// <summary>
    /// Parses header lines until end_header and returns the elements with their properties. A
    /// missing signature, a missing or duplicate format line, or a malformed element or property
    /// line throws InvalidDataException.
    /// </summary>
    private static PlyHeader _ReadHeader(Stream stream)
    {
        var header = new PlyHeader();
        PlyElement? current = null;
        int lineCount = 0;
        int byteCount = 0;
        bool signature = false;
        bool format = false;

        while (true)
        {
            string line = _ReadHeaderLine(stream, ref byteCount);
            // Blank lines count toward the line limit too.
            if (++lineCount > MaximumHeaderLines)
            {
                throw new InvalidDataException("PLY header contains too many lines.");
            }
            // A null separator array splits on any whitespace, and RemoveEmptyEntries collapses
            // runs of spaces or tabs.
            var tokens = line.Split(
                (char[])null!, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                continue;
            }

            // The first non-blank line must be exactly "ply" and is matched case-sensitively; all
            // later keywords are matched case-insensitively.
            if (!signature)
            {
                if (tokens.Length != 1
                    || !tokens[0].Equals("ply", StringComparison.Ordinal))
                {
                    throw new InvalidDataException("PLY signature is missing.");
                }
                signature = true;
                continue;
            }

            // Keywords with no case here fall through without effect, so unknown header lines are
            // ignored.
            switch (tokens[0].ToLowerInvariant())
            {
                case "comment":
                case "obj_info":
                    break;

                case "format":
                    if (format)
                    {
                        throw new InvalidDataException(
                            "PLY contains more than one format declaration.");
                    }
                    // The version must be the literal "1.0"; "1" or "1.00" is rejected.
                    if (tokens.Length < 3 || tokens[2] != "1.0")
                    {
                        throw new InvalidDataException("Unsupported PLY format version.");
                    }
                    header.Format = tokens[1].ToLowerInvariant() switch
                    {
                        "ascii" => PlyFormat.Ascii,
                        "binary_little_endian" => PlyFormat.BinaryLittleEndian,
                        "binary_big_endian" => PlyFormat.BinaryBigEndian,
                        _ => throw new InvalidDataException("Unsupported PLY encoding."),
                    };
                    format = true;
                    break;

                case "element":
                    // NumberStyles.None accepts digits only, so "-5" or "+5" fails and header
                    // counts are never negative.
                    if (tokens.Length != 3
                        || !long.TryParse(tokens[2], NumberStyles.None,
                            CultureInfo.InvariantCulture, out long count))
                    {
                        throw new InvalidDataException("Invalid PLY element declaration.");
                    }
                    // Later property lines attach to this element until the next element line.
                    current = new PlyElement(tokens[1], count);
                    header.Elements.Add(current);
                    break;

                case "property":
                    if (current is null)
                    {
                        throw new InvalidDataException("PLY property appears before an element.");
                    }
                    if (current.Properties.Count >= MaximumPropertiesPerElement)
                    {
                        throw new InvalidDataException(
                            "PLY element contains too many properties.");
                    }
                    // List form, e.g. "property list uchar int vertex_indices": count type uchar,
                    // value type int, name vertex_indices.
                    if (tokens.Length == 5
                        && tokens[1].Equals("list", StringComparison.OrdinalIgnoreCase))
                    {
                        current.Properties.Add(new PlyProperty(
                            tokens[4], _ParseType(tokens[3]), _ParseType(tokens[2])));
                    }
                    else if (tokens.Length == 3)
                    {
                        current.Properties.Add(new PlyProperty(
                            tokens[2], _ParseType(tokens[1])));
                    }
                    else
                    {
                        throw new InvalidDataException("Invalid PLY property declaration.");
                    }
                    break;

                case "end_header":
                    if (!format)
                    {
                        throw new InvalidDataException(
                            "PLY format declaration is missing.");
                    }
                    // An element that declares zero records may have no properties.
                    if (header.Elements.Any(element => element.Count > 0
                        && element.Properties.Count == 0))
                    {
                        throw new InvalidDataException(
                            "PLY element with records does not declare any properties.");
                    }
                    return header;
            }
        }
    }

    /// <summary>
    /// Reads one byte at a time, with no buffered reader, so no body bytes are consumed past the
    /// line's newline; binary decoding depends on that position. A line ends at LF, and CR bytes
    /// are dropped so CRLF files work. byteCount accumulates across all header lines.
    /// </summary>
    private static string _ReadHeaderLine(Stream stream, ref int byteCount)
    {
        using var line = new MemoryStream();
        while (true)
        {
            int value = stream.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException("PLY header is incomplete.");
            }
            ++byteCount;
            if (byteCount > MaximumHeaderBytes)
            {
                throw new InvalidDataException("PLY header exceeds the supported size.");
            }
            if (value == '\n')
            {
                break;
            }
            if (value != '\r')
            {
                line.WriteByte((byte)value);
            }
        }
        // Bytes outside ASCII decode as '?'.
        return Encoding.ASCII.GetString(line.ToArray());
    }

    /// <summary>
    /// Type names are matched case-insensitively; any other name throws InvalidDataException.
    /// </summary>
    private static PlyScalarType _ParseType(string name) => name.ToLowerInvariant() switch
    {
        "char" or "int8" => PlyScalarType.Int8,
        "uchar" or "uint8" => PlyScalarType.UInt8,
        "short" or "int16" => PlyScalarType.Int16,
        "ushort" or "uint16" => PlyScalarType.UInt16,
        "int" or "int32" => PlyScalarType.Int32,
        "uint" or "uint32" => PlyScalarType.UInt32,
        "float" or "float32" => PlyScalarType.Float32,
        "double" or "float64" => PlyScalarType.Float64,
        _ => throw new InvalidDataException($"Unsupported PLY scalar type '{name}'."),
    };

    /// <summary>
    /// Decodes scalars one after another from the shared stream. Callers must request values in
    /// exactly the declared property order, since nothing marks where a value starts.
    /// </summary>
    private sealed class PlyValueReader
    {
        private readonly Stream _Stream;
        private readonly PlyFormat _Format;

        public PlyValueReader(Stream stream, PlyFormat format)
        {
            _Stream = stream;
            _Format = format;
        }

        /// <summary>
        /// In ASCII mode the declared type is ignored and the token is parsed as a double,
        /// exponents included; a malformed token throws FormatException. In binary mode the type's
        /// size is read and widened to double.
        /// </summary>
        public double ReadDouble(PlyScalarType type) => _Format == PlyFormat.Ascii
            ? double.Parse(_ReadAsciiToken(), NumberStyles.Float,
                CultureInfo.InvariantCulture)
            : type switch
            {
                PlyScalarType.Int8 => (sbyte)_ReadByte(),
                PlyScalarType.UInt8 => _ReadByte(),
                PlyScalarType.Int16 => _ReadInt16(),
                PlyScalarType.UInt16 => _ReadUInt16(),
                PlyScalarType.Int32 => _ReadInt32(),
                PlyScalarType.UInt32 => _ReadUInt32(),
                PlyScalarType.Float32 => _ReadSingle(),
                PlyScalarType.Float64 => _ReadFloat64(),
                _ => throw new InvalidDataException("Unsupported PLY scalar type."),
            };

        /// <summary>
        /// Float types are refused for counts and indices in both modes. In ASCII,
        /// NumberStyles.Integer allows a sign but no decimal point, so "3.0" throws
        /// FormatException. A UInt32 always fits in the long result.
        /// </summary>
        public long ReadInteger(PlyScalarType type)
        {
            if (type is PlyScalarType.Float32 or PlyScalarType.Float64)
            {
                throw new InvalidDataException(
                    "PLY list counts and indices must use an integer type.");
            }
            return _Format == PlyFormat.Ascii
                ? long.Parse(_ReadAsciiToken(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture)
                : type switch
                {
                    PlyScalarType.Int8 => (sbyte)_ReadByte(),
                    PlyScalarType.UInt8 => _ReadByte(),
                    PlyScalarType.Int16 => _ReadInt16(),
                    PlyScalarType.UInt16 => _ReadUInt16(),
                    PlyScalarType.Int32 => _ReadInt32(),
                    PlyScalarType.UInt32 => _ReadUInt32(),
                    _ => throw new InvalidDataException("Unsupported PLY integer type."),
                };
        }

        /// <summary>
        /// Skips leading whitespace, then collects bytes until whitespace or end of stream. The
        /// whitespace byte that ends the token is consumed. Each byte is cast straight to char, and
        /// tokens longer than 4096 characters throw.
        /// </summary>
        private string _ReadAsciiToken()
        {
            var token = new StringBuilder(32);
            int value;
            do
            {
                value = _Stream.ReadByte();
                if (value < 0)
                {
                    throw new EndOfStreamException("PLY data is incomplete.");
                }
            }
            while (char.IsWhiteSpace((char)value));

            do
            {
                if (token.Length >= MaximumAsciiTokenCharacters)
                {
                    throw new InvalidDataException(
                        "PLY ASCII token exceeds the supported length.");
                }
                token.Append((char)value);
                value = _Stream.ReadByte();
            }
            while (value >= 0 && !char.IsWhiteSpace((char)value));

            return token.ToString();
        }

        private byte _ReadByte()
        {
            int value = _Stream.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException("PLY data is incomplete.");
            }
            return (byte)value;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; end of stream in the middle
        /// of a value throws.
        /// </summary>
        private byte[] _ReadBytes(int count)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = _Stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    throw new EndOfStreamException("PLY data is incomplete.");
                }
                offset += read;
            }
            // Reverses when the file's byte order differs from the machine's. A big-endian file on
            // a little-endian machine gives false != true, so the buffer is reversed.
            if (_Format == PlyFormat.BinaryLittleEndian != BitConverter.IsLittleEndian)
            {
                Array.Reverse(buffer);
            }
            return buffer;
        }

        /// <summary>
        /// BitConverter reads in machine byte order, which _ReadBytes has already matched.
        /// </summary>
        private short _ReadInt16() => BitConverter.ToInt16(_ReadBytes(2), 0);
        private ushort _ReadUInt16() => BitConverter.ToUInt16(_ReadBytes(2), 0);
        private int _ReadInt32() => BitConverter.ToInt32(_ReadBytes(4), 0);
        private uint _ReadUInt32() => BitConverter.ToUInt32(_ReadBytes(4), 0);
        private float _ReadSingle() => BitConverter.ToSingle(_ReadBytes(4), 0);
        private double _ReadFloat64() => BitConverter.ToDouble(_ReadBytes(8), 0);
    }
}
