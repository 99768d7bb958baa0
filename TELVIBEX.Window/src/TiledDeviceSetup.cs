/*
 * Builds altered copies of tiled marking and axis settings for machine setup, and checks that the
 * stage is at rest. Axis settings are changed by serializing them to a JSON node, overwriting
 * properties and deserializing a new instance. The passed-in settings are therefore left as they
 * were, but property names must match their serialized names. Calibration jogs get slowed axes
 * without soft limits, and measured edges become each axis's soft-limit range.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window;

internal static class TiledDeviceSetup
{
    internal static CC3DXYAxisSettings WithValues(CC3DXYAxisSettings source, params (string Property, double Value)[] changes)
    {
        // Each change is written by its serialized name and may add a property the type ignores on
        // deserialization.
        JsonObject root = JsonSerializer.SerializeToNode(source)!.AsObject();
        foreach (var (property, value) in changes)
        {
            root[property] = value;
        }
        return JsonSerializer.Deserialize<CC3DXYAxisSettings>(root)!;
    }

    /// <summary>
    /// Returns setup jog settings with the software limits disabled and a
    /// deliberately slow speed.
    /// </summary>
    internal static TiledMarkingSettings CalibrationJogSettings(TiledMarkingSettings source, double dx, double dy, double speedMmPerSecond = 1)
    {
        // Runs only after the step and speed checks below. Speed is the lower of the requested and
        // configured speeds, the start speed is capped at 1 and at that speed, and acceleration is
        // capped at 50. Example: requested 1 with axis speed 20 and no start speed gives speed 1
        // and start speed 1.
        CC3DXYAxisSettings Axis(CC3DXYAxisSettings axis)
        {
            axis.Validate();
            double speed = Math.Min(speedMmPerSecond, axis.SpeedMmPerSecond);
            JsonObject root = JsonSerializer.SerializeToNode(axis)!.AsObject();
            root[nameof(CC3DXYAxisSettings.SoftLimitsEnabled)] = false;
            root[nameof(CC3DXYAxisSettings.SpeedMmPerSecond)] = speed;
            root[nameof(CC3DXYAxisSettings.InitialSpeedMmPerSecond)] = Math.Min(Math.Min(1, speed), axis.InitialSpeedMmPerSecond ?? speed);
            root[nameof(CC3DXYAxisSettings.AccelerationMmPerSecondSquared)] = Math.Min(50, axis.AccelerationMmPerSecondSquared);
            return JsonSerializer.Deserialize<CC3DXYAxisSettings>(root)!;
        }
        // Exactly one axis must move, by at most 10 and not beyond that axis's travel. For
        // example, dx 2 with dy 0 passes, but dx 2 with dy 1 fails. The step values are only
        // checked here and are not stored in the copy.
        if (!double.IsFinite(dx) || !double.IsFinite(dy) || Math.Abs(dx) > 10 || Math.Abs(dy) > 10 ||
            (dx != 0 && dy != 0) || (dx == 0 && dy == 0) || (dx != 0 && Math.Abs(dx) > source.XReference.TravelMm) ||
            (dy != 0 && Math.Abs(dy) > source.YReference.TravelMm))
            throw new ArgumentException(TELVIBEX.Resources.Localization.TilingText.T("SetupCalibrationStepLimit"));
        if (!double.IsFinite(speedMmPerSecond) || speedMmPerSecond <= 0 || speedMmPerSecond > 10)
            throw new ArgumentException(TELVIBEX.Resources.Localization.TilingText.T("SetupCalibrationSpeedLimit"));
        var copy = source.Clone();
        copy.XAxis = Axis(source.XAxis);
        copy.YAxis = Axis(source.YAxis);
        copy.RuntimeSpeedPercent = 100;
        return copy;
    }

    internal static void ValidateStable(CC3DXYPosition first, CC3DXYPosition second)
    {
        // Two samples count as stable only if both report motor status 0 and their pulse and
        // encoder counts match exactly.
        if (first.MotorStatus != 0 || second.MotorStatus != 0 || first.XPulses != second.XPulses || first.YPulses != second.YPulses ||
            first.XEncoderCounts != second.XEncoderCounts || first.YEncoderCounts != second.YEncoderCounts)
            throw new InvalidOperationException(TELVIBEX.Resources.Localization.TilingText.T("DatumMoving"));
    }

    internal static TiledMarkingSettings ApplyEdges(TiledMarkingSettings source, double left, double right, double bottom, double top)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!double.IsFinite(source.XReference.TravelMm) || source.XReference.TravelMm <= 0 ||
            !double.IsFinite(source.YReference.TravelMm) || source.YReference.TravelMm <= 0)
            throw new ArgumentException(TELVIBEX.Resources.Localization.TilingText.T("SetupPositive"));
        var required = new[] { left, right, bottom, top };
        // Edge order follows jog direction: with JogReverseX, right must be below left. Left 5 and
        // right -3 give (-3 - 5) × -1 = 8, which is accepted.
        if (required.Any(v => !double.IsFinite(v)) || (right - left) * (source.JogReverseX ? -1 : 1) <= 0 ||
            (top - bottom) * (source.JogReverseY ? -1 : 1) <= 0)
            throw new ArgumentException(TELVIBEX.Resources.Localization.TilingText.T("SetupEdgesOrder"));
        // The small tolerance lets a span measured at exactly the travel length pass despite
        // rounding.
        if (Math.Abs(right - left) > source.XReference.TravelMm + 0.000001 || Math.Abs(top - bottom) > source.YReference.TravelMm + 0.000001)
            throw new ArgumentException(TELVIBEX.Resources.Localization.TilingText.T("SetupEdgesTravel"));
        var candidate = source.Clone();
        // Limits are stored as sorted minimum and maximum, whatever the jog direction.
        candidate.XAxis = WithLimits(source.XAxis, Math.Min(left, right), Math.Max(left, right));
        candidate.YAxis = WithLimits(source.YAxis, Math.Min(bottom, top), Math.Max(bottom, top));
        candidate.XAxis.Validate();
        candidate.YAxis.Validate();
        return candidate;
    }

    private static CC3DXYAxisSettings WithLimits(CC3DXYAxisSettings axis, double minimum, double maximum)
    {
        // Setting new limits also turns soft limits back on.
        JsonObject root = JsonSerializer.SerializeToNode(axis)!.AsObject();
        root[nameof(CC3DXYAxisSettings.MinimumMm)] = minimum;
        root[nameof(CC3DXYAxisSettings.MaximumMm)] = maximum;
        root[nameof(CC3DXYAxisSettings.SoftLimitsEnabled)] = true;
        return JsonSerializer.Deserialize<CC3DXYAxisSettings>(root)!;
    }
}
