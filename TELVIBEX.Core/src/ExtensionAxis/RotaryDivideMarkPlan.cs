using System;
using System.Collections.Generic;
using System.Linq;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// Immutable arc-length division plan built from a snapshot of the source
/// span and the rotary axis parameters.
/// </summary>
public sealed class RotaryDividePlan
{
    internal RotaryDividePlan(
        double sourceMin,
        double sourceMax,
        double requestedPitchMm,
        double pitchMm,
        long pitchPulses,
        double mmPerPulse,
        double effectivePulsesPerRevolution,
        IReadOnlyList<double> bounds,
        IReadOnlyList<double> divideLines,
        IReadOnlyList<RotaryTextSplitter.SplitBand> bands)
    {
        SourceMin = sourceMin;
        SourceMax = sourceMax;
        RequestedPitchMm = requestedPitchMm;
        PitchMm = pitchMm;
        PitchPulses = pitchPulses;
        MmPerPulse = mmPerPulse;
        EffectivePulsesPerRevolution = effectivePulsesPerRevolution;
        Bounds = bounds;
        DivideLines = divideLines;
        Bands = bands;
    }

    /// <summary>Exact raw text min/max captured for this plan.</summary>
    public double SourceMin { get; }
    public double SourceMax { get; }
    public double SourceWidthMm => SourceMax - SourceMin;
    public double RequestedPitchMm { get; }
    public double PitchMm { get; }
    /// <summary>Integer command-reference pulses; zero when no rotary axis applies.</summary>
    public long PitchPulses { get; }
    /// <summary>Exact theoretical command-reference pulse width, when valid.</summary>
    public double MmPerPulse { get; }
    public double EffectivePulsesPerRevolution { get; }
    /// <summary>N+1 boundaries: min + k × pitch.</summary>
    public IReadOnlyList<double> Bounds { get; }
    /// <summary>Interior boundaries where divide engraving draws visible lines.</summary>
    public IReadOnlyList<double> DivideLines { get; }
    internal IReadOnlyList<RotaryTextSplitter.SplitBand> Bands { get; }
    public int SegmentCount => Bands.Count;
    /// <summary>
    /// N bands need N − 1 moves between them. No bands give zero.
    /// </summary>
    public int RotationCount => Math.Max(0, SegmentCount - 1);

    /// <summary>
    /// Theoretical surface arc-length travel. X is arc length, so the nominal
    /// angle is (N - 1) × pitch / circumference; backlash is added
    /// independently during decomposition.
    /// </summary>
    public double TotalNominalRotationDegrees { get; internal set; }
}

public static class RotaryDividePlanner
{
    public const double MinimumSplitSizeMm = 0.1;
    public const int MaximumSegmentCount = 20000;

    public static bool TryCreate(double sourceMin, double sourceMax,
        double requestedPitchMm, ExtensionAxisConfig? config, out RotaryDividePlan? plan)
    {
        plan = null;
        // Rejects non-finite input, an empty or inverted span, and pitches under 0.1 mm.
        if (!double.IsFinite(sourceMin) || !double.IsFinite(sourceMax)
            || sourceMax <= sourceMin || !double.IsFinite(requestedPitchMm)
            || requestedPitchMm < RotaryDividePlanner.MinimumSplitSizeMm)
            return false;

        // Quantize the pitch to whole command pulses of the rotary axis;
        // scale compensation participates directly.
        double pitch = requestedPitchMm;
        long pitchPulses = 0L;
        double mmPerPulse = 0.0;
        double effectivePulsesPerRevolution = 0.0;
        // Without a usable rotary configuration the pitch stays as requested and PitchPulses stays
        // 0.
        if (config != null && config.IsRotaryAxis && config.WorkDiameter > 1e-9)
        {
            double pulsesPerRev = config.PulsesPerRevolution > 0 ? config.PulsesPerRevolution : 3200;
            double ratio = config.ReductionRatio > 1e-9 ? config.ReductionRatio : 1.0;
            double scale = config.ScaleCompensation > 1e-9 ? config.ScaleCompensation : 1.0;
            effectivePulsesPerRevolution = pulsesPerRev * ratio * scale;
            double circumference = Math.PI * config.WorkDiameter;
            if (effectivePulsesPerRevolution > 1e-9 && circumference > 1e-9)
            {
                // Example: diameter 40 and 3200 effective pulses give 0.0392699 mm per pulse. A 10
                // mm request rounds from 254.65 to 255 pulses, so the pitch becomes 10.01383 mm.
                mmPerPulse = circumference / effectivePulsesPerRevolution;
                // At least one pulse, so a request below one pulse width never yields a zero
                // pitch.
                pitchPulses = Math.Max(1L,
                    (long)Math.Round(requestedPitchMm / mmPerPulse, MidpointRounding.AwayFromZero));
                pitch = pitchPulses * mmPerPulse;
            }
        }
        if (!double.IsFinite(pitch) || pitch <= 1e-9)
            return false;

        double sourceWidth = sourceMax - sourceMin;
        // The 1e-9 keeps a width that is an exact multiple of the pitch from gaining an empty
        // extra band. Example: 25 mm at 10.01383 mm gives 2.497, so 3 segments.
        int segments = Math.Max(1, (int)Math.Ceiling(sourceWidth / pitch - 1e-9));
        if (segments > RotaryDividePlanner.MaximumSegmentCount)
            return false;

        var bounds = new List<double>(segments + 1);
        var divideLines = new List<double>(Math.Max(0, segments - 1));
        for (int k = 0; k <= segments; k++)
        {
            double bound = sourceMin + k * pitch;
            bounds.Add(bound);
            // Only interior bounds lying before the source maximum become visible lines. The outer
            // bounds and any bound in the overrun are excluded.
            if (k > 0 && k < segments && bound < sourceMax - 1e-9)
                divideLines.Add(bound);
        }

        // Step by k × pitch from the exact source minimum.
        var bands = new List<RotaryTextSplitter.SplitBand>(segments);
        for (int k = 0; k < segments; k++)
        {
            double min = sourceMin + k * pitch;
            double max = min + pitch;
            bands.Add(new RotaryTextSplitter.SplitBand
            {
                WindowMin = min, WindowMax = max,
                ClipMin = min, ClipMax = max
            });
        }

        var created = new RotaryDividePlan(
            sourceMin, sourceMax, requestedPitchMm, pitch, pitchPulses, mmPerPulse,
            effectivePulsesPerRevolution, bounds, divideLines, bands);
        // Example: 3 segments at 10.01383 mm on diameter 40 give 2 × 255 / 3200 × 360 = 57.375°.
        // This is computed whenever a diameter is set, even when IsRotaryAxis is false.
        if (config != null && config.WorkDiameter > 1e-9)
            created.TotalNominalRotationDegrees = created.RotationCount * pitch
                / (Math.PI * config.WorkDiameter) * 360.0;
        plan = created;
        return true;
    }
}
