namespace TELVIBEX.Interaction.Tools.Laser;

/// <summary>
/// One focus sample: the height Z and the focus value E measured there, with the field scales and
/// offsets of that height. One point of a calibration is its reference.
/// </summary>
public sealed class FocusPoint
{
    public double Z { get; set; }
    public double E { get; set; }
    public bool IsReference { get; set; }
    public double ScaleXPositive { get; set; } = 1.0;
    public double ScaleXNegative { get; set; } = 1.0;
    public double ScaleYPositive { get; set; } = 1.0;
    public double ScaleYNegative { get; set; } = 1.0;
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
}
