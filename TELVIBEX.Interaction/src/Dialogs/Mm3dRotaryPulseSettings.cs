using System;
using System.Globalization;
using System.IO;

namespace TELVIBEX.Interaction.Dialogs;

/// <summary>
/// The numeric rotary pulse settings read from an MM3D config.ini (key=value lines, [SECTION]
/// headers, ';' or '#' comments). Only PulsesPerDegree and PulsesPerRevolution are read, in any
/// section; any manual equation scale in the file is not read. One key is enough: the other is
/// derived (per revolution = per degree × 360). When both are given they must agree.
/// </summary>
internal sealed class Mm3dRotaryPulseSettings
{
    private Mm3dRotaryPulseSettings(double pulsesPerWorkpieceRevolution)
    {
        PulsesPerWorkpieceRevolution = pulsesPerWorkpieceRevolution;
    }

    /// <summary>Pulses per load (workpiece) revolution.</summary>
    public double PulsesPerWorkpieceRevolution { get; }

    public double PulsesPerDegree => PulsesPerWorkpieceRevolution / 360.0;

    /// <summary>
    /// False with a warning when neither key is present, a value is not a positive finite
    /// invariant-culture number, or the two keys disagree.
    /// </summary>
    public static bool TryParse(string text, out Mm3dRotaryPulseSettings settings, out string warning)
    {
        settings = null;
        warning = string.Empty;
        double? perDegree = null, perRevolution = null;
        using (var reader = new StringReader(text ?? string.Empty))
            for (string line; (line = reader.ReadLine()) != null;)
            {
                line = line.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[') continue;
                int separator = line.IndexOf('=');
                if (separator <= 0) continue;
                string key = line[..separator].Trim();
                bool isDegree = key.Equals("PulsesPerDegree", StringComparison.OrdinalIgnoreCase);
                if (!isDegree && !key.Equals("PulsesPerRevolution", StringComparison.OrdinalIgnoreCase)) continue;
                if (!double.TryParse(line[(separator + 1)..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture,
                        out double value) || !double.IsFinite(value) || value <= 0)
                {
                    warning = $"MM3D {key} must be a positive number.";
                    return false;
                }
                if (isDegree) perDegree = value; else perRevolution = value;
            }

        if (perDegree is null && perRevolution is null)
        {
            warning = "MM3D config has no PulsesPerDegree or PulsesPerRevolution.";
            return false;
        }
        double revolution = perRevolution ?? perDegree.Value * 360.0;
        if (perDegree is { } degree && Math.Abs(degree * 360.0 - revolution) > 1e-6 * revolution)
        {
            warning = "MM3D PulsesPerDegree and PulsesPerRevolution disagree.";
            return false;
        }
        settings = new Mm3dRotaryPulseSettings(revolution);
        return true;
    }
}
