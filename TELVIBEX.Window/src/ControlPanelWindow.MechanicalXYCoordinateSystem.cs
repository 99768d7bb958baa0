/*
 * Holds the settings and helpers for a mechanical XY stage driven through CC3D axis settings, plus
 * a Z-axis draft copier. Program coordinates become machine coordinates by adding a program
 * origin. A route orders the two axes by the swap flag, and the device-position mapping exchanges
 * X and Y fields under that same flag. The speed override validates the positioning settings, then
 * builds scaled copies of both axis settings on a cloned settings object. The travel assessment
 * compares a tiling plan's required travel and target bounds with each axis's configured span and
 * soft limits. Validation throws ArgumentException or ArgumentOutOfRangeException.
 */
using System;
using System.Linq;
using System.Text.Json;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window;

/// <summary>
/// Static helper that turns an axis's pulse-mapping settings into a comparable string.
/// </summary>
internal static class MechanicalXYCoordinateSystem
{
    /// <summary>
    /// Serializes pulses per mm, reverse, the calibration flag and calibration details into one
    /// JSON string, so two axes give equal strings when those values match. Samples are sorted by
    /// commanded distance, so the same sample points stored in a different order give the same
    /// signature; a null sample list serializes as null.
    /// </summary>
    internal static string AxisSignature(CC3DXYAxisSettings axis)
    {
        ArgumentNullException.ThrowIfNull(axis);
        // A stored calibration is dropped while disabled, so axes that differ only in an unused
        // calibration give the same signature.
        CC3DLinearPositionCalibration? calibration =
            axis.PositionCalibrationEnabled ? axis.PositionCalibration : null;
        return JsonSerializer.Serialize(new
        {
            axis.PulsesPerMm,
            axis.Reverse,
            axis.PositionCalibrationEnabled,
            Calibration = calibration == null ? null : new
            {
                calibration.Version,
                calibration.BasisPulsesPerMm,
                calibration.BasisReverse,
                calibration.NativeAxisIndex,
                calibration.RawOriginMm,
                calibration.PositionOriginMm,
                Samples = calibration.Samples?
                    .OrderBy(point => point.CommandedDistanceMm)
                    .Select(point => new
                    {
                        point.CommandedDistanceMm,
                        point.MeasuredDistanceMm,
                    })
                    .ToArray(),
            },
        });
    }
}

/// <summary>
/// Immutable XY travel selected in physical controller space.  The axis settings remain
/// the calibrated mapping from physical millimeters to controller pulses.
/// </summary>
internal readonly record struct MechanicalXYMotionRoute(
    CC3DXYAxisSettings FirstAxis,
    CC3DXYAxisSettings SecondAxis,
    double FirstTargetMm,
    double SecondTargetMm)
{
    /// <summary>
    /// Chooses the physical axis order. Example: x=10, y=20 with SwapAxes set gives (YAxis, XAxis,
    /// 20, 10); otherwise (XAxis, YAxis, 10, 20). The targets are not validated here.
    /// </summary>
    internal static MechanicalXYMotionRoute Create(
        TiledMarkingSettings settings,
        double x,
        double y)
    {
        return settings.Positioning.SwapAxes
            ? new MechanicalXYMotionRoute(
                settings.YAxis,
                settings.XAxis,
                y,
                x)
            : new MechanicalXYMotionRoute(
                settings.XAxis,
                settings.YAxis,
                x,
                y);
    }
}

/// <summary>
/// Mutable XY positioning options: axis swap, program origin, allowed speed-override range, ten
/// presets in program coordinates and an optional work-end preset.
/// </summary>
internal sealed class MechanicalXYPositioningSettings
{
    public bool SwapAxes { get; set; }
    public double ProgramOriginX { get; set; }
    public double ProgramOriginY { get; set; }
    /// <summary>
    /// Both speed defaults satisfy the 0 &lt; minimum &lt;= maximum &lt;= 200 rule in Validate.
    /// </summary>
    public double MinimumSpeedPercent { get; set; } = 1.0;
    public double MaximumSpeedPercent { get; set; } = 200.0;
    /// <summary>
    /// Each new instance gets ten separate presets, each at program (0, 0).
    /// </summary>
    public MechanicalXYPositionPreset[] Presets { get; set; } = CreatePresets();
    /// <summary>
    /// -1 means no work-end preset; 0 through 9 select P0 through P9.
    /// </summary>
    public int WorkEndPreset { get; set; } = -1;

