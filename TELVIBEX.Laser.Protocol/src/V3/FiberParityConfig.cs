/*
 * Holds per-model fiber laser timing and session-boundary settings as init-only values, and a
 * half-open range of group indices.
 */
namespace TELVIBEX.Laser.Protocol.V3;

internal sealed class V3FiberSessionConfig
{
    public string ModelName { get; init; } = string.Empty;

    public byte ModelId { get; init; }
    public byte LaserType { get; init; }
    public uint ProfileValue { get; init; }
    public uint AuxTiming { get; init; }
    public uint LatchTiming { get; init; }
    public double PrrHighWidthUs { get; init; }
    public int FrequencySettleUs { get; init; }
    public int MopaSettleUs { get; init; }
    public int PostSessionSettleUs { get; init; }
    public bool UsesMopaAux { get; init; }
    public bool RequiresMopaAuxResponse { get; init; }
    public bool RequiresSessionBoundaryForFrequencyChange { get; init; }
    public bool RequiresSessionBoundaryForMopaChange { get; init; }
    public bool Unsupported { get; init; }
    public bool Applies => LaserType is 0 or 3;
    /// <summary>
    /// Microseconds the MOPA needs before its first pulse: the MOPA settle time of a model that
    /// drives the MOPA AUX channel, otherwise 0.
    /// </summary>
    public double EffectiveMopaWindowUs => UsesMopaAux ? MopaSettleUs : 0.0;
}

internal readonly struct V3FiberSessionRange
{
    public V3FiberSessionRange(int startGroup, int endGroupExclusive)
    {
        StartGroup = startGroup;
        EndGroupExclusive = endGroupExclusive;
    }

    public int StartGroup { get; }
    public int EndGroupExclusive { get; }
    /// <summary>
    /// Half-open: (2, 5) covers groups 2, 3 and 4, so GroupCount is 3. The constructor does not
    /// check order, so an end below the start gives a negative count.
    /// </summary>
    public int GroupCount => EndGroupExclusive - StartGroup;
}
