/*
 * Converts millimetre field coordinates to galvo DAC codes through a fixed chain of steps: offset,
 * optional rotation, inversion and axis swap, scale, shear and trapezoid division, then DAC units,
 * a cross-axis polynomial term and an optional table or grid. Compile clamps the raw parameters
 * once into a Compiled value. Apply, ApplyRaw and ApplyBatch pass that value to the private
 * Transform; the Apply overload that takes raw parameters compiles again on every call.
 * ComputeRecommended works separately, deriving new scale, bucket, PRRL and trapezoid coefficients
 * from measured sides and a baseline.
 */
using System;
using System.Collections.Generic;

namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>
/// TELVIBEX mm → galvo DAC 보정 엔진.
///
/// 변환 순서:
///   (1) 평행이동: FieldOffsetXMm/FieldOffsetYMm
///   (2) 회전: theta=RotationDeg, 중심 RotationCenterXMm/RotationCenterYMm
///   (3) 반전/축교체: InvertX/Y, SwapXY
///   (4) 스케일: ScaleX%/100, ScaleY%/100 (1~1000% 클램핑)
///   (5) PRRL 전단: Px=1-PrrlX, Py=1-PrrlY, PrrlX/PrrlY∈[0.5,1.5]
///   (6) 사다리꼴: Tx=1-TrapeX, Ty=1-TrapeY, TrapeX/TrapeY∈[0.5,1.5]
///       x' = u / (1 + 2·v·Tx/W),  y' = v / (1 + 2·u·Ty/W)
///   (7) D=65535/W 로 DAC 단위 환산, Bx=BucketX-1, By=BucketY-1, B4x=BucketR4X, B4y=BucketR4Y
///   (8) outX = INx*(1+Bx*INy²/2³⁰ + B4x*INy⁴/2⁶⁰),  outY = INy*(1+By*INx²/2³⁰ + B4y*INx⁴/2⁶⁰)
///   (9) 보정 표(UseCorrectionTable) 또는 Mm3d 보정 그리드(UseMm3dCorGrid) 적용
///
/// 결과: 최종 DAC int = Clamp(round(out) + 32768, 0, 65535).
/// </summary>
public static class TELVIBEXGalvoCalibrator
{
    public const int DacMin = 0;
    public const int DacMax = 65535;
    /// <summary>
    /// Transform produces values centred on zero; adding this centre maps an output of 0 to code
    /// 32768.
    /// </summary>
    public const int DacCenter = 32768;
    /// <summary>
    /// With a DAC offset of 32768, inY² divided by 2^30 is exactly 1 and inY⁴ divided by 2^60 is
    /// also 1, so Bx and B4x read as the fractional change at the field edge.
    /// </summary>
    private const double Pow2_30 = 1073741824.0;       // 2^30
    private const double Pow2_60 = 1152921504606846976.0; // 2^60

    /// <summary>매 픽셀 호출되는 선형 계산을 위한 미리 산출된 상수.</summary>
    public readonly struct Compiled
    {
        public readonly double OffX, OffY;
        public readonly bool HasRotation;
        public readonly double Cs, Sn, Rcx, Rcy;
        public readonly bool InvertX, InvertY, SwapXY;
        /// <summary>
        /// W is the working size in mm, and D is the number of DAC units per mm derived from it.
        /// </summary>
        public readonly double W, D;
        public readonly double SxFactor, SyFactor, Px, Py, Tx, Ty;
        public readonly double Bx, By, B4x, B4y;
        public readonly bool UseTable;
        public readonly bool UseMm3dGrid;
        public readonly double[] XA, XR, YA, YR;
        public readonly Mm3dCorGrid? Mm3dGrid;
        // UseTable=false (기본값)이면 per-pixel 표 분기 없음
        internal Compiled(
            double offX, double offY, bool hasRot, double cs, double sn, double rcx, double rcy,
            bool invX, bool invY, bool swap,
            double w, double d, double sxF, double syF,
            double px, double py, double tx, double ty,
            double bx, double by, double b4x, double b4y,
            bool useTable, double[] xa, double[] xr, double[] ya, double[] yr,
            bool useMm3dGrid, Mm3dCorGrid? mm3dGrid)
        {
            OffX = offX; OffY = offY; HasRotation = hasRot;
            Cs = cs; Sn = sn; Rcx = rcx; Rcy = rcy;
            InvertX = invX; InvertY = invY; SwapXY = swap;
            W = w; D = d;
            SxFactor = sxF; SyFactor = syF;
            Px = px; Py = py; Tx = tx; Ty = ty;
            Bx = bx; By = by; B4x = b4x; B4y = b4y;
            // The grid is enabled only when a grid object is present, and it takes precedence over
            // the table, so Transform never runs both.
            UseMm3dGrid = useMm3dGrid && mm3dGrid != null;
            Mm3dGrid = mm3dGrid;
            UseTable = useTable && !UseMm3dGrid;
            XA = xa; XR = xr; YA = ya; YR = yr;
        }
    }

