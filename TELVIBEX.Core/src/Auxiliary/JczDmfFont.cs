/*
 * Parses a dot-matrix font file into one array of points per character. Load checks the size and
 * the magic text, reads a description and the cell size from fixed header offsets, then walks a
 * table of absolute glyph offsets that starts at byte 474. The smallest non-zero offset is taken
 * as the end of that table. Each slot index is mapped to a character by adding it to '0', and
 * slots whose data would run past the file end are skipped.
 */
using System.Text;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>
/// 点阵字库加载器（.jdc / .jsf / .sft）。
/// <code>
/// 0          : 魔术字符串（15 字节 ASCII）
/// 158        : float cellW
/// 162        : float cellH
/// 474        : 字模偏移表（每项 4 字节绝对偏移，字符代码 = 表内索引 + '0'）
/// 每个字模   : byte[3] = 点数，自 +5 起每点 float X + float Y
/// </code>
/// 同时接受旧版魔术字符串。
/// </summary>
public sealed class JczDmfFont
{
    private const int OFFSET_TABLE_START = 474;
    private const char FIRST_GLYPH_CODE = '0';
    private const string MAGIC = "XD2 SINGLE FONT";
    /// <summary>
    /// The second accepted magic string is built from its characters at run time rather than kept
    /// as a constant.
    /// </summary>
    private static readonly string LegacyMagic = string.Concat([.. "JCZ SINGLE FONT"]);

    public string Description { get; private set; }
    public float CellWidth { get; private set; } = 5f;
    public float CellHeight { get; private set; } = 7f;

    /// <summary>每个字形的点阵列表，每个 (float X, float Y)。</summary>
    private readonly Dictionary<char, (float X, float Y)[]> _Glyphs =
        new Dictionary<char, (float X, float Y)[]>();

    public IReadOnlyDictionary<char, (float X, float Y)[]> Glyphs => _Glyphs;

    /// <summary>取得 ch 的点集（忽略大小写）。返回 false 表示该符号在字库中不存在。</summary>
    public bool TryGetDots(char ch, out (float X, float Y)[] dots)
        => _Glyphs.TryGetValue(char.ToUpperInvariant(ch), out dots);

    public static JczDmfFont Load(string path)
    {
        if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
        if (!File.Exists(path)) throw new FileNotFoundException("点阵字体文件不存在。", path);

        var bytes = File.ReadAllBytes(path);
        // The header plus at least two table entries, 482 bytes in all, must be present.
        const int MIN_FILE_SIZE = OFFSET_TABLE_START + 8;
        if (bytes.Length < MIN_FILE_SIZE) throw new InvalidDataException("点阵字体文件太小：" + path);
        var magic = Encoding.ASCII.GetString(bytes, 0, MAGIC.Length);
        if (magic != MAGIC && magic != LegacyMagic) throw new InvalidDataException("点阵字体文件格式不匹配：" + path);

        // 描述文本从第 50 字节开始；若该字节不是可打印字符则从第 51 字节开始
        var descOffset = bytes[50];
        var descStart = (descOffset >= 0x21 && descOffset <= 0x7E) ? 50 : 51;

        var font = new JczDmfFont
        {
            Description = ReadAsciiZ(bytes, descStart, 64),
            CellWidth = BitConverter.ToSingle(bytes, 158),
            CellHeight = BitConverter.ToSingle(bytes, 162),
        };

        // The table has no stored length. Glyph data is assumed to start right after the table, so
        // the lowest glyph offset marks where the table ends.
        var firstValidOffset = FindFirstNonZeroOffset(bytes);
        var entryTableStart = firstValidOffset;
        // For example, a lowest offset of 874 gives (874 − 474) / 4 = 100 slots, covering
        // characters '0' to '0' + 99.
        var slotCount = (entryTableStart - OFFSET_TABLE_START) / 4;

        for (var slot = 0; slot < slotCount; slot++)
        {
            var rel = BitConverter.ToInt32(bytes, OFFSET_TABLE_START + slot * 4);
            if (rel == 0) continue;             // 空槽
            var entryOffset = rel;             // 偏移是绝对地址，直接使用
            if (entryOffset + 5 > bytes.Length) continue;

            // The point count is the single byte at +3, so a glyph holds at most 255 points. A
            // count of zero leaves the character out.
            var nStrokes = bytes[entryOffset + 3];
            if (nStrokes == 0) continue;
            var cursor = entryOffset + 5;
            if (cursor + nStrokes * 8 > bytes.Length) continue;

            // 每个点 8 字节 = float X + float Y
            var dots = new (float X, float Y)[nStrokes];
            for (var k = 0; k < nStrokes; k++)
            {
                var x = BitConverter.ToSingle(bytes, cursor + k * 8);
                var y = BitConverter.ToSingle(bytes, cursor + k * 8 + 4);
                dots[k] = (x, y);
            }

            // The character is the slot index added to '0', so slot 17 becomes 'A'. TryGetDots
            // upper-cases its argument, so lookups ignore case.
            var ch = (char)(FIRST_GLYPH_CODE + slot);
            font._Glyphs[ch] = dots;
        }

        return font;
    }

    /// <summary>
    /// Tracks the smallest positive value while scanning in 4-byte steps. The scan stops at the
    /// first non-zero entry after the second slot once some positive value has been seen, so
    /// usually only the first few entries are read.
    /// </summary>
    private static int FindFirstNonZeroOffset(byte[] bytes)
    {
        var min = int.MaxValue;
        for (var pos = OFFSET_TABLE_START; pos + 4 <= bytes.Length; pos += 4)
        {
            var v = BitConverter.ToInt32(bytes, pos);
            if (v > 0 && v < min) min = v;
            if (v != 0 && pos > OFFSET_TABLE_START + 4 && min < int.MaxValue) break;
        }
        if (min == int.MaxValue) throw new InvalidDataException("点阵字体文件中没有有效字模。");
        return min;
    }

    /// <summary>
    /// Reads up to maxLen bytes, stopping at the first zero byte or the end of the array.
    /// </summary>
    private static string ReadAsciiZ(byte[] bytes, int start, int maxLen)
    {
        var end = Math.Min(start + maxLen, bytes.Length);
        var len = 0;
        for (var i = start; i < end; i++)
        {
            if (bytes[i] == 0) break;
            len++;
        }
        return Encoding.ASCII.GetString(bytes, start, len);
    }
}