    private static MechanicalXYPositionPreset[] CreatePresets()
    {
        var presets = new MechanicalXYPositionPreset[10];
        for (int i = 0; i < presets.Length; i++)
            presets[i] = new MechanicalXYPositionPreset();
        return presets;
    }

    /// <summary>
    /// Throws on the first rule broken: non-finite origin, bad speed range, a preset array that is
    /// null, has a length other than ten or holds a null or non-finite preset, or a work-end index
    /// outside -1..9.
    /// </summary>
    internal void Validate()
    {
        RequireFinite(ProgramOriginX, nameof(ProgramOriginX));
        RequireFinite(ProgramOriginY, nameof(ProgramOriginY));
        if (!double.IsFinite(MinimumSpeedPercent)
            || !double.IsFinite(MaximumSpeedPercent)
            || MinimumSpeedPercent <= 0
            || MinimumSpeedPercent > MaximumSpeedPercent
            || MaximumSpeedPercent > 200)
        {
            throw new ArgumentException(
                "XY speed range must satisfy 0 < minimum <= maximum <= 200 percent.");
        }
        // The count is fixed at ten because GetPresetMachineTarget also bounds its index by the
        // literal 10.
        if (Presets == null || Presets.Length != 10)
        {
            throw new ArgumentException(
                "XY positioning requires exactly ten program-coordinate presets.");
        }
        for (int i = 0; i < Presets.Length; i++)
        {
            if (Presets[i] == null)
                throw new ArgumentException($"XY preset P{i} is missing.");
            RequireFinite(Presets[i].X, $"P{i}.X");
            RequireFinite(Presets[i].Y, $"P{i}.Y");
        }
        if (WorkEndPreset < -1 || WorkEndPreset >= Presets.Length)
            throw new ArgumentOutOfRangeException(nameof(WorkEndPreset),
                "Work-end preset must be none (-1) or P0 through P9.");
    }

    /// <summary>
    /// Adds the program origin. Example: origin (50, -20) and program point (10, 5) give machine
    /// (60, -15). The second finite check catches sums that overflow to infinity, such as 1e308 +
    /// 1e308.
    /// </summary>
    internal (double X, double Y) ProgramToMachine(double x, double y)
    {
        ValidateCoordinates(x, y);
        double machineX = x + ProgramOriginX;
        double machineY = y + ProgramOriginY;
        RequireFinite(machineX, nameof(x));
        RequireFinite(machineY, nameof(y));
        return (machineX, machineY);
    }

    /// <summary>
    /// Inverse of ProgramToMachine: machine (60, -15) with origin (50, -20) gives program (10, 5).
    /// </summary>
    internal (double X, double Y) MachineToProgram(double x, double y)
    {
        ValidateCoordinates(x, y);
        double programX = x - ProgramOriginX;
        double programY = y - ProgramOriginY;
        RequireFinite(programX, nameof(x));
        RequireFinite(programY, nameof(y));
        return (programX, programY);
    }

    /// <summary>
    /// The index is checked before Validate, which guarantees ten non-null, finite presets, so the
    /// indexing below cannot reach a null or short array.
    /// </summary>
    internal (double X, double Y) GetPresetMachineTarget(int index)
    {
        if (index < 0 || index >= 10)
            throw new ArgumentOutOfRangeException(nameof(index));
        Validate();
        return ProgramToMachine(Presets[index].X, Presets[index].Y);
    }

    /// <summary>
    /// With SwapAxes off the position is returned as is; otherwise the pulse, encoder and
    /// in-position values of X and Y are exchanged, and every other field is copied unchanged by
    /// the with expression.
    /// </summary>
    internal CC3DXYPosition MapFromDevice(CC3DXYPosition position)
    {
        if (!SwapAxes)
            return position;
        return position with
        {
            XPulses = position.YPulses,
            YPulses = position.XPulses,
            XEncoderCounts = position.YEncoderCounts,
            YEncoderCounts = position.XEncoderCounts,
            XInPosition = position.YInPosition,
            YInPosition = position.XInPosition,
        };
    }

