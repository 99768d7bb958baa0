using System;

namespace TELVIBEX.Laser.Protocol.Frames;

/// <summary>
/// Builds the frames of the downstream session stream: category <see cref="Frame.SofDown"/>, the
/// command byte from <see cref="DownCmd"/>, parameters in the slots A–E (unused slots stay zero).
/// A frame whose slot layout is not known is not built: its builder throws rather than send the
/// board a guessed layout.
/// </summary>
internal static class Commands
{
    private static Frame Down(DownCmd command, ushort a = 0, ushort b = 0, ushort c = 0, ushort d = 0, ushort e = 0)
        => new(Frame.SofDown, (byte)command, a, b, c, d, e);

    private static NotSupportedException LayoutUnknown(string frame)
        => new($"The slot layout of the {frame} frame is not known, so no {frame} frame is built.");

    // ── Session framing ──────────────────────────────────────────────────────

    public static Frame BuildSessionStart() => Down(DownCmd.SessionStart);

    public static Frame BuildEof() => Down(DownCmd.Eof);

    public static Frame BuildSessionEnd() => Down(DownCmd.SessionEnd);

    public static Frame BuildGlobalConfig1(
        LaserType laserType, int moDelayUs, bool pwmOutputEnabled, bool pulseWidthInversion,
        bool skipLaserFeedbackCheck, bool uvSimulateRedlight)
        => throw LayoutUnknown("global config 1");

    public static Frame BuildGlobalConfig2() => throw LayoutUnknown("global config 2");

    public static Frame BuildGlobalConfig3() => throw LayoutUnknown("global config 3");

    // ── Motion ───────────────────────────────────────────────────────────────

    public static Frame BuildJump(ushort timeUs, ushort x, ushort y, ushort delayUs)
        => throw LayoutUnknown("jump");

    public static Frame BuildMark(ushort timeUs, ushort x, ushort y, ushort delayUs)
        => throw LayoutUnknown("mark");

    public static Frame BuildHomeJump(ushort x, ushort y) => throw LayoutUnknown("home jump");

    /// <summary>Wait: slot A holds the wire delay (one less than the requested µs).</summary>
    public static Frame BuildWait(int us) => Down(DownCmd.Wait, a: Encoders.EncodeWaitDelay(us));

    /// <summary>Point dot: slot E holds the laser family's <see cref="LaserConfig.PointDotE"/>.</summary>
    public static Frame BuildPointDot(LaserType laserType)
        => Down(DownCmd.PointDot, e: LaserConfigs.Map[laserType].PointDotE);

    public static Frame BuildVectorDotMark(int freqKHz, int pulsesPerDot, ushort x, ushort y, ushort delayUs)
        => throw LayoutUnknown("vector dot mark");

    // ── Laser shaping ────────────────────────────────────────────────────────

    public static Frame BuildLaserParams(LaserType laserType, int freqKHz, double powerPct, double qPulseUs)
        => throw LayoutUnknown("laser params");

    public static Frame BuildLaserTiming(ushort laserOnLagUs, ushort laserOnDelayUs)
        => throw LayoutUnknown("laser timing");

    public static Frame BuildMopaInit(double qPulseUs) => throw LayoutUnknown("MOPA init");

    public static Frame BuildPulseInit(int firstPulseSuppression, bool qSwitchAtSuppressionEnd)
        => throw LayoutUnknown("pulse init");

    public static Frame BuildCo2Init(
        int freqKHz, bool enablePreIonization, bool enableIonizePowerRamp,
        double co2PreIonPulseWidthUs, double co2PreIonPulseFreqKHz)
        => throw LayoutUnknown("CO2 init");

    // ── GPIO ─────────────────────────────────────────────────────────────────

    public static Frame BuildGpioOutSet(byte pin, bool pulseMode, bool level, int pulseWidthMs)
        => throw LayoutUnknown("GPIO out set");

    public static Frame BuildGpioOutRelease() => Down(DownCmd.GpioOutRelease);
}
