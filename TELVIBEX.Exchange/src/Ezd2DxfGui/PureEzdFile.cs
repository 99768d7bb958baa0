/*
 * Reads the fixed header of an EZD file and the sections it points to: guide lines, pen parameter
 * sets and a Huffman-compressed entity block. Each entry point validates the header itself, then
 * follows a little-endian UInt32 pointer from a fixed header offset. Every pointer goes through
 * CheckedOffset and every read through RequireRange, so bad offsets surface as
 * InvalidDataException rather than index errors. Guide and pen records are parsed as field blocks
 * by EzdByteReader, and the Get helpers turn missing or short fields into fallback values.
 */
using System.Buffers.Binary;
using System.Text;

namespace Ezd2DxfGui;

internal static class PureEzdFile
{
    /// <summary>
    /// Byte offsets into the header: the format version, then the pointers to the guide section,
    /// the pen section and the entity block.
    /// </summary>
    internal const int VersionOffset = 20;
    internal const int GuideSectionPointerOffset = 348;
    internal const int PenSectionPointerOffset = 352;
    internal const int EntityBlockPointerOffset = 364;

    /// <summary>
    /// Files shorter than this fail ValidateHeader, so the fixed-offset header reads stay inside
    /// the array; the limits below cap the guide count and the decompressed buffer at 512 MiB.
    /// </summary>
    private const int MinimumHeaderSize = 372;
    private const int MaximumGuideCount = 10000;
    private const int MaximumDecompressedSize = 512 * 1024 * 1024;

    internal static (List<double> Horizontal, List<double> Vertical) ReadGuides(byte[] fileData)
    {
        ValidateHeader(fileData);

        var horizontal = new List<double>();
        var vertical = new List<double>();
        uint guidePointer = ReadUInt32(fileData, GuideSectionPointerOffset);
        // A zero pointer means the file has no guide section, and both lists come back empty.
        if (guidePointer == 0)
        {
            return (horizontal, vertical);
        }

        // Section layout is an Int32 count at +0 and a UInt32 pointer to the records at +4, which
        // is why 8 bytes are required.
        int guideSectionOffset = CheckedOffset(guidePointer, fileData.Length, "辅助线区");
        RequireRange(fileData, guideSectionOffset, 8, "辅助线区头");
        int count = ReadInt32(fileData, guideSectionOffset);
        if (count < 0 || count > MaximumGuideCount)
        {
            throw new InvalidDataException($"EZD 辅助线数量异常: {count}.");
        }
        // Returning before the records pointer is read means an empty section may hold any value
        // there.
        if (count == 0)
        {
            return (horizontal, vertical);
        }

        int dataOffset = CheckedOffset(ReadUInt32(fileData, guideSectionOffset + 4), fileData.Length, "辅助线数据");
        var reader = new EzdByteReader(fileData) { Position = dataOffset };
        for (int index = 0; index < count; index++)
        {
            List<EzdField> fields = reader.ReadFieldBlock($"辅助线[{index}]");
            // Each record needs a direction of at least 2 bytes and an 8-byte coordinate; any
            // further fields are ignored.
            if (fields.Count < 2 || fields[0].Length < 2 || fields[1].Length < 8)
            {
                throw new InvalidDataException($"EZD 辅助线[{index}]字段不完整.");
            }

            ushort direction = fields[0].UInt16();
            double value = fields[1].Double();
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new InvalidDataException($"EZD 辅助线[{index}]坐标无效: {value}.");
            }

            // A direction code other than the two cases below aborts the whole read rather than
            // skipping that one guide.
            switch (direction)
            {
                case 0x0048:
                    horizontal.Add(value);
                    break;
                case 0x0056:
                    vertical.Add(value);
                    break;
                default:
                    throw new InvalidDataException($"EZD 辅助线[{index}]方向无效: 0x{direction:X4}.");
            }
        }

