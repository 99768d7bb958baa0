/*
 * Reads little-endian values from an in-memory EZD byte array. EzdByteReader walks the array with
 * a cursor, EzdField is a bounds-limited view of one length-prefixed field inside that same array,
 * and Matrix2D applies a nine-value projective transform to points. Sequential Read methods check
 * bounds first and then advance the cursor, while the Peek and At methods read without moving it.
 * ReadFieldBlock links the two types: it slices a counted block into EzdField views that keep
 * referring to the reader's array rather than copies. Range failures surface as
 * InvalidDataException carrying the context text and offset.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ezd2DxfGui
{
    internal sealed class EzdByteReader
    {
        /// <summary>
        /// Source bytes, only read here; every bounds check is measured against this array's
        /// length.
        /// </summary>
        private readonly byte[] _data;
        /// <summary>
        /// Cursor for all sequential reads, kept between 0 and _data.Length inclusive; equal to the
        /// length means everything has been consumed.
        /// </summary>
        private int _position;

        internal EzdByteReader(byte[] data)
        {
            _data = data ?? throw new ArgumentNullException(nameof(data));
        }

        internal int Position
        {
            get => _position;
            set
            {
                // Allows value == Length so callers can seek to the end, but any read there then
                // fails in Require.
                if (value < 0 || value > _data.Length)
                {
                    throw new InvalidDataException($"EZD 读取位置越界: 0x{value:X}.");
                }

                _position = value;
            }
        }

        internal int Length => _data.Length;

        internal int Remaining => _data.Length - _position;

        /// <summary>
        /// Reads relative to the cursor without advancing it; a negative offset is accepted as long
        /// as the resulting absolute index stays inside the array.
        /// </summary>
        internal byte PeekByte(int relativeOffset)
        {
            Require(_position + relativeOffset, 1, "Byte");
            return _data[_position + relativeOffset];
        }

        internal int PeekInt32()
        {
            return Int32At(_position);
        }

        internal uint PeekUInt32(int relativeOffset)
        {
            return UInt32At(_position + relativeOffset);
        }

        /// <summary>
        /// Absolute-offset read that ignores the cursor and leaves it unchanged.
        /// </summary>
        internal int Int32At(int offset)
        {
            Require(offset, sizeof(int), "Int32");
            return BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(offset, sizeof(int)));
        }

        internal uint UInt32At(int offset)
        {
            Require(offset, sizeof(uint), "UInt32");
            return BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(offset, sizeof(uint)));
        }

        internal ushort ReadUInt16(string context)
        {
            Require(_position, sizeof(ushort), context);
            ushort value = BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(_position, sizeof(ushort)));
            _position += sizeof(ushort);
            return value;
        }

        internal int ReadInt32(string context)
        {
            Require(_position, sizeof(int), context);
            int value = BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(_position, sizeof(int)));
            _position += sizeof(int);
            return value;
        }

        internal double ReadDouble(string context)
        {
            Require(_position, sizeof(double), context);
            // Reads the raw 64-bit pattern in little-endian order and reinterprets it, so the
            // result does not depend on the machine's byte order.
            long bits = BinaryPrimitives.ReadInt64LittleEndian(_data.AsSpan(_position, sizeof(long)));
            _position += sizeof(double);
            return BitConverter.Int64BitsToDouble(bits);
        }

        internal Point2D ReadPoint(string context)
        {
            // X is read before Y because C# evaluates arguments left to right; the point consumes
            // 16 bytes.
            return new Point2D(ReadDouble(context + ".X"), ReadDouble(context + ".Y"));
        }

        internal List<EzdField> ReadFieldBlock(string context)
        {
            int start = _position;
            // The count is read, and the cursor advanced, before validation, so any exception in
            // this method leaves the cursor partway through the block.
            int fieldCount = ReadInt32(context + "字段数量");
            // Caps the count at 4096 so a corrupt prefix cannot trigger a huge list allocation.
            if (fieldCount < 0 || fieldCount > 4096)
            {
                throw new InvalidDataException($"{context}字段数量异常: {fieldCount}, offset=0x{start:X}.");
            }

            // Layout is a count followed by length-prefixed payloads; for count 2 with lengths 4
            // and 8 the block spans 4 + (4 + 4) + (4 + 8) = 24 bytes.
            var fields = new List<EzdField>(fieldCount);
            for (int index = 0; index < fieldCount; index++)
            {
                int length = ReadInt32($"{context}字段[{index}]长度");
                if (length < 0)
                {
                    throw new InvalidDataException($"{context}字段[{index}]长度为负数.");
                }

                Require(_position, length, $"{context}字段[{index}]");
                // The field stores the array, offset and length, not a copy of the bytes.
                fields.Add(new EzdField(_data, _position, length));
                _position += length;
            }

            return fields;
        }

        internal void Skip(int length, string context)
        {
            if (length < 0)
            {
                throw new InvalidDataException($"{context}长度为负数: {length}.");
            }

            Require(_position, length, context);
            _position += length;
        }

        internal byte[] ReadBytes(int length, string context)
        {
            if (length < 0)
            {
                throw new InvalidDataException($"{context}长度为负数: {length}.");
            }

            Require(_position, length, context);
            // Unlike fields, this returns an independent copy that callers may keep or modify.
            byte[] result = _data.AsSpan(_position, length).ToArray();
            _position += length;
            return result;
        }

        private void Require(int offset, int length, string context)
        {
            // Compares against _data.Length - length instead of offset + length so the sum cannot
            // overflow; with 10 bytes, offset 8 and length 4 gives 8 > 6 and throws, while offset
            // 6 passes.
            if (offset < 0 || length < 0 || offset > _data.Length - length)
            {
                throw new InvalidDataException(
                    $"{context}越界: offset=0x{offset:X}, length={length}, data={_data.Length}.");
            }
        }
    }

    /// <summary>
    /// View of one field's bytes in the shared array; typed accessors read from the field's start
    /// and check only that Length is large enough.
    /// </summary>
    internal readonly struct EzdField
    {
        private readonly byte[] _data;
        private readonly int _offset;

        internal EzdField(byte[] data, int offset, int length)
        {
            _data = data;
            _offset = offset;
            Length = length;
        }

        internal int Length { get; }

        internal int Offset => _offset;

        internal ushort UInt16()
        {
            Require(sizeof(ushort));
            return BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(_offset, sizeof(ushort)));
        }

        internal int Int32()
        {
            Require(sizeof(int));
            return BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(_offset, sizeof(int)));
        }

        internal uint UInt32()
        {
            Require(sizeof(uint));
            return BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(_offset, sizeof(uint)));
        }

        internal byte Byte()
        {
            Require(1);
            return _data[_offset];
        }

        internal double Double()
        {
            Require(sizeof(double));
            return BitConverter.Int64BitsToDouble(
                BinaryPrimitives.ReadInt64LittleEndian(_data.AsSpan(_offset, sizeof(long))));
        }

        internal Point2D Point()
        {
            // A point is two consecutive doubles, X then Y.
            Require(sizeof(double) * 2);
            return new Point2D(DoubleAt(0), DoubleAt(sizeof(double)));
        }

        internal Matrix2D Matrix()
        {
            // Nine consecutive doubles, taken in file order as the matrix values.
            Require(sizeof(double) * 9);
            var values = new double[9];
            for (int index = 0; index < values.Length; index++)
            {
                values[index] = DoubleAt(index * sizeof(double));
            }

            return new Matrix2D(values);
        }

        internal string UnicodeString()
        {
            if (Length < 2)
            {
                return string.Empty;
            }

            // Drops an odd trailing byte so the UTF-16 decode sees whole code units: a 7-byte
            // field decodes 6 bytes, i.e. 3 characters.
            int byteCount = Length & ~1;
            string text = Encoding.Unicode.GetString(_data, _offset, byteCount);
            // Text stops at the first NUL, so padding after it is ignored.
            int terminator = text.IndexOf('\0');
            return terminator < 0 ? text : text.Substring(0, terminator);
        }

        private double DoubleAt(int relativeOffset)
        {
            return BitConverter.Int64BitsToDouble(
                BinaryPrimitives.ReadInt64LittleEndian(_data.AsSpan(_offset + relativeOffset, sizeof(long))));
        }

        private void Require(int minimumLength)
        {
            if (Length < minimumLength)
            {
                throw new InvalidDataException(
                    $"EZD 字段长度不足: offset=0x{_offset:X}, expected>={minimumLength}, actual={Length}.");
            }
        }
    }

    /// <summary>
    /// Values 0–2 multiply x, 3–5 multiply y and 6–8 are constant terms; within each triple the
    /// entries feed the x, y and w outputs in that order.
    /// </summary>
    internal readonly struct Matrix2D
    {
        private readonly double[] _values;

        internal Matrix2D(double[] values)
        {
            _values = values;
        }

        internal Point2D Transform(Point2D point)
        {
            // With values[2] = values[5] = 0 and values[8] = 1, w is 1 and the mapping is plain
            // affine; otherwise x and y are divided by w.
            double transformedW = _values[2] * point.X + _values[5] * point.Y + _values[8];
            // A w near zero would send the point towards infinity, so it is rejected instead of
            // divided.
            if (System.Math.Abs(transformedW) < 1e-15)
            {
                throw new InvalidDataException("EZD 变换矩阵产生无效齐次坐标.");
            }

            return new Point2D(
                (_values[0] * point.X + _values[3] * point.Y + _values[6]) / transformedW,
                (_values[1] * point.X + _values[4] * point.Y + _values[7]) / transformedW);
        }
    }
}
