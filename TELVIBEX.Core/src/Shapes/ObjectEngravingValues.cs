/*
 * Holds per-object engraving process values, and Read copies them out of an EngravingConfig:
 * positional values go through the constructor and delays go through init setters.
 */
using System.Text.Json.Serialization;

namespace TELVIBEX.Core.Shapes;

public record struct ObjectEngravingValues(
    double Speed,
    double Power,
    double Frequency,
    int PulseWidth,
    int Passes,
    int CarvingsPasses,
    double PointTime,
    bool Outline,
    bool Fill,
    bool FillFirst,
    ObjectProcessField Overrides
)
{
    /// <summary>
    /// Delay and jump values default to zero when an initializer leaves them out.
    /// </summary>
    public double StartDelay { get; init; } = 0.0;

    public double EndDelay { get; init; } = 0.0;

    public double HatchDelay { get; init; } = 0.0;

    public double JumpSpeed { get; init; } = 0.0;

    public double JumpDelay { get; init; } = 0.0;

    public double PolyDelay { get; init; } = 0.0;

    /// <summary>Which fill slots (first, second, third) a program stage fills with.</summary>
    public bool Slot1Fill { get; set; }

    /// <summary>
    /// Unlike the init-only values, the slot flags can be changed after construction.
    /// </summary>
    public bool Slot2Fill { get; set; }

    public bool Slot3Fill { get; set; }

    /// <summary>
    /// A null value is left out of the serialized JSON, so an unset pulse width writes no property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MopaPrrPulseWidthUs { get; init; }

    /// <summary>
    /// The slot fill flags and MopaPrrPulseWidthUs are not read from the config, so the result has
    /// them as false and null.
    /// </summary>
    public static ObjectEngravingValues Read(EngravingConfig value) =>
        new(
            Speed: value.Speed,
            Power: value.Power,
            Frequency: value.Frequency,
            PulseWidth: value.PulseWidth,
            Passes: value.Passes,
            CarvingsPasses: value.CarvingsPasses,
            PointTime: value.PointTime,
            Outline: value.IsOutlineEnabled,
            Fill: value.IsFillEnabled,
            FillFirst: value.FillBeforeOutline,
            Overrides: value.ObjectProcessOverrides
        )
        {
            StartDelay = value.StartDelay,
            EndDelay = value.EndDelay,
            HatchDelay = value.HatchDelay,
            JumpSpeed = value.JumpSpeed,
            JumpDelay = value.JumpDelay,
            PolyDelay = value.PolyDelay,
        };
}
