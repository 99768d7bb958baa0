using TELVIBEX.Core.Laser;

namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>
/// One queued I/O step of a job, taken from an input-wait or output-write track: either wait
/// until the masked inputs read the expected value, or drive outputs (bit by bit, or the whole
/// port from WholeValue, optionally as pulses).
/// </summary>
internal readonly struct V3IoOp
{
    public bool IsInput { get; init; }
    public ushort InputMask { get; init; }
    public ushort InputExpected { get; init; }
    /// <summary>Input wait limit; 0 waits without limit.</summary>
    public int TimeoutMs { get; init; }
    public bool MessageEnabled { get; init; }
    public string? Message { get; init; }
    public ushort OutputMask { get; init; }
    public bool OutputHigh { get; init; }
    public bool Pulse { get; init; }
    public int PulseWidthMs { get; init; }
    public bool WholePort { get; init; }
    public ushort WholeValue { get; init; }

    /// <summary>The same wait with the board's missing input bits taken out of the mask.</summary>
    public V3IoOp WithInputMask(ushort mask) => this with { InputMask = mask };

    public static V3IoOp FromTrack(LaserTrack track) => track.IsInputWait
        ? new V3IoOp
        {
            IsInput = true,
            InputMask = track.InputMask,
            InputExpected = track.InputExpected,
            TimeoutMs = track.InputTimeoutMs,
            MessageEnabled = track.InputMessageEnabled,
            Message = track.InputMessage,
        }
        : new V3IoOp
        {
            OutputMask = track.OutputMask,
            OutputHigh = track.OutputHigh,
            Pulse = track.OutputPulseMode,
            PulseWidthMs = track.OutputPulseWidthMs,
            WholePort = track.OutputWholePortMode,
            WholeValue = track.OutputWholeValue,
        };
}
