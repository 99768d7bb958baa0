namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>
/// Converts between MM3D's original position-focus command-check height and TELVIBEX's
/// SOLROVIA layer offset. Unbound sessions use MM3D's factory-normal 244 mm position; a
/// configured distance remains authoritative when supplied.
/// </summary>
public static class Mm3dWorkpieceHeight
{
    public const double NativeDefaultDistanceMm = 244d;

    public static double ResolveReference(double? configuredDistanceMm)
    {
        // A missing configuration falls back to the 244 mm default. A supplied value is never
        // replaced by the default.
        if (configuredDistanceMm is null) return NativeDefaultDistanceMm;
        // NaN, infinities, zero and negative distances throw instead of silently falling back.
        if (!double.IsFinite(configuredDistanceMm.Value) || configuredDistanceMm.Value <= 0d)
            throw new ArgumentOutOfRangeException(nameof(configuredDistanceMm));
        return configuredDistanceMm.Value;
    }

    /// <summary>MM3D native focus command position → TELVIBEX relative Z mm.</summary>
    public static double ToRelativeZ(double referenceMm, double workDistanceMm)
        => Difference(referenceMm, workDistanceMm);

    /// <summary>TELVIBEX relative Z mm → location on MM3D's native focus-position axis.</summary>
    public static double ToWorkDistance(double referenceMm, double relativeZMm)
        => Difference(referenceMm, relativeZMm);

    /// <summary>
    /// Red-light scale factor: current optical distance /
    /// distance from current focus lens back to the object.
    /// </summary>
    public static double RedLightScale(double? workingDistanceMm, double heightMm)
    {
        double referenceMm = ResolveReference(workingDistanceMm);
        double objectDistanceMm = referenceMm - heightMm;
        // A height at or above the reference leaves no positive object distance, so the scale
        // falls back to 1. With reference 244 and height 44, the scale is 244 / 200 = 1.22.
        if (!double.IsFinite(objectDistanceMm) || objectDistanceMm <= 0d) return 1d;
        return referenceMm / objectDistanceMm;
    }

    private static double Difference(double referenceMm, double value)
    {
        // This call validates the reference and discards the result, so a null-free reference
        // still has to be finite and positive.
        ResolveReference(referenceMm);
        // Both conversions use reference − value, so each is its own inverse. With reference 244,
        // a work distance of 230 gives Z 14, and Z 14 gives back 230.
        double result = referenceMm - value;
        if (!double.IsFinite(value) || !double.IsFinite(result))
            throw new ArgumentOutOfRangeException(nameof(value));
        return result;
    }
}