    /// <summary>컴파일드 행렬 생성. 스케일 % 값은 1~1000으로 클램핑.</summary>
    public static Compiled Compile(TELVIBEXCalibrationParams p)
    {
        // An exact zero skips the trigonometry, and any other angle computes cos and sin once per
        // compile.
        bool hasRot = p.RotationDeg != 0.0;
        double cs = 1.0, sn = 0.0;
        if (hasRot) { double rad = p.RotationDeg * Math.PI / 180.0; cs = Math.Cos(rad); sn = Math.Sin(rad); }
        // A working size of zero or less falls back to 120 mm, the same default ComputeRecommended
        // uses; 65535 / 120 gives 546.125 DAC units per mm.
        double wSz = p.WorkSizeMm > 0 ? p.WorkSizeMm : 120.0;
        double kMm = (double)DacMax / wSz;
        double sxF = Math.Clamp(p.ScaleXPercent, 1, 1000) / 100.0;
        double syF = Math.Clamp(p.ScaleYPercent, 1, 1000) / 100.0;
        // PRRL and trapeze values are stored as offsets from 1, so 1.0 gives 0 (no effect) and 1.2
        // gives -0.2; the stored value always lies in [-0.5, 0.5].
        double px = 1.0 - Math.Clamp(p.PrrlX, 0.5, 1.5);
        double py = 1.0 - Math.Clamp(p.PrrlY, 0.5, 1.5);
        double tx = 1.0 - Math.Clamp(p.TrapeX, 0.5, 1.5);
        double ty = 1.0 - Math.Clamp(p.TrapeY, 0.5, 1.5);
        // BucketX of 1 means no bend, and the offset is limited to ±0.5, while the fourth-order
        // terms are limited to ±0.1; ComputeRecommended does not clamp, so its outputs are clamped
        // here.
        double bx = Math.Max(-0.5, Math.Min(0.5, p.BucketX - 1.0));
        double by = Math.Max(-0.5, Math.Min(0.5, p.BucketY - 1.0));
        double b4x = Math.Max(-0.1, Math.Min(0.1, p.BucketR4X));
        double b4y = Math.Max(-0.1, Math.Min(0.1, p.BucketR4Y));
        return new Compiled(
            p.FieldOffsetXMm, p.FieldOffsetYMm,
            hasRot, cs, sn, p.RotationCenterXMm, p.RotationCenterYMm,
            p.InvertX, p.InvertY, p.SwapXY,
            wSz, kMm, sxF, syF, px, py, tx, ty, bx, by, b4x, b4y,
            p.UseCorrectionTable, p.XA, p.XR, p.YA, p.YR,
            p.UseMm3dCorGrid, p.Mm3dCorGrid);
    }

    /// <summary>단일 점 변환: mm → DAC 값(int).</summary>
    public static (int X, int Y) Apply(double xMm, double yMm, TELVIBEXCalibrationParams p)
    { var c = Compile(p); return Apply(xMm, yMm, c); }

    /// <summary>컴파일드 행렬 기반 고속 단일 점 변환 (픽셀당 per-call; 배치는 Compile 한 번).</summary>
    public static (int X, int Y) Apply(double xMm, double yMm, in Compiled c)
    {
        Transform(xMm, yMm, c, out double outX, out double outY);
        return (QuantizeToDac(outX), QuantizeToDac(outY));
    }

    /// <summary>raw XValue (32768 오프셋만, int 절삭 전) — 정밀도 튜너용.</summary>
    public static (double XRaw, double YRaw) ApplyRaw(double xMm, double yMm, in Compiled c)
    {
        // These values are neither rounded nor clamped, so they can fall outside 0..65535.
        Transform(xMm, yMm, c, out double outX, out double outY);
        return (outX + DacCenter, outY + DacCenter);
    }

