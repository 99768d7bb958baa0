/*
 * Resamples a 65×65 correction table from a source DAC span to a destination span, where each node
 * is a 12-byte record holding two little-endian int32 offsets in tenths of a DAC unit. Transfer
 * maps every destination node to millimetres, samples the source with SampleRaw, optionally swaps
 * the source baseline for the destination one, rescales, range-checks, and writes into a copy of
 * the destination baseline. ValidateMonotonicAndWorkBounds then rejects new folds and
 * working-field nodes outside signed-16 DAC coordinates.
 */
using System.Buffers.Binary;
using System.IO;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// 把 65×65 raw-COR 校正表从源 DAC 跨度重采样到目标 DAC 跨度。残差模式只迁移源候选
/// 相对源基线的差值，并叠加到目标基线上。结果须无新的折叠单元，且工作域映射在
/// signed-16 DAC 坐标之内。
/// </summary>
internal static class Mm3dVisualDomainTransfer
{
    /// <summary>不需要继承折叠单元计数的入口。</summary>
    internal static byte[] Transfer(byte[] destinationBaseline, byte[] sourceCandidate, byte[] sourceBaseline, double sourceSpanMm, double destinationSpanMm, double workingFieldMm, bool residual, out int extrapolatedNodes)
        => Transfer(destinationBaseline, sourceCandidate, sourceBaseline, sourceSpanMm, destinationSpanMm, workingFieldMm, residual, out extrapolatedNodes, out _);

    /// <summary>
    /// Throws InvalidDataException on bad spans, out-of-range offsets, new folds or working-field
    /// overflow; extrapolatedNodes counts destination nodes beyond the source span.
    /// </summary>
    internal static byte[] Transfer(byte[] destinationBaseline, byte[] sourceCandidate, byte[] sourceBaseline, double sourceSpanMm, double destinationSpanMm, double workingFieldMm, bool residual, out int extrapolatedNodes, out int inheritedNonPositiveCellsOutsideWorkingField)
    {
        Mm3dFullFieldCalibration.ValidateRawCor(destinationBaseline);
        Mm3dFullFieldCalibration.ValidateRawCor(sourceCandidate);
        if (residual)
            Mm3dFullFieldCalibration.ValidateRawCor(sourceBaseline);
        static bool Positive(double value) => double.IsFinite(value) && value > 0;
        if (!Positive(sourceSpanMm)
            || !Positive(destinationSpanMm)
            || !Positive(workingFieldMm)
            || workingFieldMm > destinationSpanMm)
        {
            throw new InvalidDataException(
                "The positive finite destination DAC span must cover the physical work field.");
        }
        // The clone supplies the four bytes after the two axes of each record and leaves the
        // baseline argument unmodified.
        byte[] transferred = (byte[])destinationBaseline.Clone();
        extrapolatedNodes = 0;
        for (int iu = 0; iu < 65; iu++)
        {
            for (int iv = 0; iv < 65; iv++)
            {
                // Index 0..64 maps to -span/2..+span/2, with column iv giving x and row iu giving
                // y; with a 100 mm span, iv 0, 32 and 64 give -50, 0 and 50 mm.
                double x = (iv / 64.0 - 0.5) * destinationSpanMm;
                double y = (iu / 64.0 - 0.5) * destinationSpanMm;
                extrapolatedNodes += Math.Abs(x) > sourceSpanMm / 2 || Math.Abs(y) > sourceSpanMm / 2 ? 1 : 0;
                for (int axis = 0; axis < 2; axis++)
                {
                    int offset = (iu * 65 + iv) * 12 + axis * 4;
                    double value = SampleRaw(sourceCandidate, x, y, sourceSpanMm, axis);
                    if (residual)
                        value -= SampleRaw(sourceBaseline, x, y, sourceSpanMm, axis);
                    // Rescale raw offsets from the source DAC span to the destination span.
                    value = value * sourceSpanMm / destinationSpanMm;
                    // Example of the rescale above: 1000 from an 80 mm source becomes 800 for a
                    // 100 mm destination; a candidate equal to its source baseline therefore
                    // reproduces the destination baseline exactly.
                    if (residual)
                        value += BinaryPrimitives.ReadInt32LittleEndian(destinationBaseline.AsSpan(offset, 4));
                    // Divided by ten, as NodePosition does, these bounds are -8192 to 8191.
                    if (!double.IsFinite(value) || value < -81920 || value > 81910)
                        throw new InvalidDataException(
                            "The transferred visual correction exceeds signed-14 offsets. Check its coordinate convention and source extent.");
                    // Truncation goes toward zero, so 799.9 stores 799 and -799.9 stores -799; the
                    // bounds above keep the checked cast from overflowing.
                    BinaryPrimitives.WriteInt32LittleEndian(transferred.AsSpan(offset, 4), checked((int)Math.Truncate(value)));
                }
            }
        }
        Mm3dFullFieldCalibration.ValidateRawCor(transferred);
        inheritedNonPositiveCellsOutsideWorkingField = ValidateMonotonicAndWorkBounds(
            transferred,
            destinationBaseline,
            destinationSpanMm,
            workingFieldMm,
            residual);
        return transferred;
    }

