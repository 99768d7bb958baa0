/*
 * Holds fit results and SHA-256 and path references for a visual distortion correction as
 * read-only values set once by an internal constructor. Field size and ring count are fixed at 300
 * and 14. Both validation flags always report false, whatever data is stored.
 */
namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>Explicit manifest metadata; parsing grants no output authority.</summary>
public sealed class Mm3dVisualCorrectionCandidate {
    internal Mm3dVisualCorrectionCandidate(double distortionX, double distortionXN, double trapezoidX, string reportPath, string reportSha256,
        string photoSha256, string baselineLensSha256, string sourceScxSha256, int acceptedPointCount, double fitRmsPixels, double fitP95Pixels) {
        DistortionX = distortionX; DistortionXN = distortionXN; TrapezoidX = trapezoidX; ReportPath = reportPath; ReportSha256 = reportSha256;
        PhotoSha256 = photoSha256; BaselineLensSha256 = baselineLensSha256; SourceScxSha256 = sourceScxSha256;
        AcceptedPointCount = acceptedPointCount; FitRmsPixels = fitRmsPixels; FitP95Pixels = fitP95Pixels;
    }
    public double DistortionX { get; }
    public double DistortionXN { get; }
    public double TrapezoidX { get; }
    public int FieldSizeMm => 300;
    public int RingCount => 14;
    public string ReportPath { get; }
    public string ReportSha256 { get; }
    public string PhotoSha256 { get; }
    public string BaselineLensSha256 { get; }
    public string SourceScxSha256 { get; }
    public int AcceptedPointCount { get; }
    public double FitRmsPixels { get; }
    public double FitP95Pixels { get; }
    /// <summary>
    /// Always false: nothing stored here records physical or absolute-scale validation, so callers
    /// cannot treat this as validated.
    /// </summary>
    public bool HasPhysicalValidation => false;
    public bool HasAbsoluteScaleValidation => false;
}
