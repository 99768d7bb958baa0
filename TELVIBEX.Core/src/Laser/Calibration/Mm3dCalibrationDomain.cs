/*
 * Describes a square calibration grid for the working field. The constructor accepts a K factor
 * only if it is a whole multiple of 1/32, and stores 32K as the number of half-grid intervals.
 * Ring counts are limited to divisors of that number, and grid sizes to 2n+1 for those counts.
 * CreateGridTargets checks the size and then lays out size×size target points across
 * CalibrationSpanMm, centred on zero and numbered row by row from 1.
 */
namespace TELVIBEX.Core.Laser.Calibration;

public sealed class Mm3dCalibrationDomain
{
    public double WorkingFieldMm { get; }
    public double K { get; }
    public double CalibrationSpanMm { get; }
    /// <summary>
    /// Span divided by K, for example 100 mm with K = 0.5 gives 200 mm.
    /// </summary>
    public double AddressSpanMm => CalibrationSpanMm / K;
    public int HalfGridIntervals { get; }
    public int GalvoIntRange { get; }

    public Mm3dCalibrationDomain(double workingFieldMm, double k, double calibrationSpanMm, int galvoIntRange = 65536)
    {
        if (!double.IsFinite(workingFieldMm) || workingFieldMm <= 0) throw new ArgumentOutOfRangeException(nameof(workingFieldMm));
        // K×32 must be within 1e-9 of a whole number. For example, 0.25 gives 8 and is accepted,
        // while 0.3 gives 9.6 and is rejected.
        if (!double.IsFinite(k) || k < 1.0 / 32 || k > 1 || Math.Abs(k * 32 - Math.Round(k * 32)) > 1e-9) throw new ArgumentOutOfRangeException(nameof(k), "K 必须为 1/32 至 32/32 的整档值。");
        if (!double.IsFinite(calibrationSpanMm) || calibrationSpanMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(calibrationSpanMm), "校准范围必须为正的有限数值。");
        if (!double.IsFinite(calibrationSpanMm / k) || calibrationSpanMm / k <= 0)
            throw new ArgumentOutOfRangeException(nameof(calibrationSpanMm), "校准范围与 K 的换算超出可表示范围。");
        if (galvoIntRange is not (65535 or 65536)) throw new ArgumentOutOfRangeException(nameof(galvoIntRange));
        WorkingFieldMm = workingFieldMm;
        K = k;
        CalibrationSpanMm = calibrationSpanMm;
        GalvoIntRange = galvoIntRange;
        // Rounding removes the tolerated floating-point error, so K = 0.5 stores exactly 16.
        HalfGridIntervals = (int)Math.Round(k * 32);
    }

    /// <summary>
    /// Divisors of HalfGridIntervals, recomputed on each access. For 16 these are 1, 2, 4, 8 and
    /// 16, which give grid sizes 3, 5, 9, 17 and 33.
    /// </summary>
    public IReadOnlyList<int> SupportedRingCounts => Enumerable.Range(1, HalfGridIntervals).Where(n => HalfGridIntervals % n == 0).ToArray();
    public IReadOnlyList<int> SupportedGridSizes => SupportedRingCounts.Select(n => 2 * n + 1).ToArray();
    public void ValidateRingCount(int count) { if (count < 1 || count > HalfGridIntervals || HalfGridIntervals % count != 0) throw new ArgumentOutOfRangeException(nameof(count), "圈数必须整除 32K。"); }
    /// <summary>
    /// The size must be odd and between 3 and 65, then the ring count (size−1)/2 must divide 32K.
    /// The top size of 65 is 32 rings, which is reachable only when K = 1.
    /// </summary>
    public void ValidateGridSize(int size) { if (size < 3 || size > 65 || size % 2 == 0) throw new ArgumentOutOfRangeException(nameof(size)); ValidateRingCount((size - 1) / 2); }

    public IReadOnlyList<Mm3dGridCalibrationSample> CreateGridTargets(int size)
    {
        ValidateGridSize(size);
        // i % size is the column and i / size the row, each scaled to −span/2…+span/2. For size 3
        // with a 100 mm span, i=0 is (−50,−50), i=4 is (0,0) and i=8 is (50,50), with sample
        // numbers 1, 5 and 9.
        return Enumerable.Range(0, size * size)
            .Select(i => new Mm3dGridCalibrationSample(i + 1, CalibrationSpanMm * ((i % size) / (double)(size - 1) - 0.5), CalibrationSpanMm * ((i / size) / (double)(size - 1) - 0.5)))
            .ToArray();
    }
}
