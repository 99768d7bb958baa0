/*
 * Defines the records for a photo-based grid measurement: settings with corner points, per-point
 * samples in pixels and millimetres, and an immutable result holding an image hash and a maximum
 * residual.
 */
namespace TELVIBEX.Core.Laser.Calibration;

public readonly record struct GridPhotoPoint(double X, double Y);

public sealed record GridPhotoSettings(
    int GridSize,
    double ReferenceWidthMm,
    double ReferenceHeightMm,
    GridPhotoPoint[] ReferenceCorners,
    GridPhotoPoint[] GridCorners,
    bool BrightMarks = true,
    int Contrast = 8);

public sealed record GridPhotoSample(
    int Index,
    double PixelX,
    double PixelY,
    double MeasuredXmm,
    double MeasuredYmm);

public sealed class GridPhotoMeasurement
{
    internal GridPhotoMeasurement(
        GridPhotoSettings settings,
        string hash,
        GridPhotoSample[] samples,
        double residual)
    {
        // Cloning the corner arrays keeps later edits to the caller's arrays out of Settings.
        Settings = settings with
        {
            ReferenceCorners = (GridPhotoPoint[])settings.ReferenceCorners.Clone(),
            GridCorners = (GridPhotoPoint[])settings.GridCorners.Clone()
        };
        ImageSha256 = hash;
        // Wraps the samples array without copying it, so changes to that array remain visible.
        Samples = Array.AsReadOnly(samples);
        MaximumIndexResidual = residual;
    }

    public GridPhotoSettings Settings { get; }
    public string ImageSha256 { get; }
    public IReadOnlyList<GridPhotoSample> Samples { get; }
    public double MaximumIndexResidual { get; }

    /// <summary>
    /// Always false.
    /// </summary>
    public bool HasPhysicalValidation => false;
}