    /// <summary>
    /// Exchanging X and Y is its own inverse, so the same mapping serves both directions.
    /// </summary>
    internal CC3DXYPosition MapToDevice(CC3DXYPosition position)
        => MapFromDevice(position);

    /// <summary>
    /// Copies each preset into a new object, so editing the clone's presets leaves this instance
    /// unchanged. A null array or null entries are carried over as null, so the clone fails
    /// Validate just as the source does.
    /// </summary>
    internal MechanicalXYPositioningSettings Clone()
    {
        MechanicalXYPositionPreset[]? presets = null;
        if (Presets != null)
        {
            presets = new MechanicalXYPositionPreset[Presets.Length];
            for (int i = 0; i < Presets.Length; i++)
            {
                MechanicalXYPositionPreset? preset = Presets[i];
                presets[i] = preset == null
                    ? null!
                    : new MechanicalXYPositionPreset
                    {
                        X = preset.X,
                        Y = preset.Y
                    };
            }
        }

        return new MechanicalXYPositioningSettings
        {
            SwapAxes = SwapAxes,
            ProgramOriginX = ProgramOriginX,
            ProgramOriginY = ProgramOriginY,
            MinimumSpeedPercent = MinimumSpeedPercent,
            MaximumSpeedPercent = MaximumSpeedPercent,
            Presets = presets!,
            WorkEndPreset = WorkEndPreset,
        };
    }

    /// <summary>
    /// The origin is checked here as well because the conversions do not call Validate first.
    /// </summary>
    private void ValidateCoordinates(double x, double y)
    {
        RequireFinite(x, nameof(x));
        RequireFinite(y, nameof(y));
        RequireFinite(ProgramOriginX, nameof(ProgramOriginX));
        RequireFinite(ProgramOriginY, nameof(ProgramOriginY));
    }

    private static void RequireFinite(double value, string name)
    {
        if (!double.IsFinite(value))
            throw new ArgumentOutOfRangeException(name, "XY coordinates must be finite.");
    }
}

internal sealed class MechanicalXYPositionPreset
{
    public double X { get; set; }
    public double Y { get; set; }
}

/// <summary>
/// Homing, end-of-travel, index, landing, and drive-calibration parameters used
/// by the CC3D native XY reference flow.
/// </summary>
internal sealed class MechanicalXYReferenceParameters
{
    /// <summary>
    /// Defaults for the reference flow; all are checked by Validate, which accepts these values.
    /// </summary>
    public double AccelDecelTimeSeconds { get; set; } = 0.1;
    public int HomeActiveLevel { get; set; } = 1;
    public int IndexActiveLevel { get; set; } = 1;
    public int InPositionActiveLevel { get; set; } = 1;
    public double PositioningTimeoutSeconds { get; set; } = 0.02;
    public double PositioningDelaySeconds { get; set; } = 0.02;
    public double IndexDelaySeconds { get; set; } = 0.4;
    public double HomeDepartureSpeedMmPerSecond { get; set; } = 25;
    /// <summary>
    /// -1 leaves the index unused, 0 is forward and 1 is reverse, as the Validate message states.
    /// </summary>
    public int IndexDirection { get; set; } = -1;
    public int HomeEndPreset { get; set; } = -1;
    public double TravelMm { get; set; } = 100;
    public double DriveCalibrationFactor { get; set; } = 1;

