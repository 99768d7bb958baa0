using System.Globalization;

namespace TELVIBEX.Common;

/// <summary>
/// Angle conversion, tolerant comparison and formatting for doubles. Callers use these both as
/// extensions (<c>angle.ToRad()</c>) and statically (<c>DoubleExtensions.ToRad(angle)</c>).
/// </summary>
public static class DoubleExtensions
{
    public static double ToRad(this double degrees) => degrees * Math.PI / 180.0;

    public static double ToDeg(this double radians) => radians * 180.0 / Math.PI;

    public static double Abs(this double value) => Math.Abs(value);

    /// <summary>
    /// True when the two values differ by no more than the tolerance (inclusive).
    /// </summary>
    public static bool IsEqual(this double value, double other, double tolerance) =>
        Math.Abs(value - other) <= tolerance;

    /// <summary>
    /// Limits the value to min..max; a NaN value stays NaN.
    /// </summary>
    public static double Clamp(this double value, double min, double max) =>
        value < min ? min : value > max ? max : value;

    public static string ToInvariantString(this double value, string format) =>
        value.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Snaps the value to the nearest multiple of the step (see <see cref="Maths.RoundToNearest"/>).
    /// </summary>
    public static double RoundToNearest(this double value, double step) =>
        Maths.RoundToNearest(value, step);

    /// <summary>
    /// Rounds a length to the thousandth of a millimetre, the finest size the drawing tools set.
    /// </summary>
    public static double Round(this double value) => Math.Round(value, 3);

    /// <summary>
    /// True when the two values differ by no more than 1e-9.
    /// </summary>
    public static bool IsEqual(this double value, double other) => IsEqual(value, other, 1e-9);
}
