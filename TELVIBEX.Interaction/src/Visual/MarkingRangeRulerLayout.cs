/*
 * Builds ruler ticks for a numeric range. ChooseSteps picks major and minor step sizes from the
 * span and its on-screen length, and Create feeds those steps into a walk over minor-step
 * multiples. For a proper range, Create places the interior ticks between endpoint ticks at
 * minimum and maximum and returns at most MaximumTicks entries. Non-finite input gives default
 * steps or an empty list.
 */
using System;
using System.Collections.Generic;

namespace TELVIBEX.Interaction.Visual;

internal static class MarkingRangeRulerLayout
{
    internal const int MaximumTicks = 40;
    internal const int MaximumLabels = 9;

    internal static Steps ChooseSteps(double minimum, double maximum, double projectedLengthDip)
    {
        double span = maximum - minimum;
        if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || !double.IsFinite(span) || span <= 0.0)
            return default;
        double projected = double.IsFinite(projectedLengthDip) ? Math.Max(0.0, projectedLengthDip) : 0.0;
        // Aims for about one major step per 72 units of length, between 1 and 6 steps.
        double targetCount = Math.Clamp(Math.Floor(projected / 72.0), 1.0, 6.0);
        double raw = span / targetCount;
        double magnitude = Math.Pow(10.0, Math.Floor(Math.Log10(raw)));
        if (!double.IsFinite(magnitude) || magnitude <= 0.0) return default;
        double normalized = raw / magnitude;
        // Rounds the raw step up to 1, 2, 5 or 10 times a power of ten; for example, span 100 over
        // 300 units gives 4 steps, raw 25, normalized 2.5, so major is 50 and minor is 10.
        double factor = normalized <= 1.0 ? 1.0 : normalized <= 2.0 ? 2.0 : normalized <= 5.0 ? 5.0 : 10.0;
        double major = factor * magnitude;
        double minor = major / 5.0;
        // Drops the minor subdivision when minor ticks would sit under 7 units apart.
        if (minor <= 0.0 || projected * (minor / span) < 7.0) minor = major;
        return !double.IsFinite(major) || major <= 0.0 ? default : new Steps(major, minor);
    }

    internal static IReadOnlyList<Tick> Create(double minimum, double maximum, Steps steps)
    {
        var ticks = new List<Tick>();
        if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || minimum > maximum) return ticks;
        ticks.Add(new(minimum, true, true));
        if (minimum == maximum) return ticks;
        double span = maximum - minimum;
        if (double.IsFinite(span) && steps.Minor > 0.0 && double.IsFinite(steps.Minor) &&
            steps.Major >= steps.Minor && double.IsFinite(steps.Major))
        {
            double first = Math.Ceiling(minimum / steps.Minor);
            double epsilon = Math.Max(double.Epsilon, span * 1e-10);
            // Stops at MaximumTicks - 2 interior ticks, which leaves room for the two endpoints.
            for (int i = 0; i < MaximumTicks - 2; i++)
            {
                double value = (first + i) * steps.Minor;
                if (!double.IsFinite(value) || value >= maximum - epsilon) break;
                if (value <= minimum + epsilon) continue;
                // Skips values that do not increase, so ticks stay strictly ascending.
                if (value <= ticks[^1].Value) continue;
                // Snaps rounding residue near zero to exactly zero.
                if (minimum <= 0.0 && maximum >= 0.0 && Math.Abs(value) < epsilon) value = 0.0;
                double multiple = value / steps.Major;
                // A tick is major when it lands within 1e-8 of a whole multiple of Major.
                bool major = Math.Abs(multiple - Math.Round(multiple)) < 1e-8;
                ticks.Add(new(value, major, false));
            }
        }
        ticks.Add(new(maximum, true, true));
        return ticks;
    }

    internal readonly record struct Steps(double Major, double Minor);
    internal readonly record struct Tick(double Value, bool IsMajor, bool IsEndpoint);
}
