/*
 * Holds one focus measurement on a ring-and-direction sampling pattern: its grid and millimetre
 * positions, its radius and its focus value.
 */
namespace TELVIBEX.Core.Laser.Calibration;

public sealed class Mm3dDirectionalFocusSample
{
    public int Index { get; set; }
    public int RingIndex { get; set; }
    public int DirectionIndex { get; set; }
    public double AngleDegrees { get; set; }
    public double GridRadius { get; set; }
    public double GridX { get; set; }
    public double GridY { get; set; }
    public double Xmm { get; set; }
    public double Ymm { get; set; }
    public double RadiusMm { get; set; }
    public double FocusS { get; set; }
}
