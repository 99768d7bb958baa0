/*
 * Reads the XYZ coordinates of an uncompressed LAS 1.0–1.4 file into a list of points. Read checks
 * the fixed public-header fields at absolute byte offsets and rejects compressed, unsupported or
 * truncated data. It returns the header values through the out parameter before walking the point
 * records. Each record's first 12 bytes are scaled and offset into real coordinates, and the rest
 * of the record is skipped, so every point format is handled the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Relief
{
    /// <summary>Reads georeferenced XYZ points from ASPRS LAS 1.0-1.4.</summary>
    public static class LasCrystalPointReader
    {
        /// <summary>
        /// Size of the LAS 1.0 public header. A file shorter than this cannot hold the fields read
        /// below.
        /// </summary>
        private const int MinimumHeaderBytes = 227;

        public static List<Pnt> Read(
            string path,
            out Header header,
            Action<long, long> progress = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("LAS path is required.", nameof(path));
            var info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("LAS file was not found.", path);
            if (info.Length > 256L * 1024 * 1024)
                throw new InvalidDataException("LAS exceeds the x86 source limit (256 MB).");

            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(file, Encoding.ASCII, leaveOpen: true);
            // Every later read seeks to an absolute offset instead of relying on the read
            // sequence.
            if (file.Length < MinimumHeaderBytes || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "LASF")
                throw new InvalidDataException("The file is not an ASPRS LAS point cloud (missing LASF signature).");

            file.Position = 24;
            byte versionMajor = reader.ReadByte();
            byte versionMinor = reader.ReadByte();
            if (versionMajor != 1 || versionMinor > 4)
                throw new InvalidDataException($"Unsupported LAS version {versionMajor}.{versionMinor}; supported versions are 1.0 through 1.4.");

            // Offsets 94–110 hold the header size, the point-data offset, the
            // variable-length-record count (read and discarded), the format byte, the record
            // length and the 32-bit point count.
            file.Position = 94;
            ushort headerSize = reader.ReadUInt16();
            uint pointDataOffset = reader.ReadUInt32();
            reader.ReadUInt32();
            byte rawFormat = reader.ReadByte();
            ushort pointRecordLength = reader.ReadUInt16();
            uint pointCount32 = reader.ReadUInt32();
            // The top two bits flag compressed data. Masking them off gives the actual format, so
            // 0x83 is compressed format 3.
            bool compressed = (rawFormat & 0x80) != 0 || (rawFormat & 0x40) != 0;
            byte pointFormat = (byte)(rawFormat & 0x3F);
            if (compressed) throw new InvalidDataException("Compressed LAZ data is not supported by the LAS importer. Convert it to uncompressed .las first.");
            if (pointFormat > 10) throw new InvalidDataException($"Unsupported LAS point format {pointFormat}.");
            // Every format starts with X, Y and Z as 32-bit integers, so 12 bytes is the smallest
            // usable record.
            if (pointRecordLength < 12) throw new InvalidDataException("LAS point records are shorter than the required XYZ fields.");
            if (headerSize < MinimumHeaderBytes || pointDataOffset < headerSize || pointDataOffset > file.Length)
                throw new InvalidDataException("LAS header or point-data offset is invalid.");

            file.Position = 131;
            double scaleX = reader.ReadDouble(), scaleY = reader.ReadDouble(), scaleZ = reader.ReadDouble();
            double offsetX = reader.ReadDouble(), offsetY = reader.ReadDouble(), offsetZ = reader.ReadDouble();
            // The header stores each axis as max then min. Bounds reorders them into min, max
            // pairs without checking them.
            double maxX = reader.ReadDouble(), minX = reader.ReadDouble();
            double maxY = reader.ReadDouble(), minY = reader.ReadDouble();
            double maxZ = reader.ReadDouble(), minZ = reader.ReadDouble();
            if (!FinitePositive(scaleX) || !FinitePositive(scaleY) || !FinitePositive(scaleZ) ||
                !Finite(offsetX) || !Finite(offsetY) || !Finite(offsetZ))
                throw new InvalidDataException("LAS scale or offset contains an invalid value.");
            ulong pointCount = pointCount32;
            // A header of 375 bytes or more carries a 64-bit count at offset 247, which replaces
            // the 32-bit count when it is nonzero.
            if (versionMinor >= 4 && headerSize >= 375 && file.Length >= 255)
            {
                file.Position = 247;
                ulong pointCount64 = reader.ReadUInt64();
                if (pointCount64 > 0) pointCount = pointCount64;
            }
            if (pointCount == 0) throw new InvalidDataException("LAS contains no points.");
            if (pointCount > DxfCrystalModelReader.MaximumPointCount)
                throw new InvalidDataException($"LAS point count {pointCount:N0} exceeds the x86 limit ({DxfCrystalModelReader.MaximumPointCount:N0}).");
            // pointCount is at most 2,000,000 here and the record length at most 65,535, so this
            // sum cannot overflow ulong.
            if (pointDataOffset + pointCount * pointRecordLength > (ulong)file.Length)
                throw new InvalidDataException("LAS point data is truncated.");

            header = new Header
            {
                VersionMajor = versionMajor,
                VersionMinor = versionMinor,
                PointFormat = pointFormat,
                PointRecordLength = pointRecordLength,
                PointCount = pointCount,
                PointDataOffset = pointDataOffset,
                ScaleX = scaleX, ScaleY = scaleY, ScaleZ = scaleZ,
                OffsetX = offsetX, OffsetY = offsetY, OffsetZ = offsetZ,
                Bounds = new[] { minX, maxX, minY, maxY, minZ, maxZ }
            };

            // The limit check above keeps this cast in range.
            int count = checked((int)pointCount);
            var points = new List<Pnt>(count);
            file.Position = pointDataOffset;
            // Bytes after XYZ in each record are skipped by moving the stream position.
            int skipTail = pointRecordLength - 12;
            // This gives about 100 progress reports. For 250 points the step is 2, and for 50
            // points it is 1.
            int reportStep = Math.Max(1, count / 100);
            progress?.Invoke(0, count);
            for (int i = 0; i < count; i++)
            {
                // Cancellation is polled once every 4096 points.
                if ((i & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                int rawX = reader.ReadInt32(), rawY = reader.ReadInt32(), rawZ = reader.ReadInt32();
                // Example: rawX 123456 with scale 0.01 and offset 500000 gives 501234.56.
                double x = rawX * scaleX + offsetX;
                double y = rawY * scaleY + offsetY;
                double z = rawZ * scaleZ + offsetZ;
                // A large scale or offset can still produce infinity, and such a point aborts the
                // whole read.
                if (!Finite(x) || !Finite(y) || !Finite(z))
                    throw new InvalidDataException($"LAS point {i + 1:N0} contains a non-finite coordinate.");
                points.Add(new Pnt(x, y, z));
                if (skipTail > 0) file.Position += skipTail;
                int done = i + 1;
                if (done == count || done % reportStep == 0) progress?.Invoke(done, count);
            }
            return points;
        }

        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        private static bool FinitePositive(double value) => Finite(value) && value > 0;

        /// <summary>
        /// PointCount is the count actually used. Bounds holds minX, maxX, minY, maxY, minZ and
        /// maxZ in that order.
        /// </summary>
        public sealed class Header
        {
            public byte VersionMajor { get; init; }
            public byte VersionMinor { get; init; }
            public byte PointFormat { get; init; }
            public ushort PointRecordLength { get; init; }
            public ulong PointCount { get; init; }
            public uint PointDataOffset { get; init; }
            public double ScaleX { get; init; }
            public double ScaleY { get; init; }
            public double ScaleZ { get; init; }
            public double OffsetX { get; init; }
            public double OffsetY { get; init; }
            public double OffsetZ { get; init; }
            public double[] Bounds { get; init; }
        }
    }
}