        return (horizontal, vertical);
    }

    internal static byte[] DecompressEntityBlock(byte[] fileData)
    {
        ValidateHeader(fileData);

        // Block header: decompressed length at +0, compressed length at +8 and the Huffman table
        // pointer at +12; the 20 bytes required also cover fields this method does not read.
        int block = CheckedOffset(ReadUInt32(fileData, EntityBlockPointerOffset), fileData.Length, "实体压缩块");
        RequireRange(fileData, block, 20, "实体压缩块头");

        uint decompressedLength = ReadUInt32(fileData, block + 0);
        uint compressedLength = ReadUInt32(fileData, block + 8);
        int huffmanOffset = CheckedOffset(ReadUInt32(fileData, block + 12), fileData.Length, "Huffman 表");
        if (decompressedLength == 0 || decompressedLength > MaximumDecompressedSize)
        {
            throw new InvalidDataException($"EZD 实体解压长度异常: {decompressedLength} bytes.");
        }

        // These checked casts throw OverflowException for values above int.MaxValue; the
        // compressed length is otherwise bounded only by the RequireRange further down.
        int outputLength = checked((int)decompressedLength);
        int compressedLengthInt = checked((int)compressedLength);
        RequireRange(fileData, huffmanOffset, 2, "Huffman 符号数量");
        int entryCount = ReadUInt16(fileData, huffmanOffset);
        if (entryCount <= 0 || entryCount > 256)
        {
            throw new InvalidDataException($"EZD Huffman 符号数量异常: {entryCount}.");
        }

        // Each table entry is 7 bytes: the symbol byte, a UInt32 code and a UInt16 bit length. The
        // compressed bits start right after the last entry.
        int entryOffset = huffmanOffset + 2;
        RequireRange(fileData, entryOffset, checked(entryCount * 7), "Huffman 符号表");
        var decode = new Dictionary<ulong, byte>(entryCount);
        int maxBits = 0;
        for (int index = 0; index < entryCount; index++)
        {
            int offset = entryOffset + index * 7;
            byte symbol = fileData[offset];
            uint code = ReadUInt32(fileData, offset + 1);
            int bits = ReadUInt16(fileData, offset + 5);
            if (bits <= 0 || bits > 32)
            {
                throw new InvalidDataException($"EZD Huffman 码长异常: symbol={symbol}, bits={bits}.");
            }

            // The key puts the bit length above the code, so equal values of different lengths
            // stay distinct: code 1 with 1 bit gives 0x100000001, binary 01 with 2 bits gives
            // 0x200000001.
            ulong key = HuffmanKey(bits, code);
            if (!decode.TryAdd(key, symbol))
            {
                throw new InvalidDataException("EZD Huffman 表含重复编码.");
            }
            maxBits = Math.Max(maxBits, bits);
        }

        int compressedOffset = entryOffset + entryCount * 7;
        RequireRange(fileData, compressedOffset, compressedLengthInt, "Huffman 压缩数据");

        var output = new byte[outputLength];
        int outputOffset = 0;
        uint currentCode = 0;
        int currentBits = 0;
        // Stops as soon as the output is full, so padding bits left in the last byte are never
        // decoded.
        for (int sourceOffset = 0; sourceOffset < compressedLengthInt && outputOffset < output.Length; sourceOffset++)
        {
            byte sourceByte = fileData[compressedOffset + sourceOffset];
            for (int shift = 7; shift >= 0 && outputOffset < output.Length; shift--)
            {
                // Bits are taken most significant first, with a lookup after each bit; for source
                // byte 0xA0 the code grows 1, then 10, then 101.
                currentCode = (currentCode << 1) | (uint)((sourceByte >> shift) & 0x01);
                currentBits++;
                if (decode.TryGetValue(HuffmanKey(currentBits, currentCode), out byte symbol))
                {
                    output[outputOffset++] = symbol;
                    currentCode = 0;
                    currentBits = 0;
                }
                else if (currentBits > maxBits)
                {
                    throw new InvalidDataException($"EZD Huffman 数据无效，解码停在输出偏移 0x{outputOffset:X}.");
                }
            }
        }

        // Reached when the compressed bytes run out before the expected length has been produced.
        if (outputOffset != output.Length)
        {
            throw new InvalidDataException($"EZD Huffman 数据提前结束: expected={output.Length}, actual={outputOffset}.");
        }

        return output;
    }

    internal static IReadOnlyDictionary<int, MarkingParametersInfo> ReadPens(byte[] fileData)
    {
        ValidateHeader(fileData);

        var result = new Dictionary<int, MarkingParametersInfo>();
        uint penPointer = ReadUInt32(fileData, PenSectionPointerOffset);
        if (penPointer == 0)
        {
            return result;
        }

        int penSection = CheckedOffset(penPointer, fileData.Length, "笔参数区");
        RequireRange(fileData, penSection, 8, "笔参数区头");
        // Same layout as the guide section: UInt32 count at +0 and a pointer to the records at +4.
        uint itemCount = ReadUInt32(fileData, penSection);
        if (itemCount == 0)
        {
            return result;
        }
        if (itemCount > 256)
        {
            throw new InvalidDataException($"EZD 笔数量异常: {itemCount}.");
        }

        int dataSection = CheckedOffset(ReadUInt32(fileData, penSection + 4), fileData.Length, "笔参数数据");
        var reader = new EzdByteReader(fileData) { Position = dataSection };
        for (int index = 0; index < (int)itemCount; index++)
        {
            List<EzdField> fields = reader.ReadFieldBlock($"笔参数[{index}]");
            // Pens are keyed by their position in the section, 0 to count - 1, which BuildPen also
            // stores as PenIndex.
            result[index] = BuildPen(index, fields);
        }

        return result;
    }

    private static MarkingParametersInfo BuildPen(int index, List<EzdField> fields)
    {
        uint raw = GetUInt32(fields, 0);
        // Moves the low byte to the red position and the third byte to the blue position, keeps
        // the middle byte and forces alpha to 0xFF; raw 0x00112233 becomes 0xFF332211, dropping
        // the top byte.
        uint argb = (0xFF000000u |
                     ((raw & 0xFFu) << 16) |
                     (raw & 0xFF00u) |
                     ((raw & 0xFF0000u) >> 16));
        // Each value comes from a fixed field index. Missing or short fields fall back to 0,
        // except Passes, which defaults to 1 and is raised to at least 1. IsEnabled is true for
        // every pen.
        return new MarkingParametersInfo
        {
            PenIndex = index,
            PenName = GetString(fields, 1),
            ColorArgb = argb,
            IsEnabled = true,
            Passes = Math.Max(1, GetInt32(fields, 4, 1)),
            SpeedMmPerSecond = GetDouble(fields, 5),
            PowerPercent = GetDouble(fields, 6),
            FrequencyHz = GetInt32(fields, 7),
            QPulseWidth = GetInt32(fields, 8),
            StartDelayMicroseconds = GetInt32(fields, 9),
            EndDelayMicroseconds = GetInt32(fields, 10),
            PolygonDelayMicroseconds = GetInt32(fields, 11),
            JumpSpeedMmPerSecond = GetDouble(fields, 12),
            JumpPositionDelayMicroseconds = GetInt32(fields, 13),
            JumpDistanceDelayMicroseconds = GetInt32(fields, 14),
            LaserOffDelayMicroseconds = GetInt32(fields, 23)
        };
    }

    /// <summary>
    /// Returns the fallback instead of throwing when the index is out of range or the field has
    /// fewer bytes than the value needs: 4 for integers, 8 for doubles.
    /// </summary>
    internal static int GetInt32(List<EzdField> fields, int index, int fallback = 0)
    {
        return index >= 0 && index < fields.Count && fields[index].Length >= 4 ? fields[index].Int32() : fallback;
    }

    internal static uint GetUInt32(List<EzdField> fields, int index, uint fallback = 0)
    {
        return index >= 0 && index < fields.Count && fields[index].Length >= 4 ? fields[index].UInt32() : fallback;
    }

    internal static double GetDouble(List<EzdField> fields, int index, double fallback = 0)
    {
        return index >= 0 && index < fields.Count && fields[index].Length >= 8 ? fields[index].Double() : fallback;
    }

    internal static string GetString(List<EzdField> fields, int index)
    {
        // Only the index is checked here; the field is passed to UnicodeString whatever its
        // length.
        return index >= 0 && index < fields.Count ? fields[index].UnicodeString() : string.Empty;
    }

    internal static void ValidateHeader(byte[] fileData)
    {
        if (fileData == null || fileData.Length < MinimumHeaderSize)
        {
            throw new InvalidDataException("文件太短，不是有效的 EZD 文件.");
        }

        // The first 16 bytes are read as eight UTF-16 characters, and trailing NULs are trimmed
        // before the case-insensitive prefix check.
        string id = Encoding.Unicode.GetString(fileData, 0, 16).TrimEnd('\0');
        if (!id.StartsWith("EZCAD", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("EZD 文件标识无效: \"" + id + "\".");
        }

        int version = ReadInt32(fileData, VersionOffset);
        // Only 2001 passes, and any other version throws NotSupportedException, a different type
        // from the InvalidDataException used for structural errors.
        if (version != 2001)
        {
            throw new NotSupportedException($"暂不支持 EZD 格式版本 {version}，当前支持 2001.");
        }
    }

    internal static ushort ReadUInt16(byte[] data, int offset)
    {
        RequireRange(data, offset, 2, "UInt16");
        return BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset, 2));
    }

    internal static int ReadInt32(byte[] data, int offset)
    {
        RequireRange(data, offset, 4, "Int32");
        return BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset, 4));
    }

    internal static uint ReadUInt32(byte[] data, int offset)
    {
        RequireRange(data, offset, 4, "UInt32");
        return BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset, 4));
    }

    internal static void RequireRange(byte[] data, int offset, int length, string context)
    {
        // The check is written as offset > Length - length so no sum can overflow; with a 100-byte
        // array, offset 98 and length 4 fail because 98 > 96.
        if (offset < 0 || length < 0 || offset > data.Length - length)
        {
            throw new InvalidDataException($"{context} 越界: offset=0x{offset:X}, length={length}, file={data.Length}.");
        }
    }

    private static int CheckedOffset(uint value, int dataLength, string context)
    {
        // Offsets must fit in int and point strictly inside the data; whether enough bytes follow
        // is left to RequireRange at each use.
        if (value > int.MaxValue || value >= (uint)dataLength)
        {
            throw new InvalidDataException($"{context}偏移无效: 0x{value:X8}.");
        }

        return (int)value;
    }

    private static ulong HuffmanKey(int bitLength, uint code)
    {
        return ((ulong)(uint)bitLength << 32) | code;
    }
}
