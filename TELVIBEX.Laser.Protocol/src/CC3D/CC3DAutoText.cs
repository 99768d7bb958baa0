/*
 * Builds and checks the byte frames for the board's AutoText date text and its serial-EEPROM map,
 * and holds the glyph resources and offline status values that go with them. CC3DAutoTextProtocol
 * builds 220-byte date headers from a format code, template, prefix and suffix. It renders dates
 * to measure text length and to list the characters needed, and wraps headers, glyph entries, map
 * blocks and reads in CC3DBoardToolsProtocol.Frame. CC3DAutoTextResource checks a header, a font
 * of compiled records and a glyph table against each other before it keeps defensive copies.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// Bit-for-bit CC3D/2 AutoText and internal serial-EEPROM command frames.
/// </summary>
internal static class CC3DAutoTextProtocol
{
    /// <summary>
    /// Fixed header length. DateHeader produces it, and Header, MergeDateHeader and the resource
    /// constructor require it.
    /// </summary>
    public const int HeaderSize = 220;

    public static byte[] Header(int slot, ReadOnlySpan<byte> header)
    {
        Slot(slot);
        if (header.Length != HeaderSize)
            throw new ArgumentException("AutoText header must be 220 bytes.", nameof(header));
        return CC3DBoardToolsProtocol.Frame(0xef,
            new CC3DPayloadWriter().U16((ushort)slot).Bytes(header).ToArray());
    }

    public static byte[] Character(int slot, byte character, uint pointer, short width, short height)
    {
        Slot(slot);
        byte[] r = CC3DBoardToolsProtocol.Frame(0xee,
            new CC3DPayloadWriter().U16((ushort)slot).U16(character).U32(pointer).I16(width).I16(height).ToArray());
        // Byte 1 is overwritten with the payload size: 2 + 2 + 4 + 2 + 2 = 12 bytes from the
        // writer chain above.
        r[1] = 12;
        return r;
    }

    public static byte[] SerialMap(int globalOffset, ReadOnlySpan<byte> bytes)
    {
        // The offset must be a multiple of 32 from 0 to 2016, so the 64 possible blocks cover
        // exactly 2048 bytes and no block runs past the end.
        if (globalOffset < 0 || globalOffset % 32 != 0 || globalOffset > 2016 || bytes.Length != 32)
            throw new ArgumentException("SerialMap requires an aligned 32-byte block within 2048 bytes.");
        byte[] r = CC3DBoardToolsProtocol.Frame(0xed,
            new CC3DPayloadWriter().U16((ushort)globalOffset).U16(32).Bytes(bytes).ToArray());
        // As in Character, byte 1 becomes the payload size: 2 + 2 + 32 = 36.
        r[1] = 36;
        return r;
    }

    public static byte[] Read(uint offset, int count)
    {
        // This keeps offset + count within 28928; for example, count 16 allows offsets up to
        // 28912. Subtracting instead of adding avoids uint overflow.
        if (count is < 1 or > 16 || offset > 28928u - (uint)count)
            throw new ArgumentOutOfRangeException(nameof(count));
        return CC3DBoardToolsProtocol.Frame(0xf4,
            new CC3DPayloadWriter().U32(offset).U32((uint)count).U16(0).ToArray());
    }

    public static byte[] ParseRead(byte[] response, int count)
    {
        // A valid reply is the 0xf4 code, the echoed count, then exactly count data bytes; only
        // those data bytes are returned.
        if (response is null || count is < 1 or > 16 || response.Length != count + 2
            || response[0] != 0xf4 || response[1] != count)
            throw new InvalidDataException("Invalid AutoText byte-count response.");
        return response.AsSpan(2).ToArray();
    }

    public static byte[] DateHeader(int slot, int format, string template,
        string prefix = "", string suffix = "", uint scaleQ12 = 4096)
    {
        // Null texts become empty, so only the length and byte-range rules in CheckText can reject
        // them.
        Slot(slot);
        template ??= "";
        prefix ??= "";
        suffix ??= "";
        CheckText(prefix, 8); CheckText(suffix, 8);
        if (scaleQ12 == 0) throw new ArgumentOutOfRangeException(nameof(scaleQ12));
        // The latest supported instant gives the widest rendering for fixed formats. For example,
        // format 17 gives "23:59:59", 8 characters, which is then added to the prefix and suffix
        // lengths.
        string maximum = FormatDate(format, template, new DateTimeOffset(2099, 12, 31, 23, 59, 59, TimeSpan.Zero));
        if (prefix.Length + maximum.Length + suffix.Length > 48)
            throw new ArgumentException("日期正文及前后缀合计最多 48 个字符。");

        byte[] h = new byte[HeaderSize];
        void U16(int offset, ushort value) => BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(offset), value);
        void U32(int offset, uint value) => BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(offset), value);
        U16(0, (ushort)slot);
        U16(2, 1);
        U16(4, 10);
        U16(6, 1);
        U32(8, 1);
        // Header layout (big-endian UTF-16 units): format at 22, template at 32 (up to 32 chars),
        // prefix at 128 and suffix at 144 (8 chars each), the scale twice at 160 and 164, and the
        // prefix and suffix lengths at 172 and 174.
        U16(22, (ushort)format);
        // The template is stored only for format 24; for other formats it is neither validated nor
        // written.
        if (format == 24)
        {
            for (int i = 0; i < template.Length; i++) U16(32 + i * 2, template[i]);
        }
        for (int i = 0; i < prefix.Length; i++) U16(128 + i * 2, prefix[i]);
        for (int i = 0; i < suffix.Length; i++) U16(144 + i * 2, suffix[i]);
        U32(160, scaleQ12);
        U32(164, scaleQ12);
        U16(172, (ushort)prefix.Length);
        U16(174, (ushort)suffix.Length);
        return h;
    }

    public static string FormatDate(int format, string template, DateTimeOffset instant)
    {
        // Rendering uses the UTC view of the instant, and only years 2000 to 2099 are accepted.
        DateTime u = instant.UtcDateTime;
        int Y = u.Year;
        if (Y is < 2000 or > 2099) throw new ArgumentOutOfRangeException(nameof(instant));
        switch (format)
        {
            case 1: return $"{u.Month}/{u.Day}/{u.Year % 100:D2}";
            // Fields in formats 1, 16 and 17 are not zero-padded; 03:04 renders as "3:4".
            case 16: return $"{u.Hour}:{u.Minute}";
            case 17: return $"{u.Hour}:{u.Minute}:{u.Second}";
            case 18: return u.ToString("yyMMdd", CultureInfo.InvariantCulture);
            case 19: return u.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture);
            case 24:
                CheckText(template, 32);
                if (string.IsNullOrEmpty(template)) throw new ArgumentException("日期模板不能为空。");
                var s = new StringBuilder();
                for (int i = 0; i < template.Length; i++)
                {
                    char c = template[i];
                    if (c != '%') { s.Append(c); continue; }
                    // Each '%' must be followed by an optional width digit 1 to 4 and then one of
                    // Y, M, D, H, N, S; a template that ends mid-escape is rejected.
                    if (++i == template.Length) throw new ArgumentException("日期模板转义不完整。");
                    int width = 0; char k = template[i];
                    if (k is >= '1' and <= '4') { width = template[i] - '0'; if (++i == template.Length) throw new ArgumentException("日期模板转义不完整。"); }
                    k = template[i];
                    int value = k switch { 'Y' => u.Year, 'M' => u.Month, 'D' => u.Day, 'H' => u.Hour, 'N' => u.Minute, 'S' => u.Second, _ => throw new ArgumentException("日期模板支持 %Y、%M、%D、%H、%N、%S。") };
                    int output = value;
                    // With width 1 to 3, %Y keeps only the low digits. For 2027, %2Y gives 27 and
                    // %3Y gives 027, while %Y with no width pads to 4 (2027). Other fields pad
                    // only when a width is given, so %2M in January is "01" and %M is "1".
                    if (template[i] == 'Y' && width is > 0 and < 4) output = value % (width == 2 ? 100 : width == 1 ? 10 : 1000);
                    int pad = width == 0 && template[i] == 'Y' ? 4 : width;
                    s.Append(output.ToString(pad > 0 ? "D" + pad : "0", CultureInfo.InvariantCulture));
                }
                if (s.Length > 48) throw new ArgumentException("日期文字超过 48 个字符。");
                return s.ToString();
            default: throw new ArgumentOutOfRangeException(nameof(format), "Unsupported CC3D RTC date format.");
        }
    }

    /// <summary>
    /// Copies from requested only the format, template, prefix, suffix, both scale words and the
    /// two lengths. All other bytes keep the previous header's values unless that header is all
    /// zeros, in which case requested is copied whole.
    /// </summary>
    public static byte[] MergeDateHeader(byte[]? previous, byte[] requested)
    {
        if (previous is not { Length: HeaderSize } || requested is not { Length: HeaderSize })
            throw new ArgumentException("Invalid date header.");
        if (!previous.Any(b => b != 0)) return (byte[])requested.Clone();
        byte[] r = (byte[])previous.Clone();
        Buffer.BlockCopy(requested, 22, r, 22, 2);
        Buffer.BlockCopy(requested, 32, r, 32, 64);
        Buffer.BlockCopy(requested, 128, r, 128, 40);
        Buffer.BlockCopy(requested, 172, r, 172, 4);
        return r;
    }

    public static IReadOnlyCollection<byte> RequiredCharacters(int format, string template,
        string prefix = "", string suffix = "")
    {
        // The sample instant's render supplies any literal template characters and separators. The
        // digits 0 to 9 are always added because later dates can show any digit.
        string sample = FormatDate(format, template, new DateTimeOffset(2027, 1, 2, 3, 4, 5, TimeSpan.Zero));
        CheckText(prefix, 8); CheckText(suffix, 8);
        // Characters are cast to bytes, which CheckText keeps lossless for prefix, suffix and
        // template. The result is distinct and in ascending order.
        return ("0123456789" + sample + prefix + suffix)
            .Select(c => (byte)c).Distinct().OrderBy(c => c).ToArray();
    }

    private static void CheckText(string s, int maximum)
    {
        // Text must be non-null, no longer than maximum, and made of characters 1 to 255 so each
        // fits in a single byte.
        if (s is null || s.Length > maximum || s.Any(c => c == 0 || c > 255))
            throw new ArgumentException($"板卡文字最多 {maximum} 个单字节字符。");
    }

    internal static void Slot(int slot)
    {
        if (slot is < 0 or > 7) throw new ArgumentOutOfRangeException(nameof(slot));
    }
}

/// <summary>
/// Pointer is an absolute font record index; the resource constructor requires it to fall inside
/// the slot's segment.
/// </summary>
internal readonly record struct CC3DAutoTextGlyph(byte Character, uint Pointer, short Width, short Height);

internal sealed class CC3DAutoTextResource
{
    private readonly byte[] _header;
    private readonly byte[][] _font;
    private readonly CC3DAutoTextGlyph[] _glyphs;
    public int Slot { get; }

    /// <summary>
    /// These getters return copies, so callers cannot change the validated state.
    /// </summary>
    public byte[] Header => (byte[])_header.Clone();
    public byte[][] Font => _font.Select(x => (byte[])x.Clone()).ToArray();
    public CC3DAutoTextGlyph[] Glyphs => (CC3DAutoTextGlyph[])_glyphs.Clone();

    public CC3DAutoTextResource(int slot, byte[] header,
        IEnumerable<byte[]> font, IEnumerable<CC3DAutoTextGlyph> glyphs)
    {
        CC3DAutoTextProtocol.Slot(slot);
        if (header is not { Length: 220 }) throw new ArgumentException("Invalid AutoText header.");
        ArgumentNullException.ThrowIfNull(font); ArgumentNullException.ThrowIfNull(glyphs);
        byte[][] frames = font.ToArray();
        if (frames.Any(x => x is null)) throw new ArgumentException("Invalid null font frame.");
        Slot = slot; _header = (byte[])header.Clone();
        _font = frames.Select(x => (byte[])x.Clone()).ToArray();
        _glyphs = glyphs.ToArray();
        if (_font.Length is < 1 or > 10000)
            throw new ArgumentException("字形资源必须位于一个 10000 记录字体段内。");
        if (_glyphs.Select(x => x.Character).Distinct().Count() != _glyphs.Length)
            throw new ArgumentException("Duplicate glyph.");
        foreach (byte[] d in _font)
        {
            // Byte 1 is the record length rounded up to even; for example, d[1] = 5 requires a
            // 6-byte record.
            if (d.Length < 2 || d.Length != d[1] + (d[1] & 1))
                throw new ArgumentException("Invalid font frame.");
            if (d[0] == 0x12) { if (d.Length != 4) throw new ArgumentException("Invalid glyph Return."); continue; }
            // The result is discarded; the call is made so that any exception it throws rejects
            // the record.
            if (d[0] is 0x26 or 0x28) CC3DListProtocol.FromCompiledFrame(d);
            else throw new ArgumentException("字体生成器只允许 XY 矢量和 Return 记录。");
        }
        ushort fmt = BinaryPrimitives.ReadUInt16BigEndian(_header.AsSpan(22));
        string TextAt(int offset, int count)
        {
            var s = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                ushort c = BinaryPrimitives.ReadUInt16BigEndian(_header.AsSpan(offset + i * 2));
                if (c == 0) break;
                s.Append((char)c);
            }
            return s.ToString();
        }
        // Stored lengths are capped at 8, and TextAt also stops at the first zero unit.
        string prefix = TextAt(128, Math.Min(8, (int)BinaryPrimitives.ReadUInt16BigEndian(_header.AsSpan(172))));
        string suffix = TextAt(144, Math.Min(8, (int)BinaryPrimitives.ReadUInt16BigEndian(_header.AsSpan(174))));
        // This re-renders through FormatDate, so a header with an unsupported format code throws
        // here. Every character the date text can show must have a glyph.
        IReadOnlyCollection<byte> required = CC3DAutoTextProtocol.RequiredCharacters(fmt, TextAt(32, 32), prefix, suffix);
        var supplied = _glyphs.Select(x => x.Character).ToHashSet();
        if (required.Any(c => !supplied.Contains(c))) throw new ArgumentException("日期文字缺少所需字形。");

        // Each slot owns a block of 10000 record numbers; slot 0 starts at 120000 and slot 7 at
        // 190000.
        uint segment = (uint)((12 + slot) * 10000);
        foreach (CC3DAutoTextGlyph g in _glyphs)
        {
            if (g.Pointer < segment || g.Pointer >= segment + _font.Length)
                throw new ArgumentException("Glyph pointer leaves the selected font segment.");
            int low = (int)(g.Pointer - segment);
            while (low < _font.Length && _font[low][0] != 0x12) low++;
            if (low == _font.Length) throw new ArgumentException("Glyph has no Return.");
        }
    }
}

internal readonly record struct CC3DOfflineProgress(CC3DOfflineState State, uint Total, uint Fed);

internal readonly record struct CC3DOfflineSelection(
    byte PinSlot,
    byte? LatchedSlot,
    byte HostSlot,
    CC3DOfflineState State,
    byte Flags)
{
    /// <summary>
    /// Each flag property tests one bit of Flags, from 0x01 here up to 0x20 for FaultLocked.
    /// </summary>
    public bool OwnsBoard => (Flags & 0x01) != 0;
    public bool Ready => (Flags & 0x02) != 0;
    public bool Running => (Flags & 0x04) != 0;
    public bool DirectoryMode => (Flags & 0x08) != 0;
    public bool HardwareSlotSelection => (Flags & 0x10) != 0;
    public bool FaultLocked => (Flags & 0x20) != 0;
}
