/*
 * Fits a quadratic focus surface to nine measured spots in a square field, checks it against four
 * held-out spots, and writes it into a 65×65 correction table. Positions defines the thirteen
 * spots. The constructor takes the first nine, scales coordinates by the half field and solves
 * least squares. It stores the coefficients and half width that Evaluate, Validate and BuildCor
 * all reuse. Validate tests the last four spots, and BuildCor writes the fit into a copy of a
 * baseline table.
 */
using System.Buffers.Binary;

namespace TELVIBEX.Core.Laser.Calibration;

public sealed class Mm3dSparseFocusFit {
    public const string Revision = "SPARSE_FOCUS_QUADRATIC_QR/1";
    private readonly double[] _coefficients;
    private readonly double _half;
    public double RmsTrainingResidualS { get; }
    public double MaxTrainingResidualS { get; }
    /// <summary>
    /// Id equals list index: 0 is the centre, 1 to 8 are the rest of a 3×3 grid at ±field/2 in rows
    /// from y=-1, and 9 to 12 are diagonals at ±field/4. For fieldMm 100, id 3 is (50, -50) and id
    /// 12 is (25, 25).
    /// </summary>
    public static IReadOnlyList<(int Id, double Xmm, double Ymm)> Positions(double fieldMm) {
        if (!double.IsFinite(fieldMm) || fieldMm <= 0.0) throw new ArgumentOutOfRangeException(nameof(fieldMm));
        var p = new List<(int, double, double)> { (0, 0, 0) };
        for (int y = -1; y <= 1; y++) for (int x = -1; x <= 1; x++) if ((x, y) != (0, 0)) p.Add((p.Count, x * fieldMm / 2.0, y * fieldMm / 2.0));
        foreach (int y in new[] { -1, 1 }) foreach (int x in new[] { -1, 1 }) p.Add((p.Count, x * fieldMm / 4.0, y * fieldMm / 4.0));
        return p;
    }
    public Mm3dSparseFocusFit(double fieldMm, IReadOnlyList<Mm3dSpatialFocusSample> training) {
        var pos = Positions(fieldMm).Take(9).ToArray(); _half = fieldMm / 2.0;
        // Each expected spot must appear with the same Id and exactly equal coordinates, so
        // callers must compute them the way Positions does.
        if (training == null || training.Count != 9 || training.Select(p => p.Id).Distinct().Count() != 9 || pos.Any(p => !training.Any(r => r.Id == p.Id && r.Xmm == p.Xmm && r.Ymm == p.Ymm))) throw new InvalidDataException("Confirm all nine spatial focus training positions.");
        foreach (var r in training) CheckSignal(r.FocusS, 0);
        _coefficients = Mm3dLeastSquares.Solve(training.Select(r => Mm3dLeastSquares.Quadratic(r.Xmm / _half, r.Ymm / _half)).ToArray(), training.Select(r => r.FocusS).ToArray());
        var residuals = training.Select(r => Math.Abs(Evaluate(r.Xmm, r.Ymm) - r.FocusS)).ToArray();
        RmsTrainingResidualS = Math.Sqrt(residuals.Sum(r => r * r) / 9); MaxTrainingResidualS = residuals.Max();
    }
    public double Evaluate(double xMm, double yMm) {
        // The 1e-9 slack lets boundary points that round slightly past ±half still be evaluated.
        if (!double.IsFinite(xMm) || !double.IsFinite(yMm) || Math.Abs(xMm) > _half + 1e-9 || Math.Abs(yMm) > _half + 1e-9) throw new InvalidDataException("Focus fit query is outside measured coverage.");
        return Mm3dLeastSquares.Value(_coefficients, Mm3dLeastSquares.Quadratic(xMm / _half, yMm / _half));
    }
    public double Validate(IReadOnlyList<Mm3dSpatialFocusSample> holdout, double toleranceS) {
        // Holdout spots are ids 9 to 12, the quarter-field diagonals the fit never saw.
        var pos = Positions(_half * 2).Skip(9).ToArray();
        if (!double.IsFinite(toleranceS) || toleranceS < 1.0 || toleranceS > 32767.0) throw new InvalidDataException("Set a finite focus-fit agreement tolerance in S units (at least 1 S).");
        if (holdout == null || holdout.Count != 4 || holdout.Select(p => p.Id).Distinct().Count() != 4 || pos.Any(p => !holdout.Any(r => r.Id == p.Id && r.Xmm == p.Xmm && r.Ymm == p.Ymm))) throw new InvalidDataException("Independently check all four focus validation positions.");
        foreach (var r in holdout) CheckSignal(r.FocusS, 0);
        double validation = holdout.Max(r => Math.Abs(Evaluate(r.Xmm, r.Ymm) - r.FocusS));
        // Both the training and holdout maxima must be within tolerance, and the holdout maximum
        // is returned.
        if (MaxTrainingResidualS > toleranceS || validation > toleranceS) throw new InvalidDataException($"Focus fit agreement failed: training max {MaxTrainingResidualS:F2} S, independent max {validation:F2} S, limit {toleranceS:F2} S. Remeasure or use the ring method.");
        return validation;
    }
    public byte[] BuildCor(byte[] baseline, double addressSpanMm, double referenceS) {
        Mm3dFullFieldCalibration.ValidateRawCor(baseline);
        if (!double.IsFinite(addressSpanMm) || addressSpanMm < _half * 2.0 || !double.IsFinite(referenceS)) throw new InvalidDataException("Invalid focus fit coordinate/reference domain.");
        var extrema = new List<(double X, double Y)>(); foreach (double sx in new[] { -1.0, 1.0 }) foreach (double sy in new[] { -1.0, 1.0 }) extrema.Add((sx, sy));
        double a = _coefficients[3], b = _coefficients[4], c = _coefficients[5];
        // The formulas treat coefficients 1 to 5 as the x, y, x², xy and y² terms. On each edge
        // the surface is a one-variable quadratic whose vertex lies where the partial derivative
        // is zero; near-zero curvature skips it.
        foreach (double sy in new[] { -1.0, 1.0 }) { if (Math.Abs(c) > 1e-12) extrema.Add((sy, (-(_coefficients[2] + b * sy)) / (2 * c))); if (Math.Abs(a) > 1e-12) extrema.Add(((-(_coefficients[1] + b * sy)) / (2 * a), sy)); }
        // The interior stationary point solves 2a·x + b·y = -c1 and b·x + 2c·y = -c2 by Cramer's
        // rule. Corners, edge vertices and this point bound the fit's whole range inside the
        // square.
        double det = 4 * a * c - b * b; if (Math.Abs(det) > 1e-12) extrema.Add(((b * _coefficients[2] - 2 * c * _coefficients[1]) / det, (b * _coefficients[1] - 2 * a * _coefficients[2]) / det));
        foreach (var e in extrema.Where(p => Math.Abs(p.X) <= 1 && Math.Abs(p.Y) <= 1)) CheckSignal(Evaluate(e.X * _half, e.Y * _half), referenceS);
        var output = (byte[])baseline.Clone();
        // Entries are 12 bytes in a row-major 65×65 grid, and the little-endian int32 at offset 8
        // holds tenths of S.
        double At(int x, int y) => BinaryPrimitives.ReadInt32LittleEndian(baseline.AsSpan((y * 65 + x) * 12 + 8, 4)) / 10.0;
        for (int ay = 0; ay < 65; ay++) for (int ax = 0; ax < 65; ax++) {
            // With span 200, ax 0 gives -100 mm, ax 32 gives 0 and ax 64 gives +100.
            double sx = addressSpanMm * (ax / 64.0 - 0.5), sy = addressSpanMm * (ay / 64.0 - 0.5);
            double cx = Math.Clamp(sx, -_half, _half), cy = Math.Clamp(sy, -_half, _half);
            // Bilinear baseline lookup, taking x in mm first. Clamping the cell to 63 keeps x0+1
            // at most 64, so bx 64 uses cell 63 with u = 1.
            double BaselineZ(double z, double y) { double bx = (z / addressSpanMm + 0.5) * 64, by = (y / addressSpanMm + 0.5) * 64; int x0 = Math.Clamp((int)Math.Floor(bx), 0, 63), y0 = Math.Clamp((int)Math.Floor(by), 0, 63); double u = bx - x0, v = by - y0; return At(x0, y0) * (1 - u) * (1 - v) + At(x0 + 1, y0) * u * (1 - v) + At(x0, y0 + 1) * (1 - u) * v + At(x0 + 1, y0 + 1) * u * v; }
            // Inside the field the baseline terms cancel, leaving the fit. Outside, the fit at the
            // nearest edge point is extended by the baseline's change from there: with half 50, sx
            // -100 clamps to cx -50.
            double next = Evaluate(cx, cy) + BaselineZ(sx, sy) - BaselineZ(cx, cy); CheckSignal(next, referenceS);
            BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan((ay * 65 + ax) * 12 + 8, 4), checked((int)Math.Round(next * 10.0)));
        }
        Mm3dFullFieldCalibration.ValidateRawCor(output); return output;
    }
    /// <summary>
    /// The value alone and the value plus the reference must both fit the signed 16-bit range.
    /// </summary>
    private static void CheckSignal(double s, double reference) { if (!double.IsFinite(s) || s < -32768 || s > 32767 || s + reference < -32768 || s + reference > 32767) throw new InvalidDataException("Fitted/reference focus exceeds signed-16 S; clipping cannot validate it."); }
}
