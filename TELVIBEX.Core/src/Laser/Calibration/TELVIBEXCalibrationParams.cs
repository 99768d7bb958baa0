/*
 * Holds one set of calibration settings: field offset, rotation about a centre, axis inversion and
 * swap, work size, per-axis scale and distortion factors, and optional correction tables and a
 * grid. Validate gathers every localized error instead of stopping at the first, and Clone gives a
 * copy whose scalar settings can change independently.
 */
namespace TELVIBEX.Core.Laser.Calibration;

public sealed class TELVIBEXCalibrationParams
{
    /// <summary>
    /// Scale defaults to 100, and Validate accepts values from 1 to 1000 inclusive.
    /// </summary>
    public const double MinScalePercent = 1.0;
    public const double MaxScalePercent = 1000.0;
    /// <summary>
    /// This inclusive range is shared by BucketX/Y, PrrlX/Y and TrapeX/Y, whose defaults of 1.0 sit
    /// inside it.
    /// </summary>
    public const double MinDistortion = 0.5;
    public const double MaxDistortion = 1.5;
    public const double BucketOffsetClampMin = -0.5;
    public const double BucketOffsetClampMax = 0.5;
    /// <summary>
    /// This is the inclusive range for BucketR4X and BucketR4Y, whose default of 0 lies inside it.
    /// </summary>
    public const double BucketR4ClampMin = -0.1;
    public const double BucketR4ClampMax = 0.1;

    public double FieldOffsetXMm { get; set; }
    public double FieldOffsetYMm { get; set; }
    public double RotationDeg { get; set; }
    public double RotationCenterXMm { get; set; }
    public double RotationCenterYMm { get; set; }
    public bool InvertX { get; set; }
    public bool InvertY { get; set; }
    public bool SwapXY { get; set; }

    public double WorkSizeMm { get; set; } = 120.0;
    public double ScaleXPercent { get; set; } = 100.0;
    public double ScaleYPercent { get; set; } = 100.0;
    public double BucketX { get; set; } = 1.0;
    public double BucketY { get; set; } = 1.0;
    public double PrrlX { get; set; } = 1.0;
    public double PrrlY { get; set; } = 1.0;
    public double TrapeX { get; set; } = 1.0;
    public double TrapeY { get; set; } = 1.0;
    public double BucketR4X { get; set; }
    public double BucketR4Y { get; set; }

    public bool UseCorrectionTable { get; set; }
    public double[]? XA { get; set; }
    public double[]? XR { get; set; }
    public double[]? YA { get; set; }
    public double[]? YR { get; set; }

    public bool UseMm3dCorGrid { get; set; }
    public Mm3dCorGrid? Mm3dCorGrid { get; set; }

    /// <summary>
    /// Returns true only when no error was added; only the numeric scalar properties are checked,
    /// so the booleans, XA, XR, YA, YR and Mm3dCorGrid are not examined here.
    /// </summary>
    public bool Validate(out List<string> errors)
    {
        errors = new List<string>();

        // The positivity test runs only for a finite value, so NaN yields one not-finite error
        // rather than two, while 0 or a negative size yields the positivity error.
        if (CheckFinite(nameof(WorkSizeMm), WorkSizeMm, errors))
        {
            if (WorkSizeMm <= 0.0)
            {
                errors.Add(TELVIBEX.Resources.Localization.Tr.F("Calibration_WorkSizePositive", WorkSizeMm));
            }
        }

        CheckFinite(nameof(FieldOffsetXMm), FieldOffsetXMm, errors);
        CheckFinite(nameof(FieldOffsetYMm), FieldOffsetYMm, errors);
        CheckFinite(nameof(RotationDeg), RotationDeg, errors);
        CheckFinite(nameof(RotationCenterXMm), RotationCenterXMm, errors);
        CheckFinite(nameof(RotationCenterYMm), RotationCenterYMm, errors);

        Check(nameof(ScaleXPercent), ScaleXPercent, MinScalePercent, MaxScalePercent, errors);
        Check(nameof(ScaleYPercent), ScaleYPercent, MinScalePercent, MaxScalePercent, errors);
        Check(nameof(BucketX), BucketX, MinDistortion, MaxDistortion, errors);
        Check(nameof(BucketY), BucketY, MinDistortion, MaxDistortion, errors);
        Check(nameof(PrrlX), PrrlX, MinDistortion, MaxDistortion, errors);
        Check(nameof(PrrlY), PrrlY, MinDistortion, MaxDistortion, errors);
        Check(nameof(TrapeX), TrapeX, MinDistortion, MaxDistortion, errors);
        Check(nameof(TrapeY), TrapeY, MinDistortion, MaxDistortion, errors);
        Check(nameof(BucketR4X), BucketR4X, BucketR4ClampMin, BucketR4ClampMax, errors);
        Check(nameof(BucketR4Y), BucketR4Y, BucketR4ClampMin, BucketR4ClampMax, errors);

        return errors.Count == 0;
    }

    /// <summary>
    /// A non-finite value produces only the not-finite error; otherwise the bounds are inclusive,
    /// so ScaleXPercent 0.5 fails against 1..1000 while 1.0 passes.
    /// </summary>
    private static void Check(string name, double v, double lo, double hi, List<string> errors)
    {
        if (!CheckFinite(name, v, errors))
        {
            return;
        }
        if (v < lo || v > hi)
        {
            errors.Add(TELVIBEX.Resources.Localization.Tr.F("Calibration_OutOfRange", name, v, lo, hi));
        }
    }

    /// <summary>
    /// Appends a localized error and returns false for NaN or either infinity, which lets callers
    /// skip further tests on that value.
    /// </summary>
    private static bool CheckFinite(string name, double value, List<string> errors)
    {
        if (double.IsFinite(value))
        {
            return true;
        }

        errors.Add(TELVIBEX.Resources.Localization.Tr.F("Calibration_NotFinite", name, value));
        return false;
    }

    /// <summary>
    /// MemberwiseClone makes a shallow copy, so the correction arrays and Mm3dCorGrid are shared
    /// with the copy and editing their contents affects both.
    /// </summary>
    public TELVIBEXCalibrationParams Clone() => (TELVIBEXCalibrationParams)MemberwiseClone();
}
