/*
 * Lays out a manual calibration grid: the definition checks size and span, then builds square
 * targets centred on the origin, and the records carry per-target and overall measurements.
 */
using System;
using System.Collections.Generic;

namespace TELVIBEX.Core.Laser.Calibration;

public sealed record Mm3dManualMeasurement(
    int Index,
    double TargetXmm,
    double TargetYmm,
    double MeasuredXmm,
    double MeasuredYmm);

public sealed class Mm3dManualGridDefinition {
    public int GridSize { get; }
    public double SpanMm { get; }
    public Mm3dManualGridDefinition(int gridSize, double spanMm) {
        // Each allowed size is odd, so the middle row and column fall on zero, and GridSize - 1 is
        // never zero in the division below.
        if (gridSize is not (3 or 5 or 9)) throw new ArgumentOutOfRangeException(nameof(gridSize), "手动网格必须为 3×3、5×5 或 9×9。");
        if (!double.IsFinite(spanMm) || spanMm <= 0d || spanMm > 10_000d) throw new ArgumentOutOfRangeException(nameof(spanMm), "网格跨度必须为有限的正毫米值。");
        GridSize = gridSize;
        SpanMm = spanMm;
    }

    /// <summary>生成中心、左右、上下的闭合网格目标，最外层恰巧位于四条边上。</summary>
    public IReadOnlyList<Mm3dManualTarget> CreateTargets() {
        var targets = new Mm3dManualTarget[GridSize * GridSize];
        for (var row = 0; row < GridSize; row++) {
            for (var column = 0; column < GridSize; column++) {
                // Row-major index; X comes from the column and Y from the row, running from
                // -SpanMm/2 to +SpanMm/2. With GridSize 3 and SpanMm 100, columns 0, 1, 2 give X =
                // -50, 0, 50.
                targets[row * GridSize + column] = new Mm3dManualTarget(
                    row * GridSize + column,
                    SpanMm * ((double)column / (GridSize - 1) - 0.5),
                    SpanMm * ((double)row / (GridSize - 1) - 0.5));
            }
        }
        return Array.AsReadOnly(targets);
    }
}

public sealed record Mm3dManualBasicMeasurements(
    double TargetWidthMm,
    double MeasuredWidthMm,
    double TargetHeightMm,
    double MeasuredHeightMm,
    double MeasuredOriginXmm,
    double MeasuredOriginYmm,
    double MeasuredAngleDegrees);
