namespace TELVIBEX.Common;

public static class Maths
{
    /// <summary>
    /// Snaps the value to the nearest multiple of the step, halves rounding away from zero: with
    /// step 0.5, 1.26 gives 1.5 and -0.25 gives -0.5. A step that is zero, negative or not finite
    /// leaves the value unchanged, so a disabled grid does not snap.
    /// </summary>
    public static double RoundToNearest(double value, double step)
    {
        if (!(step > 0) || double.IsInfinity(step))
            return value;
        return Math.Round(value / step, MidpointRounding.AwayFromZero) * step;
    }

    public static double DegreesToRadians(double degrees) => degrees * Math.PI / 180.0;
}
