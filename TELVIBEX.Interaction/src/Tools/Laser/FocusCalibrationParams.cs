using System.Collections.ObjectModel;

namespace TELVIBEX.Interaction.Tools.Laser;

/// <summary>
/// The focus calibration of a profile: the measured focus points, the quadratic fit E = A·Z² + B·Z + C
/// through them, the XZ/YZ factors and the STF/CFG files they came from.
/// </summary>
public sealed class FocusCalibrationParams
{
    public ObservableCollection<FocusPoint> Points { get; set; } = new();
    public bool IsCalibrated { get; set; }
    public double CoeffA { get; set; }
    public double CoeffB { get; set; }
    public double CoeffC { get; set; }
    public double XZFactor { get; set; }
    public double YZFactor { get; set; }
    public string? StfSourcePath { get; set; }
    public string? StfSourceSha256 { get; set; }
    public string? FocusConfigSourcePath { get; set; }
    public string? FocusConfigSourceSha256 { get; set; }
}