    private static void Transform(double xMm, double yMm, Compiled c, out double outX, out double outY)
    {
        // The offset is applied before rotation, so the rotation centre is given in offset
        // coordinates.
        double x = xMm + c.OffX, y = yMm + c.OffY;
        if (c.HasRotation)
        {
            double dx = x - c.Rcx; double dy = y - c.Rcy;
            // For positive angles this turns the point clockwise about the centre: at 90°, (1, 0)
            // becomes (0, -1) relative to the centre.
            double nx = dx * c.Cs + dy * c.Sn; double ny = -dx * c.Sn + dy * c.Cs;
            x = nx + c.Rcx; y = ny + c.Rcy;
        }
        if (c.InvertX) x = -x;
        if (c.InvertY) y = -y;
        // The swap runs after inversion, so InvertX acts on the input X even when that value ends
        // up on the Y axis.
        if (c.SwapXY) { double t = x; x = y; y = t; }
        double sx = c.SxFactor * x, sy = c.SyFactor * y;
        double u = sx - sy * c.Px;            // 대각전단
        double v = sy - sx * c.Py;
        // At v = W/2 the divisor is 1 + Tx. For example, with W = 120, Tx = 0.1 and v = 60, u is
        // divided by 1.1.
        double den1 = 1.0 + 2.0 * v * c.Tx / c.W; // 사다리꼴
        double den2 = 1.0 + 2.0 * u * c.Ty / c.W;
        // A divisor near zero leaves the coordinate undivided instead of producing infinity.
        double pu = Math.Abs(den1) > 1e-9 ? u / den1 : u;
        double pv = Math.Abs(den2) > 1e-9 ? v / den2 : v;
        // For example, 60 mm times 546.125 gives 32767.5, which is just inside the half range.
        double inX = c.D * pu, inY = c.D * pv;
        double r1x = inX * inX, r1y = inY * inY;
        // Each axis is scaled by a factor that depends on the other axis; with Bx = 0.1 and inY =
        // 32768, outX is multiplied by 1.1.
        outX = inX * (1.0 + c.Bx * r1y / Pow2_30 + c.B4x * (r1y * r1y) / Pow2_60);
        outY = inY * (1.0 + c.By * r1x / Pow2_30 + c.B4y * (r1x * r1x) / Pow2_60);
        if (c.UseTable)
        {
            // The uncorrected value serves as the fallback when a table axis is missing or
            // malformed.
            outX = PiecewiseLinear(outX, c.XA, c.XR, outX);
            outY = PiecewiseLinear(outY, c.YA, c.YR, outY);
        }
        else if (c.UseMm3dGrid)
        {
            // The grid receives rounded signed 16-bit values, and its result replaces outX and
            // outY before the callers add the centre.
            short mx = QuantizeCenteredSigned(outX);
            short my = QuantizeCenteredSigned(outY);
            var (cx, cy) = c.Mm3dGrid!.Apply2D(mx, my);
            outX = cx;
            outY = cy;
        }
    }

    /// <summary>배치 변환: mm 좌표 리스트 → DAC 배열.</summary>
    public static (int[] X, int[] Y) ApplyBatch(IReadOnlyList<(double xMm, double yMm)> mmPoints,
                                                TELVIBEXCalibrationParams p)
    {
        // An empty list yields empty arrays, and the parameters are compiled only once for the
        // whole batch.
        var xs = new int[mmPoints.Count]; var ys = new int[mmPoints.Count];
        var c = Compile(p);
        for (int i = 0; i < mmPoints.Count; i++)
        { var (dx, dy) = Apply(mmPoints[i].xMm, mmPoints[i].yMm, c); xs[i] = dx; ys[i] = dy; }
        return (xs, ys);
    }

    /// <summary>
    /// Maps v through breakpoints that must be sorted ascending, and clamps to the end outputs
    /// outside the range. Example: axisIn {0, 100} and axisOut {0, 110} map v = 50 to 55.
    /// </summary>
    private static double PiecewiseLinear(double v, double[]? axisIn, double[]? axisOut, double fallback)
    {
        if (axisIn == null || axisOut == null) return fallback;
        int n = axisIn.Length;
        if (n < 2 || axisOut.Length != n) return fallback;
        if (v <= axisIn[0]) return axisOut[0];
        if (v >= axisIn[n - 1]) return axisOut[n - 1];
        // 이진 탐색 구간
        int lo = 0, hi = n - 1;
        // The loop keeps axisIn[lo] <= v < axisIn[hi] until the two indices are adjacent.
        while (hi - lo > 1) { int mid = (lo + hi) >> 1; if (axisIn[mid] <= v) lo = mid; else hi = mid; }
        double t0 = axisIn[lo], t1 = axisIn[lo + 1];
        double o0 = axisOut[lo], o1 = axisOut[lo + 1];
        double span = t1 - t0;
        // Duplicate breakpoints would divide by zero, so the lower output is returned instead.
        if (span < 1e-12) return o0;
        return o0 + (v - t0) * (o1 - o0) / span;
    }

    private static int QuantizeToDac(double outV)
    {
        // Rounding is half away from zero: -0.5 becomes -1, which gives code 32767. Infinite
        // values are clamped to the range ends, and NaN yields the centre.
        double qv = Math.Round(outV, MidpointRounding.AwayFromZero) + DacCenter;
        if (double.IsNaN(qv)) return DacCenter;
        return (int)Math.Clamp(qv, DacMin, DacMax);
    }