    /// <summary>
    /// Bilinearly samples one axis at millimetre position (x, y) of a table covering span; x
    /// selects the column and y the row.
    /// </summary>
    static double SampleRaw(byte[] grid, double x, double y, double span, int axis)
    {
        double ReadAt(int a, int o) => BinaryPrimitives.ReadInt32LittleEndian(grid.AsSpan((o * 65 + a) * 12 + axis * 4, 4));
        double u = (x / span + 0.5) * 64;
        double v = (y / span + 0.5) * 64;
        int i = (int)Math.Floor(u);
        int j = (int)Math.Floor(v);
        // Clamping to 63 keeps i+1 and j+1 inside the 65 nodes; with span 80, x = -50 gives u =
        // -8, so i is 0 and fu is -8, extending the first cell's slope outward.
        i = Math.Clamp(i, 0, 63);
        j = Math.Clamp(j, 0, 63);
        double fu = u - i, fv = v - j;
        // Bilinear interpolation; outside the grid the edge cell extrapolates.
        double q00 = ReadAt(i, j), q10 = ReadAt(i + 1, j), q01 = ReadAt(i, j + 1), q11 = ReadAt(i + 1, j + 1);
        double lo = q00 + (q10 - q00) * fu, hi = q01 + (q11 - q01) * fu;
        return lo + (hi - lo) * fv;
    }

    static int ValidateMonotonicAndWorkBounds(byte[] grid, byte[] baseline, double span, double working, bool allowInheritedOutsideCells)
    {
        // Smallest Jacobian determinant of the bilinear map onto the cell's four node positions,
        // taken at its corners; that determinant is affine across the cell, so a corner holds its
        // minimum.
        static double MinimumJacobian(byte[] table, int x, int y)
        {
            var p00 = NodePosition(table, x, y);
            var p10 = NodePosition(table, x + 1, y);
            var p01 = NodePosition(table, x, y + 1);
            var p11 = NodePosition(table, x + 1, y + 1);
            double min = double.PositiveInfinity;
            foreach ((int a, int b) in new[] { (0, 0), (1, 0), (0, 1), (1, 1) })
            {
                double fx = (p10.x - p00.x) * (1 - b) + (p11.x - p01.x) * b;
                double gx = (p10.y - p00.y) * (1 - b) + (p11.y - p01.y) * b;
                double fy = (p01.x - p00.x) * (1 - a) + (p11.x - p10.x) * a;
                double gy = (p01.y - p00.y) * (1 - a) + (p11.y - p10.y) * a;
                min = Math.Min(min, fx * gy - gx * fy);
            }
            return min;
        }
        int inheritedNonPositive = 0;
        // Working-field half-width in cells, since 64 cells cover span: working 60 in span 100
        // gives 19.2, so columns and rows 12 through 51 touch the field.
        double workingCells = working / span * 32.0;
        for (int vertexRow = 0; vertexRow < 64; vertexRow++)
        {
            for (int vertexColumn = 0; vertexColumn < 64; vertexColumn++)
            {
                // The negated test also treats a NaN determinant as folded.
                if (!(MinimumJacobian(grid, vertexColumn, vertexRow) > 1e-6))
                {
                    bool touchesWorkField =
                        vertexColumn <= 32 + workingCells && vertexColumn + 1 >= 32 - workingCells
                        && vertexRow <= 32 + workingCells && vertexRow + 1 >= 32 - workingCells;
                    // A folded cell is tolerated only in residual mode, outside the working
                    // field, and where the baseline was already folded.
                    if (!allowInheritedOutsideCells || touchesWorkField
                        || MinimumJacobian(baseline, vertexColumn, vertexRow) > 1e-6)
                    {
                        throw new InvalidDataException(
                            "The visual correction introduces a new folded cell or a folded cell touching the actual working field.");
                    }
                    inheritedNonPositive++;
                }
            }
        }
        for (int iu = 0; iu < 65; iu++)
        {
            for (int iv = 0; iv < 65; iv++)
            {
                // These points cover only the working field and usually fall between nodes; x *
                // 65536 / span matches NodePosition's nominal position at nodes.
                double x = (iv / 64.0 - 0.5) * working;
                double y = (iu / 64.0 - 0.5) * working;
                // Every working-field node must map inside signed-16 DAC coordinates.
                double dx = x * 65536.0 / span + SampleRaw(grid, x, y, span, 0) / 10.0;
                double dy = y * 65536.0 / span + SampleRaw(grid, x, y, span, 1) / 10.0;
                if (dx < -32768 || dx > 32767 || dy < -32768 || dy > 32767)
                    throw new InvalidDataException(
                        "The visual correction sends the actual work field outside signed-16 DAC coordinates.");
            }
        }
        return inheritedNonPositive;
    }

    /// <summary>
    /// Nominal -32768 + index × 1024 plus the stored offset divided by ten: node (32, 32) with zero
    /// offsets sits at (0, 0).
    /// </summary>
    internal static (double x, double y) NodePosition(byte[] table, int x, int y)
    {
        int offset = (y * 65 + x) * 12;
        return (-32768.0 + x * 1024 + BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(offset, 4)) / 10.0,
            -32768.0 + y * 1024 + BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(offset + 4, 4)) / 10.0);
    }
}
