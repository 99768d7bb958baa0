/*
 * Holds immutable records for decoded EZM data: an entity, a triangle part, glyph fields and BREP
 * trailer fields. Entity vertices and triangle-part triangles are not stored as objects; each
 * accessor checks the index against a stored count, slices one fixed-size record from a byte blob
 * and reads little-endian doubles and bytes at fixed offsets.
 */
namespace TELVIBEX.Exchange.Ezm3D;

using System.Buffers.Binary;
using System.Numerics;

/// <summary>Text glyph resource fields found in type 7 entities.</summary>
internal sealed record EzmTextGlyph(uint Encoding, string FontName, uint SourceFontField, uint GlyphCode, EzmBlob FixedFields);

/// <summary>One decoded EZM entity. Raw is the exact bounded payload; optional payloads are location-only slices of Raw.</summary>
internal sealed record EzmEntity(
    uint Kind,
    uint Version,
    EzmBlob Raw,
    int VertexCount = 0,
    int VertexStride = 0,
    uint VertexVersion = 0,
    EzmBlob VertexData = default,
    EzmTextGlyph? Glyph = null,
    IReadOnlyList<double>? Matrix = null,
    IReadOnlyList<double>? RealBox = null,
    EzmCurveProperties? CurveProperties = null)
{
    public EzmVertex Vertex(int index)
    {
        // The unsigned comparison rejects negative indexes and indexes at or past VertexCount in
        // one test.
        if ((uint)index >= (uint)this.VertexCount)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        // Vertex i starts at byte i * VertexStride, so index 2 with a stride of 61 begins at byte
        // 122.
        ReadOnlySpan<byte> r = this.VertexData.Span.Slice(index * this.VertexStride, this.VertexStride);
        EzmPoint p = new(Double(r, 0), Double(r, 8), Double(r, 16));
        double od = Double(r, 24); byte f = r[32]; double td = Double(r, 33); double kd = Double(r, 41);
        byte n = r[49]; byte nx = r[50];
        byte none = r[51]; byte nminus = r[52];
        // Only vertex version 2 carries the trailing double at offset 53, so the stride must be at
        // least 61 bytes then and 53 otherwise.
        double? ds = this.VertexVersion == 2 ? Double(r, 53) : null;
        return new EzmVertex(p, od, f, td, kd, n, nx, none, nminus, ds);
    }

    internal static double Double(ReadOnlySpan<byte> s, int p) => BinaryPrimitives.ReadDoubleLittleEndian(s.Slice(p, 8));
}

/// <summary>One type 23 repeated CSG triangle part.</summary>
internal sealed record EzmTrianglePart(byte SourceFlag, int TriangleCount, EzmBlob Triangles)
{
    public (EzmPoint A, EzmPoint B, EzmPoint C, EzmPoint N) Triangle(int index)
    {
        if ((uint)index >= (uint)this.TriangleCount)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        // Each triangle record is 100 bytes long; its first 4 bytes are skipped and the next 96
        // hold four points of three doubles, so index 1 reads bytes 104 to 199.
        ReadOnlySpan<byte> r = this.Triangles.Span.Slice((index * 100) + 4, 96);
        return (Point(r, 0), Point(r, 24), Point(r, 48), Point(r, 72));
    }

    /// <summary>
    /// Reads x, y and z as consecutive little-endian doubles, 24 bytes per point.
    /// </summary>
    internal static EzmPoint Point(ReadOnlySpan<byte> s, int p) => new(
        BinaryPrimitives.ReadDoubleLittleEndian(s.Slice(p, 8)),
        BinaryPrimitives.ReadDoubleLittleEndian(s.Slice(p + 8, 8)),
        BinaryPrimitives.ReadDoubleLittleEndian(s.Slice(p + 16, 8)));
}

/// <summary>Fixed BREP trailer evidence before model/bbox fields.</summary>
internal sealed record EzmBrep(
    uint DeepFlag,
    uint ModelId,
    uint SourceField19404,
    uint SourceField19408,
    IReadOnlyList<double> InitialCenter,
    EzmBlob Data,
    IReadOnlyList<uint> FaceTypes,
    IReadOnlyList<uint> FaceNormalReversals,
    IReadOnlyList<double> SourceTag2);
