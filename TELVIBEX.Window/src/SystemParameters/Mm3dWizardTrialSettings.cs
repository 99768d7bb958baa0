using System.Collections.Generic;
using System.Text.Json.Serialization;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// The laser and pattern settings of a calibration trial. Written and read as JSON through
/// Mm3dTrialSnapshotJsonContext: unset values (null, false, the normal speed mode, a zero uniform
/// S) are left out; a delay left null keeps the board's own value.
/// </summary>
internal sealed class Mm3dWizardTrialSettings
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public Mm3dWizardSpeedMode SpeedMode { get; set; }

    public double SprayStepMm { get; set; }

    public double SprayDelayMilliseconds { get; set; }

    public int SprayPulseCount { get; set; }

    public double SprayIntervalMilliseconds { get; set; }

    public bool NativeZeroJumpBypass { get; set; }

    public double NativeHomeXmm { get; set; }

    public double NativeHomeYmm { get; set; }

    public double NativeHomeZmm { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<Mm3dNativeSprayAngleScale>? SprayCornerTable { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SprayForceCornerReset { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SpraySuppressCornerReset { get; set; }

    /// <summary>
    /// Null reads as the current plane only.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Mm3dPlaneTrialScope? PlaneScope { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double PlaneUniformS { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool PlaneLocalProbe { get; set; }

    /// <summary>
    /// Null means the laser of the connected device.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LaserPhysicalType? LaserType { get; set; }

    /// <summary>
    /// The pen the values were copied from, or null when none was.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CopiedPenNumber { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? LaserOnDelayUs { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? LaserOffDelayUs { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? JumpDelayUs { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? PolygonDelayUs { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? EndWaitUs { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ContinuousWave { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool FiberPrrContinuous { get; set; }

    public double FiberMoOpenDelayMilliseconds { get; set; } = 8;

    public double FiberPowerLatchMicroseconds { get; set; } = 1;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool UvPowerDuty { get; set; }

    public Mm3dWizardPattern Pattern { get; set; }

    public bool SelectedOnly { get; set; }

    public bool ShowPointNumbers { get; set; }

    public int FocusHalfCount { get; set; }

    public double MarkSpeedMmPerSecond { get; set; }

    public double JumpSpeedMmPerSecond { get; set; }

    public double PowerPercent { get; set; }

    public double FrequencyKhz { get; set; }

    public double PulseWidthNs { get; set; }

    /// <summary>
    /// The pulse width as the editors show it, in microseconds.
    /// </summary>
    [JsonIgnore]
    public double PulseWidthUs
    {
        get => PulseWidthNs / 1000;
        set => PulseWidthNs = value * 1000;
    }

    public double FeatureSizeMm { get; set; }

    public double FillSpacingMm { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? GridZLineSpacingMm { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? GridZLineHeightMm { get; set; }

    public int RepeatCount { get; set; } = 1;

    public double TestZMm { get; set; }

    /// <summary>
    /// Whether the pulse width reaches the laser: not for CO2, nor for a UV or YAG source running
    /// continuous wave; a fiber or MOPA source always takes it (as its PRR width).
    /// </summary>
    internal bool UsesPulseWidth(LaserPhysicalType laserType) => laserType switch
    {
        LaserPhysicalType.Co2 => false,
        LaserPhysicalType.Uv or LaserPhysicalType.Yag => !ContinuousWave,
        _ => true,
    };

    /// <summary>
    /// An independent copy: the corner table is copied too.
    /// </summary>
    internal Mm3dWizardTrialSettings Snapshot()
    {
        var copy = (Mm3dWizardTrialSettings)MemberwiseClone();
        copy.SprayCornerTable = SprayCornerTable is null ? null : new List<Mm3dNativeSprayAngleScale>(SprayCornerTable);
        return copy;
    }
}