    /// <summary>
    /// Checks each parameter and throws on the first invalid one: times, speeds, travel and factor
    /// must be finite and non-negative or positive, level and mode selectors must be 0 or 1, and
    /// preset and input indices must be in range.
    /// </summary>
    internal void Validate()
    {
        RequireNonNegative(AccelDecelTimeSeconds, nameof(AccelDecelTimeSeconds));
        RequireNonNegative(BacklashMm, nameof(BacklashMm));
        RequireBinary(LimitActiveLevel, nameof(LimitActiveLevel));
        RequireBinary(HomeActiveLevel, nameof(HomeActiveLevel));
        RequireBinary(IndexActiveLevel, nameof(IndexActiveLevel));
        RequireBinary(InPositionActiveLevel, nameof(InPositionActiveLevel));
        RequirePositive(PositioningTimeoutSeconds, nameof(PositioningTimeoutSeconds));
        RequireNonNegative(PositioningDelaySeconds, nameof(PositioningDelaySeconds));
        RequireNonNegative(IndexDelaySeconds, nameof(IndexDelaySeconds));
        RequirePositive(
            HomeDepartureSpeedMmPerSecond,
            nameof(HomeDepartureSpeedMmPerSecond));
        RequireBinary(HomeMode, nameof(HomeMode));
        if (IndexDirection < -1 || IndexDirection > 1)
            throw new ArgumentOutOfRangeException(nameof(IndexDirection),
                "Index direction must be unused (-1), forward (0), or reverse (1).");
        RequireBinary(LimitStopMode, nameof(LimitStopMode));
        RequireFinite(HomeOffsetMm, nameof(HomeOffsetMm));
        RequireInput(ExternalHomeInput, nameof(ExternalHomeInput));
        RequireInput(ExternalPositiveJogInput, nameof(ExternalPositiveJogInput));
        RequireInput(ExternalNegativeJogInput, nameof(ExternalNegativeJogInput));
        if (HomeEndPreset < -1 || HomeEndPreset > 9)
            throw new ArgumentOutOfRangeException(nameof(HomeEndPreset),
                "Home-end preset must be none (-1) or P0 through P9.");
        RequirePositive(TravelMm, nameof(TravelMm));
        RequirePositive(DriveCalibrationFactor, nameof(DriveCalibrationFactor));
        // Drive pulses and millimeters per revolution must both be set or both be null; only a set
        // pair is checked for positive values.
        if (PulsesPerRevolution.HasValue != MillimetersPerRevolution.HasValue)
            throw new ArgumentException(
                "Drive pulses and distance per revolution must be supplied together.");
        if (PulsesPerRevolution.HasValue)
        {
            RequirePositive(PulsesPerRevolution.Value, nameof(PulsesPerRevolution));
            RequirePositive(
                MillimetersPerRevolution!.Value,
                nameof(MillimetersPerRevolution));
        }
    }

    /// <summary>
    /// A shallow copy is enough because every property is a value type or a nullable value type, so
    /// the clone shares no state.
    /// </summary>
    internal MechanicalXYReferenceParameters Clone()
        => (MechanicalXYReferenceParameters)MemberwiseClone();

    /// <summary>
    /// These properties default to zero, false or null, and each of those values passes Validate.
    /// </summary>
    public double BacklashMm { get; set; }
    public int LimitActiveLevel { get; set; }
    public bool HomeReverse { get; set; }
    public int HomeMode { get; set; }
    public int LimitStopMode { get; set; }
    public double HomeOffsetMm { get; set; }
    public int? ExternalHomeInput { get; set; }
    public int? ExternalPositiveJogInput { get; set; }
    public int? ExternalNegativeJogInput { get; set; }
    public double? PulsesPerRevolution { get; set; }
    public double? MillimetersPerRevolution { get; set; }

    private static void RequireFinite(double value, string name)
    {
        if (!double.IsFinite(value))
            throw new ArgumentOutOfRangeException(name, "Reference parameter must be finite.");
    }

    private static void RequireNonNegative(double value, string name)
    {
        RequireFinite(value, name);
        if (value < 0)
            throw new ArgumentOutOfRangeException(name, "Reference parameter must not be negative.");
    }

    private static void RequirePositive(double value, string name)
    {
        RequireFinite(value, name);
        if (value <= 0)
            throw new ArgumentOutOfRangeException(name, "Reference parameter must be positive.");
    }

    private static void RequireBinary(int value, string name)
    {
        if (value != 0 && value != 1)
            throw new ArgumentOutOfRangeException(name, "Reference selection must be 0 or 1.");
    }

    /// <summary>
    /// Null means no input; a set value must be an input number from 1 through 16.
    /// </summary>
    private static void RequireInput(int? value, string name)
    {
        if (value.HasValue && (value.Value < 1 || value.Value > 16))
            throw new ArgumentOutOfRangeException(name,
                "Reference input must be none or an input from 1 through 16.");
    }
}

