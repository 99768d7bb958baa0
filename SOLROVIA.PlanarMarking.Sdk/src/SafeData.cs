/*
 * Wraps caller-supplied binary data and image settings in immutable objects that check sizes and
 * enum values in the constructor. Each byte holder copies its input through
 * SafeDataRules.CopyBytes and hashes the copy, so the digest always describes the stored bytes.
 * Public byte getters return a new clone on each call, while internal span properties let code in
 * this assembly read the stored array without copying it. ImageSourceInfo is built from an
 * EmbeddedImageData and keeps only its metadata and digest. RgbaColor provides value equality over
 * its four channels.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>Defines a compact opaque RGBA color independent of UI libraries.</summary>
public readonly struct RgbaColor : IEquatable<RgbaColor>
{
    /// <summary>
    /// Alpha defaults to 255, the largest byte value, when a caller passes only three channels.
    /// </summary>
    public RgbaColor(byte red, byte green, byte blue, byte alpha = 255)
    {
        Red = red; Green = green; Blue = blue; Alpha = alpha;
    }

    public byte Red   { get; }
    public byte Green { get; }
    public byte Blue  { get; }
    public byte Alpha { get; }

    /// <summary>
    /// Equality compares all four channels. GetHashCode combines the same four values, so equal
    /// colors always hash alike.
    /// </summary>
    public bool Equals(RgbaColor other) => Red == other.Red && Green == other.Green && Blue == other.Blue && Alpha == other.Alpha;
    public override bool Equals(object? obj) => obj is RgbaColor color && Equals(color);

    public override int GetHashCode() => HashCode.Combine(Red, Green, Blue, Alpha);
}

/// <summary>Copies one bounded .dim image into converter-owned managed memory.</summary>
public sealed class MemoryDocument
{
    private readonly byte[] _content;

    /// <param name="formatVersion">The native .dim format version supplied with the content.</param>
    public MemoryDocument(int formatVersion, byte[] content)
    {
        // The version is checked before any copy, so an out-of-range version never allocates a
        // buffer.
        if (formatVersion is < 1 or > 16)
            throw new ArgumentOutOfRangeException(nameof(formatVersion));
        // Content must be 1 to 16777216 bytes (16 MiB). Hashing the private copy keeps
        // ContentSha256 matching the stored bytes even if the caller later changes its own array.
        _content = SafeDataRules.CopyBytes(content, 1, 16777216, nameof(content));
        FormatVersion = formatVersion;
        ContentSha256 = SafeDataRules.Sha256(_content);
    }

    public int FormatVersion { get; }
    public int ByteCount => _content.Length;
    public string ContentSha256 { get; }
    /// <summary>
    /// Every read allocates a new array, so changing the returned bytes cannot alter the document.
    /// ContentSpan avoids that allocation for code in this assembly.
    /// </summary>
    public byte[] Content => (byte[])_content.Clone();
    internal ReadOnlySpan<byte> ContentSpan => _content;
}

/// <summary>Copies one bounded preview canvas produced by the converter.</summary>
public sealed class PreviewBuffer
{
    private readonly byte[] _pixels;

    public PreviewBuffer(int width, int height, PreviewPixelFormat pixelFormat, byte[] pixels)
    {
        // Width and height are checked against the limits 4096, 4096 and 16777216 before any size
        // arithmetic.
        SafeDataRules.RequireDimensions(width, height, 4096, 4096, 16777216);
        if (!Enum.IsDefined(pixelFormat)) throw new ArgumentOutOfRangeException(nameof(pixelFormat));
        // Rgba32 uses 4 bytes per pixel, and every other defined format is treated as 1. For
        // example, 100×50 in Rgba32 needs exactly 20000 bytes with a stride of 400.
        var bytesPerPixel = pixelFormat == PreviewPixelFormat.Rgba32 ? 4 : 1;
        // A checked multiplication throws OverflowException instead of wrapping around. Passing
        // expected as both minimum and maximum requires the pixel array to be exactly that long.
        var expected = checked(width * height * bytesPerPixel);
        _pixels = SafeDataRules.CopyBytes(pixels, expected, expected, nameof(pixels));
        // Stride is derived rather than supplied, so a preview row has no padding.
        Width = width; Height = height; PixelFormat = pixelFormat; Stride = checked(width * bytesPerPixel);
        ContentSha256 = SafeDataRules.Sha256(_pixels);
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public PreviewPixelFormat PixelFormat { get; }
    public int ByteCount => _pixels.Length;
    public string ContentSha256 { get; }
    public byte[] Pixels => (byte[])_pixels.Clone();
    internal ReadOnlySpan<byte> PixelSpan => _pixels;
}

/// <summary>Copies one bounded image supplied by a desktop application.</summary>
public sealed class EmbeddedImageData
{
    private readonly byte[] _pixels;

    public EmbeddedImageData(int width, int height, int stride, ImagePixelFormat pixelFormat, byte[] pixels)
    {
        SafeDataRules.RequireDimensions(width, height, 8192, 8192, 16777216);
        if (!Enum.IsDefined(pixelFormat)) throw new ArgumentOutOfRangeException(nameof(pixelFormat));
        // The byte width per format comes from SafeDataRules.BytesPerPixel, unlike PreviewBuffer's
        // fixed rule.
        var bytesPerPixel = SafeDataRules.BytesPerPixel(pixelFormat);
        var minimumStride = checked(width * bytesPerPixel);
        // Padding per row is allowed. For example, width 10 at 3 bytes per pixel gives a minimum
        // stride of 30, so a stride of 32 is accepted, while 29 or anything over 32768 throws.
        if (stride < minimumStride || stride > 32768) throw new ArgumentOutOfRangeException(nameof(stride));
        // With stride 32 and height 5, exactly 160 bytes are required. The 67108864-byte quota is
        // checked before the copy is made.
        var expected = checked(stride * height);
        if (expected > 67108864) throw new ArgumentException("The image exceeds its byte quota.", nameof(pixels));
        _pixels = SafeDataRules.CopyBytes(pixels, expected, expected, nameof(pixels));
        Width = width; Height = height; Stride = stride; PixelFormat = pixelFormat;
        ContentSha256 = SafeDataRules.Sha256(_pixels);
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public ImagePixelFormat PixelFormat { get; }
    public int ByteCount => _pixels.Length;
    public string ContentSha256 { get; }
    public byte[] Pixels => (byte[])_pixels.Clone();
    internal ReadOnlySpan<byte> PixelSpan => _pixels;
}

/// <summary>Expresses Marker-exposed image preprocessing operations without command text.</summary>
public sealed class ImageProcessingSettings
{
    public ImageProcessingSettings(double brightness, double contrast, byte threshold, bool invert, ImageDitherMode ditherMode)
    {
        // Brightness is bounded to -1.0–1.0 and contrast to 0.0–4.0. Threshold is a byte, so its
        // full 0–255 range is accepted without a check.
        NumericRules.RequireRange(brightness, -1.0d, 1.0d, nameof(brightness));
        NumericRules.RequireRange(contrast, 0.0d, 4.0d, nameof(contrast));
        if (!Enum.IsDefined(ditherMode)) throw new ArgumentOutOfRangeException(nameof(ditherMode));
        Brightness = brightness; Contrast = contrast; Threshold = threshold; Invert = invert; DitherMode = ditherMode;
    }

    public double Brightness { get; }
    public double Contrast { get; }
    public byte Threshold { get; }
    public bool Invert { get; }
    public ImageDitherMode DitherMode { get; }
}

/// <summary>Exposes public metadata of a retained image without returning all of its pixel data.</summary>
public sealed class ImageSourceInfo
{
    /// <summary>
    /// Copies only metadata and the existing digest string from the source, so no reference to the
    /// pixel array is kept.
    /// </summary>
    internal ImageSourceInfo(EmbeddedImageData source)
    {
        Width = source.Width; Height = source.Height; Stride = source.Stride; PixelFormat = source.PixelFormat;
        ByteCount = source.ByteCount; ContentSha256 = source.ContentSha256;
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public ImagePixelFormat PixelFormat { get; }
    public int ByteCount { get; }
    public string ContentSha256 { get; }
}
