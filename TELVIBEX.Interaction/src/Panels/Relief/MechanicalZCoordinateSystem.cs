using System.IO;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// The pulse scale and direction of a mechanical Z axis. A program zero stored for one coordinate
/// system does not apply to another, so profiles and references compare it by value.
/// </summary>
public sealed record MechanicalZCoordinateSystem
{
    public double PulsesPerMm { get; init; }
    public bool Reverse { get; init; }

    /// <summary>10000 pulses per revolution, 5 mm per revolution and compensation 1.0 give 2000 pulses per mm.</summary>
    public static MechanicalZCoordinateSystem From(ExtensionAxisConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        return new MechanicalZCoordinateSystem
        {
            PulsesPerMm = config.LengthPerRevolution > 0
                ? config.PulsesPerRevolution * config.ScaleCompensation / config.LengthPerRevolution
                : double.NaN,
            Reverse = config.InvertDirection
        };
    }

    public void Validate()
    {
        if (!double.IsFinite(PulsesPerMm) || PulsesPerMm <= 0)
            throw new InvalidDataException(AxisSettingsText.T("ZMotionParametersInvalid"));
    }
}
