/*
 * Holds the shared types of the EZM3D reader: size and count limits with defaults, an exception
 * that carries a byte offset, a view into a source buffer, and point, vertex and curve-property
 * records.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace TELVIBEX.Exchange.Ezm3D;

/// <summary>EZM3D 读取器的限制参数。</summary>
internal sealed record EzmLimits(
    int SourceBytes = 256 * 1024 * 1024,
    int Records = 200000,
    int Vertices = 3000000,
    int Triangles = 2000000,
    int Parts = 10000,
    int Depth = 64,
    int StringCharacters = 32768);

internal sealed class EzmReadException : IOException
{ public int Offset { get; }
  /// <summary>
  /// The offset is shown in hexadecimal, so offset 255 reads "EZM3D at 0xFF: …".
  /// </summary>
  public EzmReadException(int offset, string message) : base($"EZM3D at 0x{offset:X}: {message}") { Offset = offset; } }

/// <summary>原始载荷的只读视图。</summary>
internal readonly struct EzmBlob
{
    /// <summary>
    /// Several blobs can refer to one source array; Span slices it without copying.
    /// </summary>
    private readonly byte[] _source;
    public int Offset { get; }
    public int Length { get; }
    public ReadOnlySpan<byte> Span => _source.AsSpan(Offset, Length);
    internal EzmBlob(byte[] source, int offset, int length)
    { _source = source; Offset = offset; Length = length; }
    /// <summary>
    /// The hash is recomputed on every access and returned as uppercase hex.
    /// </summary>
    public string Sha256 => Convert.ToHexString(SHA256.HashData(Span));
}

/// <summary>EZM3D 三维坐标点。</summary>
internal readonly record struct EzmPoint(double X, double Y, double Z);

internal readonly record struct EzmVertex(EzmPoint Position, double Scalar,
    byte Type, double Value1, double Value2, byte Flag1, byte Flag2,
    byte Flag3, byte Flag4, double? Version2Scalar);

internal sealed record EzmCurveProperties(uint Flags, double Tolerance,
    uint SourceField, uint SourceClosed, byte Closed);
