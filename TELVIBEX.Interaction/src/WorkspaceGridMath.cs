/*
 * Provides the numeric helpers behind a workspace grid: it guards doubles against non-finite or
 * overflowing values, sizes how far grid lines extend, snaps a 2D point to a rectangular or
 * circular grid, and steps a uniform grid size up or down. Snapping scales each grid interval by
 * the multiplier, undoes the workspace rotation, snaps in local coordinates and then reapplies the
 * rotation. On failure the snap methods report a GridSnapFailure and leave the original point as
 * the result.
 */
using Pnt = TELVIBEX.Occt.Pnt;
using Pnt2d = TELVIBEX.Occt.Pnt2d;
using GridTypes = TELVIBEX.Core.Workspace.GridTypes;

namespace TELVIBEX.Interaction;

internal static class WorkspaceGridMath
{
    /// <summary>
    /// Bounds an extent to this many scaled steps, through ExtentCap.
    /// </summary>
    internal const int MaxHalfGridLines = 2000;

    // From 2^52 on every double is an integer, so such quotients
    // must not go through round(value / step).
    private const double ExactIntegerLimit = 4_503_599_627_370_496.0;

    internal static bool Positive(double value)
        => double.IsFinite(value) && value > 0;

    internal static bool Finite(Pnt point)
        => double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z);

    internal static bool Finite(Pnt2d point)
        => double.IsFinite(point.X) && double.IsFinite(point.Y);

    /// <summary>
    /// Halving each operand first keeps the mean finite where x + y would overflow, such as two
    /// values near double.MaxValue.
    /// </summary>
    internal static double Mean(double x, double y)
        => x / 2.0 + y / 2.0;

    internal static double PositiveProduct(double x, double y)
    {
        // Any non-finite or non-positive factor yields 0 rather than a failure.
        if (!Positive(x) || !Positive(y))
            return 0d;
        // A product that would overflow saturates at double.MaxValue instead of becoming infinity.
        return x > double.MaxValue / y ? double.MaxValue : x * y;
    }

    internal static double PositiveSum(double x, double y)
        => x > double.MaxValue - y ? double.MaxValue : x + y;

    internal static bool TryScaledStep(double step, double multiplier, out double scaled)
    {
        scaled = 0d;
        // The division test rejects overflow before multiplying; a product that underflows to zero
        // still fails through the final Positive check.
        if (!Positive(step) || !Positive(multiplier) || step > double.MaxValue / multiplier)
            return false;
        scaled = step * multiplier;
        return Positive(scaled);
    }

    /// <summary>
    /// When the step cannot be scaled, the extent is left unbounded at double.MaxValue.
    /// </summary>
    internal static double ExtentCap(double step, double multiplier)
        => TryScaledStep(step, multiplier, out var scaled) ? PositiveProduct(scaled, MaxHalfGridLines) : double.MaxValue;

    internal static double NextExtent(double old, double wanted, double step, double multiplier)
    {
        var cap = ExtentCap(step, multiplier);
        // The margin is at least 500, or 30 scaled steps if that is larger.
        var margin = TryScaledStep(step, multiplier, out var scaled) ? Math.Max(500.0, PositiveProduct(scaled, 30.0)) : 500.0;
        var next = Math.Min(PositiveSum(Math.Max(0.0, wanted), margin), cap);
        // Hysteresis: the old extent is replaced only when it is invalid, above the cap, below
        // next, or more than 500 above next. With step 10 and multiplier 1, the margin is 500, so
        // a wanted value of 1000 gives next 1500. An old extent of 1800 is then kept, and an old
        // extent of 2100 becomes 1500.
        return !double.IsFinite(old) || old < 0.0 || old > cap || next > old || old - next > 500.0
            ? next
            : old;
    }

    internal static double ClampExtent(double extent, double step, double multiplier)
        => !double.IsFinite(extent) || extent < 0 ? 0 : Math.Min(extent, ExtentCap(step, multiplier));

    private static bool TrySnapCoordinate(double value, double step, out double result, out GridSnapFailure failure)
    {
        result = value;
        failure = GridSnapFailure.InvalidInput;
        if (!double.IsFinite(value) || !Positive(step))
            return false;
        var quotient = value / step;
        // At 2^52 or beyond, rounding can no longer move the quotient, so this is reported as
        // ResolutionInsufficient.
        if (!double.IsFinite(quotient) || Math.Abs(quotient) >= ExactIntegerLimit)
        {
            failure = GridSnapFailure.ResolutionInsufficient;
            return false;
        }

        // Midpoints round away from zero: a value of 15 with step 10 gives a quotient of 1.5,
        // which rounds to 2, so the result is 20.
        var snapped = Math.Round(quotient, MidpointRounding.AwayFromZero) * step;
        if (!double.IsFinite(snapped))
        {
            failure = GridSnapFailure.ResultNotRepresentable;
            return false;
        }
        result = snapped;
        failure = GridSnapFailure.None;
        return true;
    }

    internal static bool TryRotate(Pnt2d source, double radians, out Pnt2d rotated)
    {
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        rotated = new Pnt2d(source.X * cos - source.Y * sin, source.X * sin + source.Y * cos);
        return Finite(rotated);
    }

    internal static bool TrySnapPoint(Pnt2d original, double gridX, double gridY, double multiplier,
        double rotationDegrees, GridTypes type, int divisions, out Pnt2d result, out GridSnapFailure failure)
    {
        result = original;
        failure = GridSnapFailure.InvalidInput;
        if (!Finite(original) || !double.IsFinite(rotationDegrees))
            return false;

        var stepX = TryScaledStep(gridX, multiplier, out var scaledX);
        var stepY = TryScaledStep(gridY, multiplier, out var scaledY);
        if (!stepX || !stepY)
        {
            failure = GridSnapFailure.IntervalNotRepresentable;
            return false;
        }
        // Reducing modulo 360 first keeps the angle passed to sin and cos small.
        var radians = rotationDegrees % 360.0 * (Math.PI / 180.0);
        // Inverse-rotate before snapping so circular lines rotate with the workspace grid;
        // apply the same rotation afterward so snapping does not reset workspace orientation.
        if (!TryRotate(original, -radians, out var local))
        {
            failure = GridSnapFailure.ResultNotRepresentable;
            return false;
        }
        Pnt2d snapped;
        // The radius snaps to the mean of the two scaled steps, and the angle snaps to multiples
        // of pi/divisions, so divisions of 4 gives rays every 45 degrees.
        if (type == GridTypes.Circles)
        {
            // Non-positive divisions fail with InvalidInput still set.
            if (divisions <= 0)
                return false;
            // The origin is already on every circle grid and has no defined angle, so it is
            // returned unchanged.
            if (local.X == 0d && local.Y == 0d)
            {
                failure = GridSnapFailure.None;
                return true;
            }
            // Divide by the dominant coordinate instead of squaring a possibly
            // tiny or huge local coordinate, then restore the exact hypotenuse.
            var dominant = Math.Max(Math.Abs(local.X), Math.Abs(local.Y));
            var minor = Math.Min(Math.Abs(local.X), Math.Abs(local.Y));
            var ratio = minor / dominant;
            var exactRadius = dominant * Math.Sqrt(1d + ratio * ratio);
            if (!double.IsFinite(exactRadius))
            {
                failure = GridSnapFailure.ResultNotRepresentable;
                return false;
            }
            if (!TrySnapCoordinate(exactRadius, Mean(scaledX, scaledY), out var radius, out failure))
                return false;
            var segment = Math.PI / divisions;
            var ray = Math.Round(Math.Atan2(local.Y, local.X) / segment, MidpointRounding.AwayFromZero);
            var angle = segment * ray;
            snapped = new Pnt2d(radius * Math.Cos(angle), radius * Math.Sin(angle));
        }
        else
        {
            if (!TrySnapCoordinate(local.X, scaledX, out var x, out failure) ||
                !TrySnapCoordinate(local.Y, scaledY, out var y, out failure))
                return false;
            snapped = new Pnt2d(x, y);
        }

        if (!Finite(snapped) || !TryRotate(snapped, radians, out var screen))
        {
            failure = GridSnapFailure.ResultNotRepresentable;
            return false;
        }
        // When snapping moved nothing, the original is returned, so the rotate round trip cannot
        // add rounding drift.
        result = snapped.X == local.X && snapped.Y == local.Y ? original : screen;
        failure = GridSnapFailure.None;
        return true;
    }

    internal static bool TryNextUniformStep(double current, int direction, out double next)
    {
        next = current;
        if (!Positive(current) || direction == 0)
            return false;

        // Candidates are 1, 2, 2.5 and 5 times powers of ten from one decade below to one above
        // the current magnitude, and the magnitude is never below -3. For example, 2.5 steps up to
        // 5 and down to 2, and 5 steps up to 10.
        var magnitude = Math.Max(-3, (int)Math.Floor(Math.Log10(current)));
        var result = direction > 0 ? double.PositiveInfinity : 0d;
        foreach (var exponent in new[] { magnitude - 1, magnitude, magnitude + 1 })
        {
            // The exponent limits keep Math.Pow within double range; an overflowing candidate such
            // as 5e308 is dropped by the Positive check.
            if (exponent < -3 || exponent > 308) continue;
            var scale = Math.Pow(10d, exponent);
            foreach (var mantissa in new[] { 1d, 2d, 2.5, 5d })
            {
                var candidate = Math.Round(mantissa * scale, 3);
                if (!Positive(candidate))
                    continue;
                if (direction > 0 && candidate > current && candidate < result) result = candidate;
                if (direction < 0 && candidate < current && candidate > result) result = candidate;
            }
        }
        // The result is still infinity or zero when no candidate lies beyond current in the
        // requested direction.
        if (!Positive(result)) return false;
        next = result;
        return true;
    }
}
