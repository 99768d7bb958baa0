/*
 * Turns a speed percentage into CC3D axis settings for Z moves. The percentage is relative to the
 * configured run speed and bounded by the min, start and max speeds. The chosen speed is divided
 * by pulses per mm and written into settings built from the config.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

internal static class MechanicalZSpeedOverride {
	internal static (double Min, double Max) Range(ExtensionAxisConfig config) {
		if (config.RunSpeed == 0 || config.MaxSpeed < config.MinSpeed || config.MaxSpeed < config.StartSpeed)
			throw new ArgumentException(MechanicalZControlText.T("SpeedInvalid"));
		// Example: min 200, start 400, run 1000 and max 2000 give a range of 40% to 200%.
		return (Math.Max(config.MinSpeed, config.StartSpeed) * 100d / config.RunSpeed, config.MaxSpeed * 100d / config.RunSpeed);
	}
	internal static CC3DXYAxisSettings Apply(ExtensionAxisConfig config, double percent) {
		var baseline = Cc3dMechanicalZMotion.CreateSettings(config, requireReliefEnabled: false);
		var (minPercent, maxPercent) = Range(config);
		if (!double.IsFinite(percent) || percent <= 0 || percent < minPercent || percent > maxPercent)
			throw new ArgumentException(MechanicalZControlText.T("SpeedInvalid"));
		// Percentages at either end map exactly to the bound speeds, so rounding cannot push them
		// just outside the limits; with the numbers above, 40% gives 400.
		var speed = percent == minPercent ? Math.Max(config.MinSpeed, config.StartSpeed) : percent == maxPercent ? config.MaxSpeed : config.RunSpeed * (percent / 100);
		if (!double.IsFinite(speed) || speed < config.MinSpeed || speed > config.MaxSpeed || speed < config.StartSpeed)
			throw new ArgumentException(MechanicalZControlText.T("SpeedInvalid"));
		// A JSON round trip copies every other baseline setting while replacing only the speed.
		var node = JsonSerializer.SerializeToNode(baseline)!.AsObject();
		node["SpeedMmPerSecond"] = speed / baseline.PulsesPerMm;
		var result = JsonSerializer.Deserialize<CC3DXYAxisSettings>(node)!;
		result.Validate();
		return result;
	}
}