/// <summary>
/// Produces a settings copy whose XY speeds are scaled by a percentage.
/// </summary>
internal static class MechanicalXYSpeedOverride
{
    /// <summary>
    /// Rejects a non-finite percent or one outside the positioning range. Example: percent 50 gives
    /// factor 0.5, so an axis speed of 40 mm/s becomes 20 mm/s. The scaled axis objects are set on
    /// a clone, and the percent is recorded with them.
    /// </summary>
    internal static TiledMarkingSettings Apply(
        TiledMarkingSettings settings,
        double percent)
    {
        settings.Positioning.Validate();
        if (!double.IsFinite(percent)
            || percent < settings.Positioning.MinimumSpeedPercent
            || percent > settings.Positioning.MaximumSpeedPercent)
        {
            throw new ArgumentOutOfRangeException(nameof(percent));
        }

        TiledMarkingSettings adjusted = settings.Clone();
        adjusted.XAxis = Scale(settings.XAxis, percent / 100.0);
        adjusted.YAxis = Scale(settings.YAxis, percent / 100.0);
        adjusted.RuntimeSpeedPercent = percent;
        return adjusted;
    }

    private static CC3DXYAxisSettings Scale(CC3DXYAxisSettings axis, double factor)
    {
        // A JSON round trip copies each serialized axis property into a new object; only the speed
        // fields are then overwritten.
        var json = System.Text.Json.JsonSerializer
            .SerializeToNode(axis)!.AsObject();
        json["SpeedMmPerSecond"] = axis.SpeedMmPerSecond * factor;
        // The initial speed is scaled only when one is set; null stays null.
        if (axis.InitialSpeedMmPerSecond is { } initial)
            json["InitialSpeedMmPerSecond"] = initial * factor;
        var adjusted = json.Deserialize<CC3DXYAxisSettings>()!;
        // The scaled axis must still pass its own validation, so Scale throws when a scaled speed
        // is rejected.
        adjusted.Validate();
        return adjusted;
    }
}

/// <summary>
/// Compares the travel a tiling plan needs with what the configured XY axes provide.
/// </summary>
internal sealed class MechanicalXYTravelAssessment
{
    internal double RequiredTravelX { get; }
    internal double RequiredTravelY { get; }
    internal double AvailableTravelX { get; }
    internal double AvailableTravelY { get; }
    internal double MaximumFieldWidth { get; }
    internal double MaximumFieldHeight { get; }
    /// <summary>
    /// Each axis must cover its required travel; equal values count as sufficient.
    /// </summary>
    internal bool HasSufficientTravel =>
        RequiredTravelX <= AvailableTravelX && RequiredTravelY <= AvailableTravelY;
    internal bool FitsConfiguredLimits { get; }
    /// <summary>
    /// Always false, because the assessment works only from configured spans and limits.
    /// </summary>
    internal bool HardwareReachVerified => false;

    internal MechanicalXYTravelAssessment(
        TiledMarkingPlan plan,
        TiledMarkingSettings settings)
    {
        RequiredTravelX = plan.RequiredTravelX;
        RequiredTravelY = plan.RequiredTravelY;
        AvailableTravelX = Span(
            settings.XAxis,
            settings.XReference);
        AvailableTravelY = Span(
            settings.YAxis,
            settings.YReference);
        // One tile fits at each end of the travel. Example: 100 mm of X travel with 50 mm tiles
        // gives a 150 mm maximum field width.
        MaximumFieldWidth = AvailableTravelX + plan.TileWidthMm;
        MaximumFieldHeight = AvailableTravelY + plan.TileHeightMm;
        var bounds = plan.TableTargetBounds;
        // Needs sufficient travel and, on each axis with soft limits on, the plan's target bounds
        // inside those limits; an axis with soft limits off passes its bounds check.
        FitsConfiguredLimits = HasSufficientTravel
            && Fits(settings.XAxis, bounds.MinX, bounds.MaxX)
            && Fits(settings.YAxis, bounds.MinY, bounds.MaxY);
    }

    private static bool Fits(CC3DXYAxisSettings axis, double minimum, double maximum)
        => !axis.SoftLimitsEnabled
            || (minimum >= axis.MinimumMm && maximum <= axis.MaximumMm);

