namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>
/// The result of the offline check of a rotary surface job: the virtual instruction sequence's
/// segments and totals, the fingerprints of its inputs and instructions, the checks that passed and
/// what was not checked. It is exported as JSON with the audit, so it holds plain values only.
/// </summary>
public sealed class RotarySurfaceSimulationReport
{
    public int Revision { get; init; }
    public bool IsTemplateAudit { get; init; }
    public int TemplateCount { get; init; }
    public long LogicalSubmissionCount { get; init; }
    public int PlannedWorkpieceCount { get; init; }
    public int? CompletedWorkpieceCount { get; init; }
    public bool Completed { get; init; }
    public bool SoftwareChecksPassed { get; init; }
    public DateTimeOffset CompletedAtUtc { get; init; }
    public string? SoftwareVersion { get; init; }
    public string? CalibrationFingerprint { get; init; }
    public string? InputFingerprint { get; init; }
    public string? InstructionFingerprint { get; init; }
    public string? TemplateInstructionFingerprint { get; init; }
    public RotarySurfaceSimulationMotor? Motor { get; init; }
    public IReadOnlyList<RotarySurfaceSimulationSegment> Segments { get; init; } = [];
    public long MarkPoints { get; init; }
    public long CompiledStatements { get; init; }
    public long RotationMoves { get; init; }
    public long OmittedGeneratedSurfaceTailContours { get; init; }
    public int FinalPulseCount { get; init; }
    public double MaxAngleQuantizationErrorDegrees { get; init; }
    public bool LaserOffAtEndInVirtualSequence { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public IReadOnlyList<string> NotChecked { get; init; } = [];
    public IReadOnlyList<RotarySurfaceSimulationCheck> Checks { get; init; } = [];
    public string? Summary { get; init; }

    public bool HasWarnings => Warnings.Count > 0;
}

/// <summary>The motor settings a simulation ran with, and the load pulses per revolution they give.</summary>
public sealed record RotarySurfaceSimulationMotor(
    int AxisIndex,
    uint PulsesPerRevolution,
    double ReductionRatio,
    double ScaleCompensation,
    bool InvertDirection,
    double EffectivePulsesPerRevolution);

/// <summary>One named check of a simulation: its id, its outcome (Passed, Warning, NotChecked) and what it covers.</summary>
public sealed record RotarySurfaceSimulationCheck(string Id, string Status, string Description);

/// <summary>One segment of the virtual sequence: its optical frames, the axis move after it and what was decoded back.</summary>
public sealed class RotarySurfaceSimulationSegment
{
    public int Index { get; init; }
    public long LogicalExecutions { get; init; }
    public string? Label { get; init; }
    public bool MotionOnly { get; init; }
    public long MarkPoints { get; init; }
    public long CompiledStatements { get; init; }
    public string? OpticalFrameFingerprint { get; init; }
    public string? OpticalContentFingerprint { get; init; }
    public double RequestedCumulativeAngleDegrees { get; init; }
    public double DecodedCumulativeAngleDegrees { get; init; }
    public int DecodedPulseTarget { get; init; }
    public string? MotorFrameHex { get; init; }
    public string? LaserOffFrameHex { get; init; }
    public double? MinimumOpticalS { get; init; }
    public double? MaximumOpticalS { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public IReadOnlyList<string> CompilerNotices { get; init; } = [];
}
