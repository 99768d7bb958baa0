/*
 * Immutable result of the resolver. The seven primary-constructor values are copied into explicit
 * readonly fields exposed through init properties, so with-expressions can change them, while
 * delay, jump and group values come from object initializers; FrequencyHz and GroupPointTimeMs are
 * derived on each read.
 */
namespace TELVIBEX.Core.Laser;

public readonly record struct ObjectProcessParameters(
    double Speed,
    double PowerPercent,
    double FrequencyKhz,
    int PulseWidthUs,
    int Passes,
    int CarvingsPasses,
    double PointTimeMs)
{
    private readonly double speed = Speed;
    private readonly double powerPercent = PowerPercent;
    private readonly double frequencyKhz = FrequencyKhz;
    private readonly int pulseWidthUs = PulseWidthUs;
    private readonly int passes = Passes;
    private readonly int carvingsPasses = CarvingsPasses;
    private readonly double pointTimeMs = PointTimeMs;

    public double Speed { get => speed; init => speed = value; }

    public double PowerPercent { get => powerPercent; init => powerPercent = value; }

    public double FrequencyKhz { get => frequencyKhz; init => frequencyKhz = value; }

    public int PulseWidthUs { get => pulseWidthUs; init => pulseWidthUs = value; }

    public int Passes { get => passes; init => passes = value; }

    public int CarvingsPasses { get => carvingsPasses; init => carvingsPasses = value; }

    public double PointTimeMs { get => pointTimeMs; init => pointTimeMs = value; }

    public double TrackMarkSpeed { get; init; }

    public double StartDelayUs { get; init; }

    public double EndDelayUs { get; init; }

    public double HatchDelayUs { get; init; }

    public double JumpSpeed { get; init; }

    public double JumpDelayUs { get; init; }

    public double PolyDelayUs { get; init; }

    /// <summary>
    /// A FrequencyKhz of 20 gives 20000.
    /// </summary>
    public double FrequencyHz => FrequencyKhz * 1000d;

    public double? GroupPulseWidthUs { get; init; }

    /// <summary>
    /// Null when PointTimeMs is zero or negative.
    /// </summary>
    public double? GroupPointTimeMs => PointTimeMs > 0 ? PointTimeMs : null;

    /// <summary>
    /// Set by the resolver when a Passes or CarvingsPasses override applied; it chooses the checked
    /// path in GetTrackPasses.
    /// </summary>
    internal bool CheckObjectPassProduct { get; init; }

    /// <summary>
    /// Pass object override 会参与整个处理参数块的“对象遍数 × 标刻遍数”乘积判定。
    /// 若覆盖任一遍数字段，控制器侧应只输出乘积结果，避免重复乘。
    /// </summary>
    public int GetTrackPasses()
    {
        if (!CheckObjectPassProduct)
        {
            return Passes * CarvingsPasses;
        }

        // The product is formed in long so it cannot wrap; 50000 × 50000 = 2,500,000,000 exceeds
        // int.MaxValue and throws instead.
        long product = (long)Passes * CarvingsPasses;
        if (product > int.MaxValue)
        {
            throw new InvalidOperationException(
                $"Object processing passes ({Passes}) × carving passes ({CarvingsPasses}) exceeds {int.MaxValue}.");
        }

        return (int)product;
    }
}