    /// <summary>
    /// Uses the soft-limit span when limits are on, else the reference travel. Example: limits -10
    /// to 290 give 300. Throws on a zero, negative or non-finite span.
    /// </summary>
    internal static double Span(
        CC3DXYAxisSettings axis,
        MechanicalXYReferenceParameters reference)
    {
        double span = axis.SoftLimitsEnabled
            ? axis.MaximumMm - axis.MinimumMm
            : reference.TravelMm;
        if (!double.IsFinite(span) || span <= 0)
            throw new ArgumentException("Invalid configured XY travel span.");
        return span;
    }

}

/// <summary>
/// Copies mechanical Z settings between the extension-axis config and an editable draft, and
/// compares drafts.
/// </summary>
internal static class MechanicalZAxisConfiguration
{
    /// <summary>
    /// Takes a new draft holding the config's Z fields, leaving the config untouched.
    /// </summary>
    internal static MechanicalZAxisDraft Snapshot(
        TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig c)
        => new()
        {
            Cc3dMechanicalZEnabled = c.Cc3dMechanicalZEnabled,
            PulsesPerRevolution = c.PulsesPerRevolution,
            LengthPerRevolution = c.LengthPerRevolution,
            ScaleCompensation = c.ScaleCompensation,
            RunSpeed = c.RunSpeed,
            StartSpeed = c.StartSpeed,
            AccelTime = c.AccelTime,
            DecelTime = c.DecelTime,
            MinCoord = c.MinCoord,
            MaxCoord = c.MaxCoord,
            InvertDirection = c.InvertDirection,
            LimitEnabled = c.LimitEnabled
        };

    /// <summary>
    /// Two references to the same draft, including two nulls, are equal; one null gives false;
    /// otherwise each copied field must match.
    /// </summary>
    internal static bool Same(MechanicalZAxisDraft a, MechanicalZAxisDraft b)
        => ReferenceEquals(a, b)
            || a != null && b != null
                && a.Cc3dMechanicalZEnabled == b.Cc3dMechanicalZEnabled
                && a.PulsesPerRevolution == b.PulsesPerRevolution
                && a.LengthPerRevolution.Equals(b.LengthPerRevolution)
                && a.ScaleCompensation.Equals(b.ScaleCompensation)
                && a.RunSpeed == b.RunSpeed
                && a.StartSpeed == b.StartSpeed
                && a.AccelTime.Equals(b.AccelTime)
                && a.DecelTime.Equals(b.DecelTime)
                && a.MinCoord.Equals(b.MinCoord)
                && a.MaxCoord.Equals(b.MaxCoord)
                && a.InvertDirection == b.InvertDirection
                && a.LimitEnabled == b.LimitEnabled;

    /// <summary>
    /// Validates the draft's speeds against the config's speed limits before any write, so a
    /// rejected draft leaves the config unchanged. The rule is MinSpeed &lt;= StartSpeed &lt;=
    /// RunSpeed &lt;= MaxSpeed.
    /// </summary>
    internal static void Apply(
        MechanicalZAxisDraft draft,
        TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig config)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(config);
        if (draft.RunSpeed > config.MaxSpeed
            || draft.RunSpeed < config.MinSpeed
            || draft.StartSpeed < config.MinSpeed
            || draft.StartSpeed > draft.RunSpeed)
        {
            throw new ArgumentException(
                "Z speed exceeds the existing mechanical-axis speed limits.");
        }
        config.PulsesPerRevolution = draft.PulsesPerRevolution;
        config.LengthPerRevolution = draft.LengthPerRevolution;
        config.ScaleCompensation = draft.ScaleCompensation;
        config.RunSpeed = draft.RunSpeed;
        config.StartSpeed = draft.StartSpeed;
        config.AccelTime = draft.AccelTime;
        config.DecelTime = draft.DecelTime;
        config.MinCoord = draft.MinCoord;
        config.MaxCoord = draft.MaxCoord;
        config.InvertDirection = draft.InvertDirection;
        config.LimitEnabled = draft.LimitEnabled;
        // The draft carries no rotary field, so applying it always marks the axis as linear.
        config.IsRotaryAxis = false;
        config.Cc3dMechanicalZEnabled = draft.Cc3dMechanicalZEnabled;
    }
}