    private static short QuantizeCenteredSigned(double value)
    {
        if (double.IsNaN(value))
            return 0;
        // NaN maps to 0, and other values saturate at -32768 or 32767.
        return (short)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), short.MinValue, short.MaxValue);
    }

    /// <summary>추천계수 산출.</summary>
    public readonly struct RecommendedCoefficients
    {
        public double ScaleXPercent { get; init; }
        public double ScaleYPercent { get; init; }
        public double BucketX { get; init; }
        public double BucketY { get; init; }
        public double PrrlX { get; init; }
        public double PrrlY { get; init; }
        public double TrapeX { get; init; }
        public double TrapeY { get; init; }
    }

    /// <summary>
    /// 추천계수 산출.
    /// theoretical = 설계상 필드 X/Y(mm), x1/x2/x3·y1/y2/y3 = 측량변(mm),
    /// a = PRRL 사이각(deg). 출력은 소수 6자리 절삭.
    /// </summary>
    public static RecommendedCoefficients ComputeRecommended(
        double theoreticalXMm, double theoreticalYMm,
        double x1, double x2, double x3, double y1, double y2, double y3,
        double aDeg, TELVIBEXCalibrationParams baseline)
    {
        double workSize = baseline.WorkSizeMm > 0 ? baseline.WorkSizeMm : 120.0;
        // Each coefficient starts from its baseline value and changes only when its guard holds,
        // so zero measurements return the baseline unchanged.
        double scalePercentX, scalePercentY, bucketX, bucketY, prrlX, prrlY, trapeX, trapeY;
        // 스케일: 이론_mm × 현재 % ÷ 실측값
        scalePercentX = x2 > 1e-9 && theoreticalXMm > 1e-9
            ? (theoreticalXMm * baseline.ScaleXPercent) / x2 : baseline.ScaleXPercent;
        // Example: a theoretical 100 mm at a baseline of 100% measured as 98 mm gives 102.040816%.
        scalePercentY = y2 > 1e-9 && theoreticalYMm > 1e-9
            ? (theoreticalYMm * baseline.ScaleYPercent) / y2 : baseline.ScaleYPercent;
        // Bucket: 이전값 - [(x1+x3-2x2)·W²/(2·x2·y2²)] (y는 대칭)
        bucketX = baseline.BucketX; bucketY = baseline.BucketY;
        if (x2 > 1e-9 && y2 > 1e-9)
        {
            // Example: with W = 120, x1 = x3 = 100.1 and x2 = y2 = 100, the correction is
            // 0.2·14400/2000000 = 0.00144, which is subtracted from BucketX.
            bucketX = baseline.BucketX - (x1 + x3 - 2.0 * x2) * workSize * workSize / (2.0 * x2 * y2 * y2);
            bucketY = baseline.BucketY - (y1 + y3 - 2.0 * y2) * workSize * workSize / (2.0 * y2 * x2 * x2);
        }
        // PRRL: 이전값 - 1/tan(a)  (a=90 이면 그대로, 즉 직사각)
        prrlX = baseline.PrrlX; prrlY = baseline.PrrlY;
        // Only angles between 1° and 179°, other than 90°, change PrrlX; at 89° it drops by about
        // 0.017455. PrrlY always stays at its baseline.
        if (Math.Abs(aDeg - 90.0) > 1e-6 && aDeg > 1 && aDeg < 179)
            prrlX = baseline.PrrlX - 1.0 / Math.Tan(aDeg * Math.PI / 180.0);
        // Trape: X는 이전값 - (x1-x3)/(2y) · (W/x), Y는 이전값 + (y1-y3)/(2x) · (W/y)
        trapeX = baseline.TrapeX; trapeY = baseline.TrapeY;
        if (x2 > 1e-9 && y2 > 1e-9)
        {
            // Example: x1 = 101, x3 = 99, x2 = y2 = 100 and W = 120 give (2/200)·1.2 = 0.012,
            // which is subtracted from TrapeX.
            trapeX = baseline.TrapeX - ((x1 - x3) / (2.0 * y2)) * (workSize / x2);
            trapeY = baseline.TrapeY + ((y1 - y3) / (2.0 * x2)) * (workSize / y2);
        }
        return new RecommendedCoefficients
        {
            ScaleXPercent = Trunc6(scalePercentX), ScaleYPercent = Trunc6(scalePercentY),
            BucketX = Trunc6(bucketX), BucketY = Trunc6(bucketY),
            PrrlX = Trunc6(prrlX), PrrlY = Trunc6(prrlY),
            TrapeX = Trunc6(trapeX), TrapeY = Trunc6(trapeY)
        };
    }

    /// <summary>
    /// Truncation is toward zero, so 1.2345678 becomes 1.234567 and -1.2345678 becomes -1.234567.
    /// </summary>
    private static double Trunc6(double v) => Math.Truncate(v * 1e6) / 1e6;
}
