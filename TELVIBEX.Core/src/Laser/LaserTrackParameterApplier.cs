/*
 * Copies resolved material timing onto compiled laser tracks. ApplyForShape first makes sure
 * process snapshots are captured, then resolves base parameters for a fiber laser. The global
 * fallback is used only when there is neither an explicit snapshot nor any track with a captured
 * one. Each distinct per-track snapshot is layered over the base once and cached with its pass
 * count. Suppressed tracks get zero passes. Turn compensation comes from the pen, else from the
 * shape's engraving config, else from defaults. Non-finite delays become zero before they are
 * written to a track.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Laser;

/// <summary>
/// Applies a resolved material parameter set to compiled laser tracks.
///
/// Delay values are taken as microseconds from <see cref="ObjectProcessParameters"/>:
///   - JumpDelay     - travel (rapid) delay.
///   - MarkDelay     - pre-mark wait, taken from the hatch delay.
///   - PolyDelay     - delay inside polyline execution.
///   - LaserOffDelay - post-mark wait, taken from the end delay.
/// </summary>
public static class LaserTrackParameterApplier
{
    public static void Apply(
        IReadOnlyList<LaserTrack> tracks,
        Body? firstBody,
        PenConfig? pen,
        ObjectProcessSnapshot? processSnapshot = null)
    {
        // Only the first body's shape is used; a null body passes a null shape, so the pen and
        // snapshots supply the parameters alone.
        ApplyForShape(tracks, firstBody?.Shape, pen, processSnapshot);
    }

    /// <summary>
    /// Applies material timing to tracks compiled from one source graphic. The pen's
    /// turn-compensation settings take precedence; otherwise the graphic's own
    /// EngravingConfig supplies them when present.
    /// </summary>
    public static void ApplyForShape(
        IReadOnlyList<LaserTrack> tracks,
        Shape? sourceShape,
        PenConfig? pen,
        ObjectProcessSnapshot? processSnapshot = null)
    {
        if (tracks == null || tracks.Count == 0)
            return;

        ObjectProcessSnapshot.EnsureCaptured(sourceShape, tracks, processSnapshot);
        // This scan runs only without an explicit snapshot, and it stops at the first track whose
        // snapshot was captured.
        bool hasObjectSnapshots = false;
        if (processSnapshot == null)
        {
            foreach (LaserTrack candidate in tracks)
            {
                if (candidate?.ProcessSnapshotCaptured == true)
                {
                    hasObjectSnapshots = true;
                    break;
                }
            }
        }

        var parameters = ObjectProcessParameterResolver.Resolve(
            sourceShape,
            pen,
            LaserPhysicalType.Fiber,
            useGlobalFallback: processSnapshot == null && !hasObjectSnapshots);

        // An explicit snapshot overrides the resolved base for every track.
        if (processSnapshot != null)
            parameters = processSnapshot.Apply(parameters);

        // Defaults of enabled and 25 percent stay in force when there is neither a pen nor an
        // engraving config.
        bool transitionCompensationEnabled = true;
        double transitionCompensationResponse = 25d;
        int defaultPasses = processSnapshot?.GetTrackPasses(parameters) ?? parameters.GetTrackPasses();

        System.Collections.Generic.Dictionary<ObjectProcessSnapshot, (ObjectProcessParameters Parameters, int Passes)>?
            snapshotParameters = null;
        if (hasObjectSnapshots)
        {
            snapshotParameters = new System.Collections.Generic.Dictionary<
                ObjectProcessSnapshot,
                (ObjectProcessParameters Parameters, int Passes)>();
            foreach (LaserTrack candidate in tracks)
            {
                ObjectProcessSnapshot? snapshot = candidate?.ProcessSnapshot;
                // Suppressed tracks get no cache entry; the main loop skips them before its
                // lookup, so the lookup never misses.
                if (snapshot == null || ObjectMarkingParticipation.IsSuppressed(candidate))
                    continue;
                if (snapshotParameters.ContainsKey(snapshot))
                    continue;

                // Each snapshot is applied to the shared base, not to another snapshot's result.
                ObjectProcessParameters trackParameters = snapshot.Apply(parameters);
                snapshotParameters.Add(
                    snapshot,
                    (trackParameters, snapshot.GetTrackPasses(trackParameters)));
            }
        }

        // A pen wins even when the shape has its own engraving config.
        if (pen != null)
        {
            transitionCompensationEnabled = pen.EnableHighSpeedTurnCompensation;
            transitionCompensationResponse = pen.HighSpeedTurnResponsePercent;
        }
        else if (sourceShape is IEngravable engravable &&
                 engravable.Engraving != null)
        {
            EngravingConfig engraving = engravable.Engraving;
            transitionCompensationEnabled = engraving.EnableHighSpeedTurnCompensation;
            transitionCompensationResponse = engraving.HighSpeedTurnResponsePercent;
        }

        foreach (LaserTrack track in tracks)
        {
            if (ObjectMarkingParticipation.IsSuppressed(track))
            {
                // Only Passes is cleared; the other timing fields of a suppressed track keep their
                // previous values.
                track.Passes = 0;
                continue;
            }

            (ObjectProcessParameters Parameters, int Passes) sourceParameters =
                track.ProcessSnapshot != null && snapshotParameters != null
                    ? snapshotParameters[track.ProcessSnapshot]
                    : (parameters, defaultPasses);
            ObjectProcessParameters resolved = sourceParameters.Parameters;

            track.MarkSpeed = resolved.TrackMarkSpeed;
            // A non-positive or NaN jump speed fails the comparison and falls back to 3000.
            track.JumpSpeed = resolved.JumpSpeed > 0d ? resolved.JumpSpeed : 3000.0;
            track.JumpDelay = MarkJobBuilder.RoundDelayMicroseconds(resolved.JumpDelayUs);
            // PolyDelay is not rounded like the other delays; for example, -40 becomes 40.
            track.PolyDelay = DelayMagnitudeUs(resolved.PolyDelayUs);
            track.EnableHighSpeedTurnCompensation = transitionCompensationEnabled;
            track.HighSpeedTurnResponsePercent = transitionCompensationResponse;
            // A negative hatch delay is floored first, so -15 becomes 0 before rounding.
            track.MarkDelay = MarkJobBuilder.RoundDelayMicroseconds(NonNegativeDelayUs(resolved.HatchDelayUs));
            // The end delay keeps its sign, so -20 reaches rounding as -20.
            track.LaserOffDelay = MarkJobBuilder.RoundDelayMicroseconds(SignedDelayUs(resolved.EndDelayUs));
            track.Passes = sourceParameters.Passes;
        }
    }

    /// <summary>
    /// NaN or infinity maps to 0 in each of the three helpers, so no non-finite delay reaches a
    /// track.
    /// </summary>
    private static double DelayMagnitudeUs(double valueUs)
    {
        if (double.IsNaN(valueUs) || double.IsInfinity(valueUs))
            return 0.0;

        return Math.Abs(valueUs);
    }

    private static double NonNegativeDelayUs(double valueUs)
    {
        if (double.IsNaN(valueUs) || double.IsInfinity(valueUs))
            return 0.0;

        return Math.Max(0.0, valueUs);
    }

    private static double SignedDelayUs(double valueUs)
    {
        if (double.IsNaN(valueUs) || double.IsInfinity(valueUs))
            return 0.0;

        return valueUs;
    }

}
