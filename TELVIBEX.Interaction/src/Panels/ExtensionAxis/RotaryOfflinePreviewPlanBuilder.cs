/*
 * Turns prepared rotary-axis jobs (divided segments, angle-by-graphic items, repeated batches and
 * split text) into an offline preview plan: an ordered list of Mark, Rotate and Dwell steps, each
 * with start and end angles, a duration and the polylines to draw. Each public builder makes its
 * own RotaryPreviewMotionState and commits every rotation through it, so angles are quantized to
 * whole pulses the same way for homing, between-mark moves and the return. Mark steps first try to
 * use the V3 hardware trajectory echo for polylines and hold time, and fall back to track geometry
 * and a motion-time estimate when there is no V3 service or the echo fails. Along the way it
 * writes trace lines to the rotary axis desktop log and appends echo points to a CSV beside that
 * log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.V3;
using TELVIBEX.Occt;
using TELVIBEX.Core.Shapes;
using Ext = TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>
/// Has no instance state; the only shared state is the lock that serializes appends to the
/// trajectory CSV.
/// </summary>
internal static class RotaryOfflinePreviewPlanBuilder
{
    /// <summary>
    /// Half-size of a dot marker when no spacing can be measured, for example a lone laser-on point
    /// or a one-point track.
    /// </summary>
    private const double DotPreviewFallbackHalfMm = 0.42;
    /// <summary>
    /// Lower bound of the dot marker half-size, so very dense point clouds still draw visible
    /// crosses.
    /// </summary>
    private const double DotPreviewMinHalfMm = 0.20;
    /// <summary>
    /// Upper bound of the dot marker half-size, so sparse point clouds do not draw crosses that
    /// overlap each other.
    /// </summary>
    private const double DotPreviewMaxHalfMm = 0.70;
    /// <summary>
    /// Scales the average point pitch into a marker half-size in EstimatePointPreviewHalfMm.
    /// </summary>
    private const double DotPreviewPitchFactor = 0.34;
    /// <summary>
    /// Held while appending to the trajectory CSV so that concurrent previews do not interleave
    /// rows or write the header twice.
    /// </summary>
    private static readonly object PointCsvGate = new();

    /// <summary>
    /// Builds the plan for a rotary divide job: each prepared segment becomes a Mark step at the
    /// current angle, followed by a Rotate step for its MoveAfterDegrees and, when settleTimeMs is
    /// positive, a Settle dwell. Rotation starts from logical angle 0. When the config asks to
    /// return to start, the summed logical rotation is undone in one move at the end.
    /// </summary>
    public static RotaryOfflinePreviewPlan BuildRotaryDividePlan(
        IReadOnlyList<RotaryDividePreparedSegment> segments,
        Body paramBody,
        Ext.ExtensionAxisConfig config,
        int settleTimeMs)
    {
        // Null or empty input yields an empty plan with no steps.
        if (segments == null || segments.Count == 0)
            return new RotaryOfflinePreviewPlan();

        // Returns an empty list when no segment produced any tracks, so a divide job with nothing
        // to mark previews nothing, not even its rotations.
        var previewSegments = BuildRotaryDivideActualTrackSegments(segments, paramBody, config);
        if (previewSegments.Count == 0)
            return new RotaryOfflinePreviewPlan();
        var steps = new List<RotaryOfflinePreviewStep>();
        // Rotation always starts from logical zero here; CurrentPhysicalAngle is already signed by
        // InvertDirection.
        var rotateState = new RotaryPreviewMotionState(config, 0);
        double currentAngle = rotateState.CurrentPhysicalAngle;
        double totalPhysicalAngle = 0;

        foreach (var segment in previewSegments)
        {
            if (segment == null)
                continue;

            // Segments without exposure still reach the rotation below, so they rotate the part
            // without drawing anything.
            if (segment.Tracks.Count > 0)
            {
                // Prefers the hardware echo; when it is null the duration is estimated from the
                // tracks and kept within 350 to 2500 ms.
                var boardEcho = TryBuildBoardEchoMark(segment.Tracks, paramBody, segment.Label);
                double duration = boardEcho?.DurationMilliseconds
                    ?? Math.Clamp(EstimateTracksMilliseconds(segment.Tracks), 350, 2500);
                steps.Add(new RotaryOfflinePreviewStep
                {
                    Kind = RotaryOfflinePreviewStepKind.Mark,
                    StartAngleDegrees = currentAngle,
                    EndAngleDegrees = currentAngle,
                    DurationMilliseconds = duration,
                    Label = segment.Label ?? $"Segment {segment.Index + 1}",
                    MarkPolylines = boardEcho?.Polylines ?? TracksToPolylines(segment.Tracks),
                    MarkPolylinesUseTangentProjection = true
                });
            }

            // Segments with no move after them only add their Mark step.
            double delta = segment.MoveAfterDegrees;
            if (Math.Abs(delta) <= 1e-9)
                continue;

            // Commit rounds to whole pulses, so a small delta can yield zero physical motion while
            // still being added to the commanded angle.
            var moveEcho = rotateState.Commit(delta);
            // Sums logical deltas, not quantized ones, so the return move below reverses exactly
            // what was commanded; the motion state then quantizes the reverse move to land back on
            // the starting pulse count.
            totalPhysicalAngle += delta;
            double endAngle = rotateState.CurrentPhysicalAngle;
            // A move that rounds to zero pulses adds no Rotate step, but the current angle is
            // still taken from the motion state so later steps stay consistent.
            if (Math.Abs(moveEcho.PhysicalDeltaDegrees) <= 1e-9)
            {
                currentAngle = endAngle;
                continue;
            }
            steps.Add(new RotaryOfflinePreviewStep
            {
                Kind = RotaryOfflinePreviewStepKind.Rotate,
                StartAngleDegrees = currentAngle,
                EndAngleDegrees = endAngle,
                DurationMilliseconds = EstimateRotationMilliseconds(moveEcho.PhysicalDeltaDegrees, config),
                Label = segment.Label ?? $"Rotate after {segment.Index + 1}",
                RotaryMoveEcho = moveEcho
            });
            // Logs this move directly, because this loop builds its Rotate step inline instead of
            // through AddRotateStep.
            LogRotaryMove(segment.Label ?? $"Rotate after {segment.Index + 1}", moveEcho, config);
            // The settle dwell is kept between 80 and 600 ms whatever settleTimeMs is, so a 2000
            // ms setting previews as 600 ms.
            if (settleTimeMs > 0)
            {
                steps.Add(new RotaryOfflinePreviewStep
                {
                    Kind = RotaryOfflinePreviewStepKind.Dwell,
                    StartAngleDegrees = endAngle,
                    EndAngleDegrees = endAngle,
                    DurationMilliseconds = Math.Clamp(settleTimeMs, 80, 600),
                    Label = "Settle"
                });
            }

            currentAngle = endAngle;
        }

        // The return is the exact negative of the summed logical rotation and is not folded to the
        // shortest path, so a job that turned +540 degrees returns -540 degrees.
        if (config?.ReturnToStartAfterMark == true
            && Math.Abs(totalPhysicalAngle) > 1e-9)
        {
            var moveEcho = rotateState.Commit(-totalPhysicalAngle);
            AddRotateStep(
                steps,
                currentAngle,
                rotateState.CurrentPhysicalAngle,
                moveEcho.PhysicalDeltaDegrees,
                config,
                settleTimeMs,
                "Return",
                moveEcho);
            currentAngle = rotateState.CurrentPhysicalAngle;
        }

        // SegmentCount counts only segments that mark, not segments that only rotate.
        int markCount = previewSegments.Count(s => s.Tracks.Count > 0);
        return new RotaryOfflinePreviewPlan
        {
            Steps = steps,
            SegmentCount = markCount,
            EndAngleDegrees = currentAngle
        };
    }

    /// <summary>
    /// Builds the plan for angle-by-graphic marking: an optional move to the home angle, then for
    /// each item a relative rotation by item.AngleDegrees followed by a Mark step, and an optional
    /// shortest-path return to the starting angle. plannedAngle tracks the logical angle so that
    /// home and return deltas are measured in logical degrees, while step angles use the physical
    /// angle from the motion state.
    /// </summary>
    public static RotaryOfflinePreviewPlan BuildRotAngleByGraphicPlan(
        IReadOnlyList<RotAngleMarkItem> items,
        double currentAngle,
        double axisHomeAngle,
        bool returnToStart,
        Ext.ExtensionAxisConfig config,
        int settleTimeMs)
    {
        if (items == null || items.Count == 0)
            return new RotaryOfflinePreviewPlan();

        var steps = new List<RotaryOfflinePreviewStep>();
        // The motion state starts at currentAngle, so its first pulse position is currentAngle
        // rounded to whole pulses.
        var rotateState = new RotaryPreviewMotionState(config, currentAngle);
        double plannedAngle = currentAngle;
        double currentPhysicalAngle = rotateState.CurrentPhysicalAngle;
        double previewStartAngle = currentAngle;
        double previewStartPhysicalAngle = currentPhysicalAngle;
        int segmentCount = 0;

        // Homing is skipped when the home angle is within 0.001 degrees of zero; otherwise the
        // axis takes the shorter way, for example from 350 to a home of 10 it moves +20, not -340.
        if (Math.Abs(axisHomeAngle) > 0.001)
        {
            double homeDelta = NormalizeShortestDelta(axisHomeAngle - plannedAngle);
            var homeEcho = rotateState.Commit(homeDelta);
            AddRotateStep(steps, currentPhysicalAngle, rotateState.CurrentPhysicalAngle, homeEcho.PhysicalDeltaDegrees, config, settleTimeMs, "Home", homeEcho);
            plannedAngle += homeDelta;
            currentPhysicalAngle = rotateState.CurrentPhysicalAngle;
        }

        foreach (var item in items)
        {
            if (item == null)
                continue;

            // Items whose tracks all filter out are skipped completely, including their rotation,
            // so their AngleDegrees is never applied.
            var itemTracks = BuildRotAngleItemActualTracks(item, config);
            if (itemTracks.Count == 0)
                continue;

            // AngleDegrees is applied as a relative step from the previous item, not as an
            // absolute target; it is not normalized, so 270 turns 270 degrees.
            double targetDelta = item.AngleDegrees;
            var rotEcho = rotateState.Commit(targetDelta);
            AddRotateStep(
                steps,
                currentPhysicalAngle,
                rotateState.CurrentPhysicalAngle,
                rotEcho.PhysicalDeltaDegrees,
                config,
                settleTimeMs,
                item.Name ?? $"Rotate {segmentCount + 1}",
                rotEcho);
            plannedAngle += targetDelta;
            currentPhysicalAngle = rotateState.CurrentPhysicalAngle;
            // Pen and vector-point settings for the echo come from the item's source body when it
            // is a Body; otherwise GetPen falls back to pen 0.
            var boardEcho = TryBuildBoardEchoMark(
                itemTracks,
                item.Source as Body,
                item.Name);
            steps.Add(new RotaryOfflinePreviewStep
            {
                Kind = RotaryOfflinePreviewStepKind.Mark,
                StartAngleDegrees = currentPhysicalAngle,
                EndAngleDegrees = currentPhysicalAngle,
                DurationMilliseconds = boardEcho?.DurationMilliseconds
                    ?? Math.Clamp(EstimateTracksMilliseconds(itemTracks), 350, 2500),
                Label = item.Name ?? $"Item {segmentCount + 1}",
                MarkPolylines = boardEcho?.Polylines ?? TracksToPolylines(itemTracks),
                MarkPolylinesUseTangentProjection = true
            });
            segmentCount++;
        }

        // The return delta is folded into -180..180, so after a net logical rotation of 300
        // degrees the return is +60, not -300.
        if (returnToStart)
        {
            double returnDelta = NormalizeShortestDelta(previewStartAngle - plannedAngle);
            var returnEcho = rotateState.Commit(returnDelta);
            AddRotateStep(steps, currentPhysicalAngle, rotateState.CurrentPhysicalAngle, returnEcho.PhysicalDeltaDegrees, config, settleTimeMs, "Return", returnEcho);
            plannedAngle += returnDelta;
            currentPhysicalAngle = rotateState.CurrentPhysicalAngle;
        }

        // With a return requested, the reported end angle is the starting physical angle, not the
        // angle accumulated through the motion state.
        return new RotaryOfflinePreviewPlan
        {
            Steps = steps,
            SegmentCount = segmentCount,
            EndAngleDegrees = returnToStart ? previewStartPhysicalAngle : currentPhysicalAngle
        };
    }

    /// <summary>
    /// Builds the plan for a repeated batch: the whole batch is marked count times, with a rotation
    /// of |angleStep| between repetitions but not after the last one. For count 3 and step 120 the
    /// steps are Mark, Rotate 120, Mark, Rotate 120, Mark, and a return folds 240 to -120.
    /// </summary>
    public static RotaryOfflinePreviewPlan BuildRotAngleRepeatPlan(
        IReadOnlyList<RotAngleMarkItem> batchItems,
        int count,
        double angleStep,
        double currentAngle,
        double axisHomeAngle,
        bool returnToStart,
        Ext.ExtensionAxisConfig config,
        int settleTimeMs)
    {
        // A count of zero or less still gives one repetition.
        count = Math.Max(1, count);
        if (batchItems == null || batchItems.Count == 0)
            return new RotaryOfflinePreviewPlan();

        // Tracks for the whole batch are built once up front; if none survive, the plan is empty
        // even when homing was requested.
        var actualTracks = BuildRotAngleBatchActualTracks(batchItems, config);
        if (actualTracks.Count == 0)
            return new RotaryOfflinePreviewPlan();

        var steps = new List<RotaryOfflinePreviewStep>();
        var rotateState = new RotaryPreviewMotionState(config, currentAngle);
        double plannedAngle = currentAngle;
        double currentPhysicalAngle = rotateState.CurrentPhysicalAngle;
        double previewStartAngle = currentAngle;
        double previewStartPhysicalAngle = currentPhysicalAngle;

        if (Math.Abs(axisHomeAngle) > 0.001)
        {
            double homeDelta = NormalizeShortestDelta(axisHomeAngle - plannedAngle);
            var homeEcho = rotateState.Commit(homeDelta);
            AddRotateStep(steps, currentPhysicalAngle, rotateState.CurrentPhysicalAngle, homeEcho.PhysicalDeltaDegrees, config, settleTimeMs, "Home", homeEcho);
            plannedAngle += homeDelta;
            currentPhysicalAngle = rotateState.CurrentPhysicalAngle;
        }

        // The echo or fallback polylines and duration are computed once and reused for every
        // repetition, so each Mark step shares the same polyline list.
        var repeatBoardEcho = TryBuildBoardEchoMarkForItems(batchItems, "Repeat", config);
        double duration = repeatBoardEcho?.DurationMilliseconds
            ?? Math.Clamp(EstimateTracksMilliseconds(actualTracks), 350, 3500);
        var polylines = repeatBoardEcho?.Polylines ?? TracksToPolylines(actualTracks);
        // The sign of angleStep is dropped, so repetitions always advance in the positive logical
        // direction; a step of about zero falls back to 90 degrees.
        double step = Math.Abs(angleStep) > 1e-6 ? Math.Abs(angleStep) : 90;
        for (int i = 0; i < count; i++)
        {
            steps.Add(new RotaryOfflinePreviewStep
            {
                Kind = RotaryOfflinePreviewStepKind.Mark,
                StartAngleDegrees = currentPhysicalAngle,
                EndAngleDegrees = currentPhysicalAngle,
                DurationMilliseconds = duration,
                Label = $"Repeat {i + 1}",
                MarkPolylines = polylines,
                MarkPolylinesUseTangentProjection = true
            });

            // No rotation follows the final repetition, so there are count-1 Rotate steps in all.
            if (i + 1 < count)
            {
                double delta = step;
                var repeatEcho = rotateState.Commit(delta);
                AddRotateStep(
                    steps,
                    currentPhysicalAngle,
                    rotateState.CurrentPhysicalAngle,
                    repeatEcho.PhysicalDeltaDegrees,
                    config,
                    settleTimeMs,
                    $"Rotate {i + 1}",
                    repeatEcho);
                plannedAngle += delta;
                currentPhysicalAngle = rotateState.CurrentPhysicalAngle;
            }
        }

        // Return is folded to the shortest path from the start, for example from 4 x 90 = 360 the
        // fold gives 0 and no Rotate step is added.
        if (returnToStart)
        {
            double returnDelta = NormalizeShortestDelta(previewStartAngle - plannedAngle);
            var repeatReturnEcho = rotateState.Commit(returnDelta);
            AddRotateStep(
                steps,
                currentPhysicalAngle,
                rotateState.CurrentPhysicalAngle,
                repeatReturnEcho.PhysicalDeltaDegrees,
                config,
                settleTimeMs,
                "Return",
                repeatReturnEcho);
            plannedAngle += returnDelta;
            currentPhysicalAngle = rotateState.CurrentPhysicalAngle;
        }

        return new RotaryOfflinePreviewPlan
        {
            Steps = steps,
            SegmentCount = count,
            EndAngleDegrees = returnToStart ? previewStartPhysicalAngle : currentPhysicalAngle
        };
    }

    /// <summary>
    /// Builds the plan for text wrapped around a cylinder: an optional move to a direction-adjusted
    /// start angle, then each text segment is projected onto the work diameter and marked, with a
    /// rotation between neighbours computed from the difference of their centre X positions.
    /// Segments are visited in reverse for counter-clockwise marking. markPolylinesUsePreviewCenter
    /// is passed through to each Mark step unchanged.
    /// </summary>
    public static RotaryOfflinePreviewPlan BuildRotTextPlan(
        IReadOnlyList<RotaryTextSplitter.TextSegment> segments,
        double workDiameter,
        double currentPosition,
        double startAngle,
        bool clockwise,
        bool returnToStart,
        Ext.ExtensionAxisConfig config,
        int settleTimeMs,
        Body paramBody = null,
        bool markPolylinesUsePreviewCenter = false)
    {
        // Nothing to preview when there are no segments, none carries exposure, or the diameter is
        // effectively zero, since the rotation between segments depends on it.
        if (segments == null
            || segments.Count == 0
            || !segments.Any(s => s.HasExposure)
            || workDiameter <= 1e-6)
        {
            return new RotaryOfflinePreviewPlan();
        }

        // Clockwise keeps the splitter's order; otherwise the order is reversed so rotation runs
        // the other way through the same segments.
        var orderedSegments = clockwise
            ? segments.ToList()
            : segments.Reverse().ToList();
        var steps = new List<RotaryOfflinePreviewStep>();
        var rotateState = new RotaryPreviewMotionState(config, currentPosition);
        double plannedAngle = currentPosition;
        double currentPhysicalAngle = rotateState.CurrentPhysicalAngle;
        double previewStartAngle = currentPosition;
        double previewStartPhysicalAngle = currentPhysicalAngle;
        // The start angle is adjusted for direction by the controller; the move is only made when
        // the raw startAngle is nonzero.
        var normalizedStartAngle = RotTextMarkController.ComputeDirectionalStartAngle(startAngle, clockwise);
        int segmentCount = 0;

        if (Math.Abs(startAngle) > 1e-6)
        {
            double startDelta = NormalizeShortestDelta(normalizedStartAngle - plannedAngle);
            var textEcho = rotateState.Commit(startDelta);
            AddRotateStep(steps, currentPhysicalAngle, rotateState.CurrentPhysicalAngle, textEcho.PhysicalDeltaDegrees, config, settleTimeMs, "Start", textEcho);
            plannedAngle += startDelta;
            currentPhysicalAngle = rotateState.CurrentPhysicalAngle;
        }

        for (int i = 0; i < orderedSegments.Count; i++)
        {
            var segment = orderedSegments[i];
            // Fixed depth passed to the cylindrical projection for text, the same value used for
            // divide segments and angle items.
            const double textGripDepthMm = 0.002;

            // Compensation uses the index in visiting order, so after a reversal the offsets grow
            // from the opposite end of the text.
            var actualSegmentTracks = BuildShapeActualTracks(
                ApplyMisalignmentCompensation(segment.Shape, i, config),
                paramBody,
                skipDisabledPen: false);
            // Segments without exposure or without tracks get no Mark step but still take part in
            // the rotation to the next segment.
            if (segment.HasExposure && actualSegmentTracks.Count > 0)
            {
                // Projection happens after track generation and before the echo, so both the echo
                // and the fallback polylines use the projected geometry.
                RotaryCylindricalProjection.ApplyInPlace(actualSegmentTracks, workDiameter, textGripDepthMm);
                var boardEcho = TryBuildBoardEchoMark(
                    actualSegmentTracks,
                    paramBody,
                    $"Text {segmentCount + 1}");
                steps.Add(new RotaryOfflinePreviewStep
                {
                    Kind = RotaryOfflinePreviewStepKind.Mark,
                    StartAngleDegrees = currentPhysicalAngle,
                    EndAngleDegrees = currentPhysicalAngle,
                    DurationMilliseconds = boardEcho?.DurationMilliseconds
                        ?? Math.Clamp(EstimateTracksMilliseconds(actualSegmentTracks), 350, 2500),
                    Label = $"Text {segmentCount + 1}",
                    MarkPolylines = boardEcho?.Polylines ?? TracksToPolylines(actualSegmentTracks),
                    MarkPolylinesUsePreviewCenter = markPolylinesUsePreviewCenter,
                    MarkPolylinesUseTangentProjection = true
                });
                segmentCount++;
            }

            // The move to the next segment is the controller's conversion of the centre X distance
            // on the work diameter into degrees, so a gap of π·D/4 mm corresponds to a quarter
            // turn for diameter D.
            if (i + 1 < orderedSegments.Count)
            {
                double moveDelta = RotTextMarkController.ComputeSegmentMoveDegrees(
                    orderedSegments[i + 1].CenterXMm - segment.CenterXMm,
                    workDiameter);
                var textMoveEcho = rotateState.Commit(moveDelta);
                AddRotateStep(
                    steps,
                    currentPhysicalAngle,
                    rotateState.CurrentPhysicalAngle,
                    textMoveEcho.PhysicalDeltaDegrees,
                    config,
                    settleTimeMs,
                    $"Rotate text {i + 1}",
                    textMoveEcho);
                plannedAngle += moveDelta;
                currentPhysicalAngle = rotateState.CurrentPhysicalAngle;
            }
        }

        // Same shortest-path return as the other builders, measured from the logical start
        // position.
        if (returnToStart)
        {
            double returnDelta = NormalizeShortestDelta(previewStartAngle - plannedAngle);
            var textReturnEcho = rotateState.Commit(returnDelta);
            AddRotateStep(steps, currentPhysicalAngle, rotateState.CurrentPhysicalAngle, textReturnEcho.PhysicalDeltaDegrees, config, settleTimeMs, "Return", textReturnEcho);
            plannedAngle += returnDelta;
            currentPhysicalAngle = rotateState.CurrentPhysicalAngle;
        }

        // SegmentCount counts only segments that produced a Mark step.
        return new RotaryOfflinePreviewPlan
        {
            Steps = steps,
            SegmentCount = segmentCount,
            EndAngleDegrees = returnToStart ? previewStartPhysicalAngle : currentPhysicalAngle
        };
    }

    /// <summary>
    /// Gives -1 when the config inverts direction and +1 otherwise, including when the config is
    /// null; the motion state uses it to turn logical deltas into displayed physical deltas.
    /// </summary>
    private static double PreviewDirectionSign(Ext.ExtensionAxisConfig config)
    {
        return config?.InvertDirection == true ? -1 : 1;
    }

    /// <summary>
    /// Adds a Rotate step with an estimated duration, logs the move, and adds a Settle dwell when
    /// settleTimeMs is positive. Does nothing for a delta within 1e-9 degrees, so moves that
    /// quantize to zero pulses leave no trace in the plan or the log.
    /// </summary>
    private static void AddRotateStep(
        List<RotaryOfflinePreviewStep> steps,
        double startAngle,
        double endAngle,
        double deltaAngle,
        Ext.ExtensionAxisConfig config,
        int settleTimeMs,
        string label,
        V3RotaryMoveEcho moveEcho = null)
    {
        if (Math.Abs(deltaAngle) <= 1e-9)
            return;

        steps.Add(new RotaryOfflinePreviewStep
        {
            Kind = RotaryOfflinePreviewStepKind.Rotate,
            StartAngleDegrees = startAngle,
            EndAngleDegrees = endAngle,
            DurationMilliseconds = EstimateRotationMilliseconds(deltaAngle, config),
            Label = label,
            RotaryMoveEcho = moveEcho
        });
        LogRotaryMove(label, moveEcho, config);

        // The dwell duration is held between 80 and 600 ms.
        if (settleTimeMs > 0)
        {
            steps.Add(new RotaryOfflinePreviewStep
            {
                Kind = RotaryOfflinePreviewStepKind.Dwell,
                StartAngleDegrees = endAngle,
                EndAngleDegrees = endAngle,
                DurationMilliseconds = Math.Clamp(settleTimeMs, 80, 600),
                Label = "Settle"
            });
        }
    }

    /// <summary>
    /// Folds a delta into -180..180 by whole turns; 270 becomes -90 and -200 becomes 160, and
    /// exactly 180 or -180 is left unchanged.
    /// </summary>
    private static double NormalizeShortestDelta(double delta)
    {
        while (delta > 180)
            delta -= 360;
        while (delta < -180)
            delta += 360;
        return delta;
    }

    /// <summary>
    /// Runs tracks through the V3 service's trajectory echo to get the points the board would
    /// execute, and returns its polylines and hold time. Returns null without a V3 service, on
    /// empty results or on any exception, so callers fall back to TracksToPolylines and
    /// EstimateTracksMilliseconds.
    /// </summary>
    private static BoardEchoMark TryBuildBoardEchoMark(
        IReadOnlyList<LaserTrack> tracks,
        Body sourceBody,
        string label)
    {
        if (tracks == null || tracks.Count == 0)
            return null;
        try
        {
            var v3 = TryGetV3Service();
            if (v3 == null)
                return null;
            // Tracks are deep-cloned first, so grouping and parameter application work on copies
            // and leave the caller's tracks as they were.
            var cloned = CloneTracksForPreview(tracks);
            if (cloned.Count == 0)
                return null;
            // The pen comes from the body's pen number, defaulting to pen 0 when there is no body.
            var pen = GetPen(sourceBody);
            var groups = MarkJobBuilder.BuildGroupsFromTracks(
                cloned,
                sourceBody,
                pen,
                currentLaserType: LaserDeviceState.CurrentType,
                label: label ?? "Preview");
            var hardwareTracks = groups.SelectMany(group => group.Tracks).ToList();
            if (hardwareTracks.Count == 0)
                return null;
            // The session config switches on vector point mode when the pen, the shape's engraving
            // or any track asks for point output.
            var echo = v3.BuildTrajectoryEcho(
                groups,
                sessionConfig: BuildPreviewSessionConfig(sourceBody, hardwareTracks));
            // Only the first echo segment is used for polylines and timing.
            var segment = echo?.Segments?.FirstOrDefault();
            if (segment?.Points == null || segment.Points.Count == 0)
                return null;
            LogBoardEcho(label ?? "Preview", echo, segment, groups, hardwareTracks);
            // The hardware tracks are passed along so the polyline builder can tell point output
            // from line output.
            var polylines = EchoPointsToPolylines(segment.Points, hardwareTracks);
            if (polylines.Count == 0)
                return null;
            // A non-positive, NaN or infinite hold falls back to the track estimate; either way
            // the result is kept between 350 and 3500 ms.
            var hold = segment.TotalHoldMilliseconds;
            if (hold <= 1e-6 || double.IsNaN(hold) || double.IsInfinity(hold))
                hold = EstimateTracksMilliseconds(hardwareTracks);
            return new BoardEchoMark
            {
                Polylines = polylines,
                DurationMilliseconds = Math.Clamp(hold, 350, 3500)
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Echo variant for a batch of angle items: groups are built per item by RotaryMarkHelper,
    /// vector point mode is collected from the items' pens and shapes, and the first echo segment
    /// becomes polylines and hold time. Returns null on missing service, empty groups or echo, or
    /// any exception.
    /// </summary>
    private static BoardEchoMark TryBuildBoardEchoMarkForItems(
        IReadOnlyList<RotAngleMarkItem> items,
        string label,
        ExtensionAxisConfig cylindricalConfig = null)
    {
        if (items == null || items.Count == 0)
            return null;
        try
        {
            var v3 = TryGetV3Service();
            if (v3 == null)
                return null;
            var doc = CoreContext.Current?.Document;
            var pens = doc?.Pens;
            var groups = new List<TELVIBEXPenGroup>();
            var hardwareTracks = new List<LaserTrack>();
            bool hasVectorObjectConfig = false;

            // The result replaces the empty list assigned above; groups are built in preview mode
            // with the current laser type.
            groups = RotaryMarkHelper.BuildItemTrackGroups(
                items,
                pens,
                cylindricalConfig,
                laserType: LaserDeviceState.CurrentType,
                labelPrefix: label ?? "Preview",
                isPreview: true);
            foreach (var group in groups)
                hardwareTracks.AddRange(group.Tracks);

            // Only items with tracks are checked, grouped by resolved pen and visited in pen
            // order; the result is one flag for the whole batch.
            foreach (var grp in items
                .Where(i => i?.Tracks?.Count > 0)
                .GroupBy(i => ResolvePenIndex(i))
                .OrderBy(g => g.Key))
            {
                var first = grp.First();
                var shape = first.SourceShape ?? (first.Source as Body)?.Shape;
                var pen = pens?.GetPen(grp.Key);
                // A disabled pen does not take part in vector point detection; a missing pen falls
                // through to the shape's engraving setting.
                if (pen != null && !pen.IsEnabled)
                    continue;
                bool penVectorPoint = pen?.VectorPointMode
                    ?? (shape as IEngravable)?.Engraving?.VectorPointMode
                    ?? false;
                hasVectorObjectConfig |= penVectorPoint;
            }

            if (groups.Count == 0)
                return null;

            // Without a pen or shape request, point mode is still turned on when any hardware
            // track is a point cloud or dot track.
            bool vectorPointMode = hasVectorObjectConfig;
            if (!vectorPointMode)
            {
                vectorPointMode = hardwareTracks.Any(t => t?.IsPointCloud == true || t?.IsDotMode == true);
            }

            var echo = v3.BuildTrajectoryEcho(
                groups,
                sessionConfig: new TELVIBEXMarkingConfig
                {
                    VectorPointMode = vectorPointMode
                });
            var segment = echo?.Segments?.FirstOrDefault();
            if (segment?.Points == null || segment.Points.Count == 0)
                return null;
            LogBoardEcho(label ?? "Preview", echo, segment, groups, hardwareTracks);
            var polylines = EchoPointsToPolylines(segment.Points, hardwareTracks);
            if (polylines.Count == 0)
                return null;
            var hold = segment.TotalHoldMilliseconds;
            if (hold <= 1e-6 || double.IsNaN(hold) || double.IsInfinity(hold))
                hold = EstimateTracksMilliseconds(hardwareTracks);
            return new BoardEchoMark
            {
                Polylines = polylines,
                DurationMilliseconds = Math.Clamp(hold, 350, 3500)
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the V3 service only when the factory is set to V3, preferring the already-created
    /// instance and otherwise asking for Instance; returns null when that instance is not a V3
    /// service.
    /// </summary>
    private static V3LaserHardwareService TryGetV3Service()
    {
        return LaserHardwareServiceFactory.UseV3
            ? LaserHardwareServiceFactory.InstanceOrNull as V3LaserHardwareService
                ?? LaserHardwareServiceFactory.Instance as V3LaserHardwareService
            : null;
    }

    /// <summary>
    /// Vector point mode follows the pen first, then the shape's engraving, then false; it is then
    /// switched on when any track is a point cloud or dot track.
    /// </summary>
    private static TELVIBEXMarkingConfig BuildPreviewSessionConfig(Body sourceBody, IReadOnlyList<LaserTrack> tracks)
    {
        var pen = GetPen(sourceBody);
        bool vectorPointMode = pen?.VectorPointMode
            ?? (sourceBody?.Shape as IEngravable)?.Engraving?.VectorPointMode
            ?? false;
        if (!vectorPointMode && tracks != null)
        {
            vectorPointMode = tracks.Any(t => t?.IsPointCloud == true || t?.IsDotMode == true);
        }
        return new TELVIBEXMarkingConfig
        {
            VectorPointMode = vectorPointMode
        };
    }

    /// <summary>
    /// Writes trace lines for one echo: point and power counts, bounding boxes of source and echo
    /// in both coordinate forms, a width comparison, per-group timing with the open-delay distance,
    /// and the CSV path. Any exception is caught and logged so that tracing never breaks the
    /// preview.
    /// </summary>
    private static void LogBoardEcho(
        string label,
        V3TrajectoryEcho echo,
        V3TrajectoryEchoSegment segment,
        IReadOnlyList<TELVIBEXPenGroup> groups,
        IReadOnlyList<LaserTrack> tracks)
    {
        try
        {
            if (echo == null || segment?.Points == null)
                return;
            int points = segment.Points.Count;
            int laserOn = segment.Points.Count(p => p.LaserEn);
            int jumpOff = points - laserOn;
            int sourceTracks = tracks?.Count ?? 0;
            int sourcePoints = tracks?.Sum(t => t?.Points?.Count ?? 0) ?? 0;
            var allBounds = ComputeEchoBounds(segment.Points, laserOnly: false, boardCoordinates: false);
            var laserBounds = ComputeEchoBounds(segment.Points, laserOnly: true, boardCoordinates: false);
            var boardAllBounds = ComputeEchoBounds(segment.Points, laserOnly: false, boardCoordinates: true);
            var boardLaserBounds = ComputeEchoBounds(segment.Points, laserOnly: true, boardCoordinates: true);
            var sourceBounds = ComputeTrackBounds(tracks, markOnly: false);
            var sourceMarkBounds = ComputeTrackBounds(tracks, markOnly: true);
            // The power range covers laser-on points only and is 0..0 when none are on.
            byte minPower = laserOn > 0
                ? segment.Points.Where(p => p.LaserEn).Min(p => p.Power)
                : (byte)0;
            byte maxPower = laserOn > 0
                ? segment.Points.Where(p => p.LaserEn).Max(p => p.Power)
                : (byte)0;
            RotaryAxisDesktopLog.Log(
                $"[PreviewTrace][MARK] label={label ?? ""}, " +
                $"groups={groups?.Count ?? 0}, " +
                $"tracks={sourceTracks}, sourcePoints={sourcePoints}, " +
                $"field={echo.FieldSizeMm:F6}mm, " +
                $"calibration={echo.CalibrationActive}, " +
                $"points={points}, laserOn={laserOn}, jumpOff={jumpOff}, " +
                $"bytesPerPoint={echo.BytesPerPoint}, " +
                $"packetBytes={segment.PointPacketBytes}, holdMs={segment.TotalHoldMilliseconds:F6}, " +
                $"powerRange={minPower}..{maxPower}, " +
                $"sourceBBoxMm={FormatBounds(sourceBounds)}, sourceMarkBBoxMm={FormatBounds(sourceMarkBounds)}, " +
                $"echoBBoxMm={FormatBounds(allBounds)}, echoLaserBBoxMm={FormatBounds(laserBounds)}, " +
                $"boardLinearBBoxMm={FormatBounds(boardAllBounds)}, boardLinearLaserBBoxMm={FormatBounds(boardLaserBounds)}");
            // The width check needs both boxes; the ratio is written as 0 when the source width is
            // effectively zero.
            if (sourceBounds.HasValue && allBounds.HasValue)
            {
                double diffX = allBounds.WidthX - sourceBounds.WidthX;
                RotaryAxisDesktopLog.Log(
                    $"[PreviewTrace][WIDTH_CHECK] label={label ?? ""}, " +
                    $"sourceWidth={sourceBounds.WidthX:F6}mm, " +
                    $"echoWidth={allBounds.WidthX:F6}mm, " +
                    $"diff={diffX:F6}mm, ratio={(sourceBounds.WidthX > 1e-9 ? allBounds.WidthX / sourceBounds.WidthX : 0):F6}, " +
                    $"sourceMarkWidth={sourceMarkBounds.WidthX:F6}mm, " +
                    $"echoLaserWidth={laserBounds.WidthX:F6}mm");
            }
            if (segment.GroupEndIndices?.Length > 0)
            {
                RotaryAxisDesktopLog.Log(
                    $"[PreviewTrace][MARK] label={label}, groupEndIndices={string.Join(",", segment.GroupEndIndices)}");
            }

            if (groups != null)
            {
                for (int i = 0; i < groups.Count; i++)
                {
                    var group = groups[i];
                    if (group == null) continue;
                    // The effective open delay is on-delay minus lag, not below zero; for example
                    // 300 µs minus 100 µs at 500 mm/s gives 200 × 500 / 1e6 = 0.1 mm travelled
                    // before the laser fires.
                    double rawOpenDelayUs = Math.Max(0.0d, (group.LaserOnDelayUs ?? 0.0d) - (group.LaserOnLagUs ?? 0.0d));
                    double openDelayDistanceMm = rawOpenDelayUs * Math.Max(0.0d, group.SpeedMmPerS) / 1_000_000.0d;
                    RotaryAxisDesktopLog.Log(
                        $"[PreviewTrace][GROUP] label={label ?? ""}, index={i}, name={group.Label ?? ""}, " +
                        $"power={group.PowerPercent:F3}%, speed={group.SpeedMmPerS:F3}mm/s, freq={group.FrequencyHz:F3}Hz, " +
                        $"pulseWidthUs={(group.PulseWidthUs?.ToString("F3", CultureInfo.InvariantCulture) ?? "null")}, " +
                        $"laserOnDelayUs={group.LaserOnDelayUs?.ToString(CultureInfo.InvariantCulture) ?? "null"}, " +
                        $"laserOnLagUs={group.LaserOnLagUs?.ToString("F3", CultureInfo.InvariantCulture) ?? "null"}, " +
                        $"effectiveOpenDelayUs={rawOpenDelayUs:F3}, openDelayDistance={openDelayDistanceMm:F6}mm, " +
                        $"endWaitUs={group.EndWaitUs?.ToString(CultureInfo.InvariantCulture) ?? "null"}, " +
                        $"jumpBaseUs={group.JumpBaseUs?.ToString(CultureInfo.InvariantCulture) ?? "null"}, " +
                        $"jumpDistanceFactor={group.JumpDistanceFactor?.ToString("F3", CultureInfo.InvariantCulture) ?? "null"}, " +
                        $"tracks={group.Tracks?.Count ?? 0}");
                }
            }

            // A null path means no CSV was written, so no POINTS line is logged.
            string csvPath = WritePointCsv(label, echo, segment);
            if (!string.IsNullOrWhiteSpace(csvPath))
                RotaryAxisDesktopLog.Log($"[PreviewTrace][POINTS] label={label}, csv={csvPath}");
        }
        catch (Exception ex)
        {
            RotaryAxisDesktopLog.Log($"[PreviewTrace][MARK] log failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Logs one rotary move with its logical, quantized and physical deltas, the matching arc
    /// lengths on the work diameter, pulse counts and the move register value. A null move is
    /// ignored and failures are logged, not thrown.
    /// </summary>
    private static void LogRotaryMove(
        string label,
        V3RotaryMoveEcho move,
        Ext.ExtensionAxisConfig config = null)
    {
        try
        {
            if (move == null)
                return;
            // The direction text is a log label chosen from DirectionBit.
            string dirBit = move.DirectionBit ? "1/正向电平" : "0/反向电平";
            // Arc length is degrees / 360 × π × diameter; with a 40 mm diameter, 90 degrees gives
            // about 31.4159 mm. Without a positive diameter all arcs are logged as 0.
            double workCircumference = config != null && config.WorkDiameter > 1e-9
                ? Math.PI * config.WorkDiameter
                : 0;
            double logicalArc = workCircumference > 1e-9
                ? move.LogicalDeltaDegrees / 360.0 * workCircumference
                : 0;
            double quantizedArc = workCircumference > 1e-9
                ? move.QuantizedLogicalDeltaDegrees / 360.0 * workCircumference
                : 0;
            double physicalArc = workCircumference > 1e-9
                ? move.PhysicalDeltaDegrees / 360.0 * workCircumference
                : 0;
            RotaryAxisDesktopLog.Log(
                $"[PreviewTrace][ROT_MOVE] label={label ?? ""}, " +
                $"logicalDelta={move.LogicalDeltaDegrees:F9}deg, " +
                $"quantizedLogicalDelta={move.QuantizedLogicalDeltaDegrees:F9}deg, " +
                $"physicalDelta={move.PhysicalDeltaDegrees:F9}deg, " +
                $"logicalArc={logicalArc:F6}mm, quantizedArc={quantizedArc:F6}mm, " +
                $"physicalArc={physicalArc:F6}mm, " +
                $"pulses={move.Pulses}, dirBit={dirBit}, invert={move.InvertDirection}, " +
                $"posPulses={move.StartPositionPulses}->{move.EndPositionPulses}, " +
                $"pulsesPerRev={move.PulsesPerRevolution:F6}, " +
                $"reg0x41=0x{move.MoveRegisterValue:X8}");
        }
        catch (Exception ex)
        {
            RotaryAxisDesktopLog.Log($"[PreviewTrace][ROT_MOVE] log failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Axis-aligned box in millimetres; default(Bounds2D) has HasValue false and reports zero width
    /// and height.
    /// </summary>
    private readonly struct Bounds2D
    {
        public Bounds2D(double minX, double maxX, double minY, double maxY)
        {
            HasValue = true;
            MinX = minX;
            MaxX = maxX;
            MinY = minY;
            MaxY = maxY;
        }

        public bool HasValue { get; }
        public double MinX { get; }
        public double MaxX { get; }
        public double MinY { get; }
        public double MaxY { get; }
        public double WidthX => HasValue ? MaxX - MinX : 0;
        public double HeightY => HasValue ? MaxY - MinY : 0;
    }

    /// <summary>
    /// Box over all track points, or with markOnly over tracks that mark (positive mark speed,
    /// point cloud or dot). Returns the default box when nothing qualifies.
    /// </summary>
    private static Bounds2D ComputeTrackBounds(IReadOnlyList<LaserTrack> tracks, bool markOnly)
    {
        if (tracks == null || tracks.Count == 0)
            return default;
        double minX = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double minY = double.PositiveInfinity;
        double maxY = double.NegativeInfinity;
        bool any = false;
        foreach (var track in tracks)
        {
            if (track?.Points == null || track.Points.Count == 0)
                continue;
            // With markOnly, jump-style tracks (no mark speed and neither point nor dot mode) are
            // left out.
            if (markOnly && track.MarkSpeed <= 0 && !track.IsPointCloud && !track.IsDotMode)
                continue;
            foreach (var p in track.Points)
            {
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y);
                maxY = Math.Max(maxY, p.Y);
                any = true;
            }
        }
        return any ? new Bounds2D(minX, maxX, minY, maxY) : default;
    }

    /// <summary>
    /// Box over echo points in either millimetre form (XMm/YMm) or board form (BoardXMm/BoardYMm),
    /// optionally only where the laser is on; the default box when no point qualifies.
    /// </summary>
    private static Bounds2D ComputeEchoBounds(
        IReadOnlyList<V3TrajectoryEchoPoint> points,
        bool laserOnly,
        bool boardCoordinates)
    {
        if (points == null || points.Count == 0)
            return default;
        double minX = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double minY = double.PositiveInfinity;
        double maxY = double.NegativeInfinity;
        bool any = false;
        foreach (var point in points)
        {
            if (laserOnly && !point.LaserEn)
                continue;
            double x = boardCoordinates ? point.BoardXMm : point.XMm;
            double y = boardCoordinates ? point.BoardYMm : point.YMm;
            minX = Math.Min(minX, x);
            maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y);
            maxY = Math.Max(maxY, y);
            any = true;
        }
        return any ? new Bounds2D(minX, maxX, minY, maxY) : default;
    }

    /// <summary>
    /// Prints "n/a" for an empty box so log lines keep the same fields.
    /// </summary>
    private static string FormatBounds(Bounds2D bounds)
    {
        return bounds.HasValue
            ? $"X[{bounds.MinX:F6},{bounds.MaxX:F6}] Y[{bounds.MinY:F6},{bounds.MaxY:F6}] W={bounds.WidthX:F6} H={bounds.HeightY:F6}"
            : "n/a";
    }

    /// <summary>
    /// Appends every point of the echo segment as a CSV row to a file next to the current log, for
    /// example "rot.log" gives "rot_trajectory.csv". Returns the path, or null when there is no log
    /// path or no points.
    /// </summary>
    private static string WritePointCsv(
        string label,
        V3TrajectoryEcho echo,
        V3TrajectoryEchoSegment segment)
    {
        string logPath = RotaryAxisDesktopLog.CurrentPath;
        if (string.IsNullOrWhiteSpace(logPath) || segment?.Points == null)
            return null;
        string dir = Path.GetDirectoryName(logPath);
        string stem = Path.GetFileNameWithoutExtension(logPath);
        if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(stem))
            return null;
        string csvPath = Path.Combine(dir, stem + "_trajectory.csv");
        lock (PointCsvGate)
        {
            // The header is written only when the file is missing or empty, so repeated previews
            // append under one header.
            bool writeHeader = !File.Exists(csvPath) || new FileInfo(csvPath).Length == 0L;
            // The writer is disposed when the lock block ends, so the file is closed before
            // another caller can take the lock.
            using var writer = new StreamWriter(csvPath, append: true, Encoding.UTF8);
            if (writeHeader)
            {
                writer.WriteLine("label,pointIndex,rawX,rawY,xMm,yMm,boardXMm,boardYMm,holdCycles,holdUs,laserEn,power,seq,fieldSizeMm,bytesPerPoint");
            }
            for (int i = 0; i < segment.Points.Count; i++)
            {
                var p = segment.Points[i];
                writer.Write(EscapeCsv(label));
                writer.Write(',');
                writer.Write(i.ToString(CultureInfo.InvariantCulture));
                writer.Write(',');
                writer.Write(p.RawX.ToString(CultureInfo.InvariantCulture));
                writer.Write(',');
                writer.Write(p.RawY.ToString(CultureInfo.InvariantCulture));
                writer.Write(',');
                writer.Write(FormatNumber(p.XMm));
                writer.Write(',');
                writer.Write(FormatNumber(p.YMm));
                writer.Write(',');
                writer.Write(FormatNumber(p.BoardXMm));
                writer.Write(',');
                writer.Write(FormatNumber(p.BoardYMm));
                writer.Write(',');
                writer.Write(p.HoldCycles.ToString(CultureInfo.InvariantCulture));
                writer.Write(',');
                // The holdUs column is HoldCycles divided by 48.
                writer.Write(FormatNumber(p.HoldCycles / 48.0));
                writer.Write(',');
                writer.Write(p.LaserEn ? "1" : "0");
                writer.Write(',');
                writer.Write(p.Power.ToString(CultureInfo.InvariantCulture));
                writer.Write(',');
                writer.Write(p.Seq.ToString(CultureInfo.InvariantCulture));
                writer.Write(',');
                writer.Write(FormatNumber(echo.FieldSizeMm));
                writer.Write(',');
                writer.Write(echo.BytesPerPoint.ToString(CultureInfo.InvariantCulture));
                writer.WriteLine();
            }
        }
        return csvPath;
    }

    /// <summary>
    /// Invariant culture with up to nine decimals and no trailing zeros, so 0.5 prints as "0.5" and
    /// commas never appear in numbers.
    /// </summary>
    private static string FormatNumber(double value)
        => value.ToString("0.#########", CultureInfo.InvariantCulture);

    /// <summary>
    /// CSV-quotes a value only when it contains a comma, quote or line break, doubling inner
    /// quotes; a"b becomes "a""b", and null becomes an empty field.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        value ??= string.Empty;
        return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Turns echo points into drawable polylines. In point mode each laser-on point becomes a cross
    /// marker; otherwise consecutive laser-on points form polylines that laser-off points break
    /// apart.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Pnt>> EchoPointsToPolylines(
        IReadOnlyList<V3TrajectoryEchoPoint> points,
        IReadOnlyList<LaserTrack> sourceTracks)
    {
        var result = new List<IReadOnlyList<Pnt>>();
        if (points == null || points.Count == 0)
            return result;

        // Point mode is chosen for the whole echo when any source track is a point cloud, a dot
        // track or a single point.
        bool preservePointCloud = sourceTracks?.Any(t =>
            t?.IsPointCloud == true
            || t?.IsDotMode == true
            || (t?.Points != null && t.Points.Count == 1)) == true;
        if (preservePointCloud)
        {
            // Marker size comes from the spacing of all source points, not of the echo points.
            double halfMm = EstimatePointPreviewHalfMm(FlattenTrackPoints(sourceTracks));
            Pnt? lastOnPoint = null;
            foreach (var point in points)
            {
                if (!point.LaserEn)
                    continue;
                var current = new Pnt(point.XMm, point.YMm, 0);
                // A laser-on point within about 1e-5 mm of the previous marker is skipped, so
                // dwell repeats of one position draw a single marker.
                if (lastOnPoint is { } previous
                    && DistanceSquared(previous, current) <= 1e-10)
                {
                    continue;
                }

                AddPointPreviewMarker(result, current, halfMm);
                lastOnPoint = current;
            }
            return result;
        }

        // Points closer than the same tolerance to the end of the run are dropped, so dwell
        // repeats do not add zero-length segments.
        var run = new List<Pnt>();
        foreach (var point in points)
        {
            bool laserOn = point.LaserEn;
            var current = new Pnt(point.XMm, point.YMm, 0);
            if (laserOn)
            {
                if (run.Count == 0 || DistanceSquared(run[^1], current) > 1e-10)
                    run.Add(current);
            }
            else
            {
                // A laser-off point closes the current run; a run of one point becomes a dot
                // marker.
                FlushEchoRun(result, run);
            }
        }
        // Flushes the last run, since the echo may end with the laser on.
        FlushEchoRun(result, run);
        return result;
    }

    /// <summary>
    /// Joins the points of all tracks into one list, skipping tracks with no point list.
    /// </summary>
    private static List<Pnt> FlattenTrackPoints(IReadOnlyList<LaserTrack> tracks)
    {
        var result = new List<Pnt>();
        if (tracks == null)
            return result;
        foreach (var track in tracks)
        {
            if (track?.Points != null)
                result.AddRange(track.Points);
        }
        return result;
    }

    /// <summary>
    /// Adds the run as a polyline (a copy, since the run list is cleared and reused) or, for a
    /// single point, as a fallback-size dot marker, then clears it.
    /// </summary>
    private static void FlushEchoRun(
        List<IReadOnlyList<Pnt>> result,
        List<Pnt> run)
    {
        if (run == null || run.Count == 0)
            return;
        if (run.Count == 1)
            AddPointPreviewMarker(result, run[0], DotPreviewFallbackHalfMm);
        else
            result.Add(run.ToList());
        run.Clear();
    }

    /// <summary>
    /// Full 3D squared distance; callers compare it with squared tolerances to avoid square roots.
    /// </summary>
    private static double DistanceSquared(Pnt a, Pnt b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        double dz = a.Z - b.Z;
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>
    /// Turns each prepared divide segment into projected tracks, skipping disabled pens, and
    /// prepends a laser-off lead-in so the preview shows where the laser actually turns on.
    /// Segments without exposure keep an empty track list but still carry their rotation.
    /// </summary>
    private static List<PreviewTrackSegment> BuildRotaryDivideActualTrackSegments(
        IReadOnlyList<RotaryDividePreparedSegment> segments,
        Body paramBody,
        Ext.ExtensionAxisConfig config)
    {
        var result = new List<PreviewTrackSegment>();
        if (segments == null)
            return result;

        foreach (var segment in segments)
        {
            if (segment == null)
                continue;
            var tracks = segment.HasExposure
                ? BuildShapeActualTracks(segment.Shape, paramBody, true)
                : new List<LaserTrack>();
            const double segmentGripDepthMm = 0.002;
            // The work diameter is read from config; the projection is applied even to empty track
            // lists.
            RotaryCylindricalProjection.ApplyInPlace(tracks, config.WorkDiameter, segmentGripDepthMm);
            // The lead-in is measured from the body's pen parameters and the projected tracks.
            double leadInMm = ComputeLaserOnLeadInMm(tracks, paramBody);
            int leadInCount = PrependLaserOffLeadIn(tracks, leadInMm);
            if (leadInCount > 0)
                RotaryAxisDesktopLog.Log($"[PreviewTrace][LEAD_IN] label={segment.Label ?? ""}, leadIn={leadInMm:F6}mm, tracks={leadInCount}");
            result.Add(new PreviewTrackSegment
            {
                Tracks = tracks,
                MoveAfterDegrees = segment.MoveAfterDegrees,
                Index = segment.Index,
                Label = segment.Label
            });
        }

        // If no segment has tracks, the whole list is dropped so the plan builder returns an empty
        // plan.
        if (!result.Any(s => s.Tracks.Count > 0))
            return new List<PreviewTrackSegment>();
        return result;
    }

    /// <summary>
    /// Builds the preview tracks for one angle item: clone, capture its process snapshot, filter,
    /// stitch, project onto the work diameter, then apply shape and pen parameters and any explicit
    /// object process, and filter again. Any exception yields an empty list, and the plan then
    /// skips the item.
    /// </summary>
    private static List<LaserTrack> BuildRotAngleItemActualTracks(RotAngleMarkItem item, Ext.ExtensionAxisConfig config)
    {
        if (item?.Tracks == null || item.Tracks.Count == 0)
            return new List<LaserTrack>();
        try
        {
            var source = item.Source as Body;
            var shape = item.SourceShape ?? source?.Shape;
            var tracks = CloneTracksForPreview(item.Tracks);
            // Captured on the cloned tracks before filtering and stitching change them.
            ObjectProcessSnapshot.EnsureCaptured(RotaryMarkHelper.ObjectProcessSource(item), tracks);
            var stitched = SketchConverter.StitchAdjacentTracks(
                ObjectMarkingParticipation.FilterTracks(tracks));
            if (stitched == null || stitched.Count == 0)
                return new List<LaserTrack>();
            RotaryCylindricalProjection.ApplyInPlace(stitched, config.WorkDiameter, 0.002);
            LaserTrackParameterApplier.ApplyForShape(stitched, shape, GetPen(ResolvePenIndex(item)));
            RotaryMarkHelper.ApplyExplicitObjectTrackProcess(
                stitched,
                RotaryMarkHelper.ObjectProcessSource(item),
                GetPen(ResolvePenIndex(item)),
                shape);
            // Filtered a second time because parameter and process application can change which
            // tracks take part.
            return ObjectMarkingParticipation.FilterTracks(stitched);
        }
        catch
        {
            return new List<LaserTrack>();
        }
    }

    /// <summary>
    /// Uses the same group builder as the batch echo, so the fallback tracks match the tracks sent
    /// to the echo; the groups' tracks are flattened into one list.
    /// </summary>
    private static List<LaserTrack> BuildRotAngleBatchActualTracks(IReadOnlyList<RotAngleMarkItem> items, Ext.ExtensionAxisConfig config)
    {
        var tracks = new List<LaserTrack>();
        if (items == null)
            return tracks;

        var doc = CoreContext.Current?.Document;
        var pens = doc?.Pens;

        var groups = RotaryMarkHelper.BuildItemTrackGroups(
            items,
            pens,
            config,
            laserType: LaserDeviceState.CurrentType,
            labelPrefix: "Preview actual tracks",
            isPreview: true);
        foreach (var group in groups)
        {
            tracks.AddRange(group.Tracks);
        }
        return tracks;
    }

    /// <summary>
    /// Generates stroke tracks for a shape, stitches adjacent tracks, and applies the body's pen
    /// parameters. Returns an empty list for a null shape, when skipDisabledPen is set and the pen
    /// is disabled, or on any exception.
    /// </summary>
    private static List<LaserTrack> BuildShapeActualTracks(
        TopoDS_Shape shape,
        Body paramBody,
        bool skipDisabledPen)
    {
        if (shape == null || shape.IsNull())
            return new List<LaserTrack>();

        // A missing body uses pen 0.
        int penIdx = paramBody?.PenNumber ?? 0;
        var pen = CoreContext.Current?.Document?.Pens?.GetPen(penIdx);
        if (skipDisabledPen && pen != null && !pen.IsEnabled)
            return new List<LaserTrack>();

        try
        {
            _ = new SketchConverter();
            var tracks = RotaryWorkAreaSession.ShapeStrokes(shape);
            if (tracks == null || tracks.Count == 0)
                return new List<LaserTrack>();
            // Null tracks are removed before stitching.
            tracks = SketchConverter.StitchAdjacentTracks(tracks.Where(t => t != null).ToList());
            if (tracks == null || tracks.Count == 0)
                return new List<LaserTrack>();

            LaserTrackParameterApplier.Apply(tracks, paramBody, pen);
            return ObjectMarkingParticipation.FilterTracks(tracks);
        }
        catch
        {
            return new List<LaserTrack>();
        }
    }

    /// <summary>
    /// Computes how far the head travels during the effective laser-on delay, in mm, so a laser-off
    /// lead-in of that length can be drawn. Gives 0 in vector point mode, with no delay, or with no
    /// speed; for example 200 µs delay minus 50 µs lag at 1000 mm/s gives 150 × 1000 / 1e6 = 0.15
    /// mm.
    /// </summary>
    private static double ComputeLaserOnLeadInMm(
        IReadOnlyList<LaserTrack> tracks,
        Body body)
    {
        if (tracks == null || tracks.Count == 0)
            return 0;

        var pen = GetPen(body);
        bool vectorPointMode = pen?.VectorPointMode
            ?? (body?.Shape as IEngravable)?.Engraving?.VectorPointMode
            ?? false;
        if (vectorPointMode)
            return 0;

        var (_, groupSpeed, _, session) = MarkJobBuilder.ExtractParamsForGroup(
            body, pen, currentLaserType: LaserDeviceState.CurrentType);
        // The track fallback uses the first marking line track's on-delay, and 0 when there is
        // none.
        double trackDelay = tracks
            .Where(t => t != null && t.MarkSpeed > 0 && !t.IsDotMode && !t.IsPointCloud)
            .Select(t => t.LaserOnDelay)
            .FirstOrDefault();
        // Session values win over track values whenever they are present, even when they are zero.
        double delay = session?.LaserOnDelayUs ?? trackDelay;
        double lag = session?.LaserOnLagUs ?? 0;
        double effectiveDelay = Math.Max(0, delay - lag);
        if (effectiveDelay <= 1e-9)
            return 0;
        // The group speed is used when positive; otherwise the first track with a positive mark
        // speed.
        double speedMmPerS = groupSpeed > 0
            ? groupSpeed
            : tracks.Where(t => t != null && t.MarkSpeed > 0).Select(t => t.MarkSpeed).FirstOrDefault();
        if (!(speedMmPerS > 1e-9))
            return 0;
        return effectiveDelay * speedMmPerS / 1_000_000.0;
    }

    /// <summary>
    /// Extends each marking line track backwards by leadInMm along its first segment and returns
    /// how many tracks changed. Point, dot, jump and one-point tracks are left alone, as are tracks
    /// whose first two points coincide.
    /// </summary>
    private static int PrependLaserOffLeadIn(
        IReadOnlyList<LaserTrack> tracks,
        double leadInMm)
    {
        if (tracks == null || leadInMm <= 1e-9)
            return 0;

        int changed = 0;
        foreach (var track in tracks)
        {
            if (track?.Points == null || track.Points.Count < 2)
                continue;
            if (track.MarkSpeed <= 0 || track.IsDotMode || track.IsPointCloud)
                continue;

            var p0 = track.Points[0];
            var p1 = track.Points[1];
            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            double dz = p1.Z - p0.Z;
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (len <= 1e-9)
                continue;

            // For p0 (0,0,0), p1 (3,4,0) and a 0.15 mm lead-in the unit direction is (0.6,0.8,0),
            // so (-0.09,-0.12,0) is inserted in front; the track's own point list is modified.
            track.Points.Insert(
                0,
                new Pnt(
                    p0.X - dx / len * leadInMm,
                    p0.Y - dy / len * leadInMm,
                    p0.Z - dz / len * leadInMm));
            changed++;
        }
        return changed;
    }

    /// <summary>
    /// Shifts text segment i by i × MisalignmentCompensation in Y, so segment 3 with 0.05 moves
    /// 0.15 mm. Segment 0, a null shape, zero compensation, a failed transform or an exception
    /// return the shape unchanged.
    /// </summary>
    private static TopoDS_Shape ApplyMisalignmentCompensation(
        TopoDS_Shape shape,
        int segmentIndex,
        Ext.ExtensionAxisConfig config)
    {
        double compensation = config?.MisalignmentCompensation ?? 0.0;
        if (shape == null || shape.IsNull() || segmentIndex <= 0 || Math.Abs(compensation) < 1e-9)
            return shape;

        try
        {
            Trsf translation = default;
            translation.SetTranslation(new Vec(0.0, segmentIndex * compensation, 0.0));
            // Copy is true, so the result is a new shape and the segment's own shape keeps its
            // geometry.
            var transform = new BRepBuilderAPI_Transform(shape, translation, Copy: true);
            return transform.IsDone() ? transform.Shape() : shape;
        }
        catch
        {
            return shape;
        }
    }
    /// <summary>
    /// Looks up the pen by the body's pen number, falling back to pen 0 when there is no body.
    /// </summary>
    private static PenConfig GetPen(Body body)
    {
        return GetPen(body?.PenNumber ?? 0);
    }

    /// <summary>
    /// Returns null when there is no current document or pen table.
    /// </summary>
    private static PenConfig GetPen(int penIdx)
    {
        return CoreContext.Current?.Document?.Pens?.GetPen(penIdx);
    }

    /// <summary>
    /// An item pen index of zero or more wins; otherwise the source body's pen number; otherwise
    /// pen 0.
    /// </summary>
    private static int ResolvePenIndex(RotAngleMarkItem item)
    {
        if (item != null && item.PenIndex >= 0)
            return item.PenIndex;
        return (item?.Source as Body)?.PenNumber ?? 0;
    }

    /// <summary>
    /// Null tracks are removed, and each remaining track is deep-cloned.
    /// </summary>
    private static List<LaserTrack> CloneTracksForPreview(IEnumerable<LaserTrack> tracks)
    {
        if (tracks == null)
            return new List<LaserTrack>();
        return tracks.Where(t => t != null).Select(CloneTrackForPreview).ToList();
    }

    private static LaserTrack CloneTrackForPreview(LaserTrack source)
    {
        return source?.DeepClone();
    }

    /// <summary>
    /// Clamped track estimate when the item has tracks, otherwise a shape-based estimate.
    /// </summary>
    private static double EstimateMarkItemMilliseconds(RotAngleMarkItem item)
    {
        if (item?.Tracks is { Count: > 0 })
            return Math.Clamp(EstimateTracksMilliseconds(item.Tracks), 350, 2500);
        return EstimateShapeMarkMilliseconds(item?.Shape);
    }

    /// <summary>
    /// Item tracks are drawn directly when present; otherwise the shape is converted to tracks
    /// first.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Pnt>> MarkItemToPolylines(RotAngleMarkItem item)
    {
        if (item?.Tracks is { Count: > 0 })
            return TracksToPolylines(item.Tracks);
        return ShapeToPolylines(item?.Shape);
    }

    /// <summary>
    /// Joins the polylines of all items in order, skipping items that give null.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Pnt>> MarkItemsToPolylines(IReadOnlyList<RotAngleMarkItem> items)
    {
        var result = new List<IReadOnlyList<Pnt>>();
        if (items == null)
            return result;
        foreach (var item in items)
        {
            var polylines = MarkItemToPolylines(item);
            if (polylines != null)
                result.AddRange(polylines);
        }
        return result;
    }

    /// <summary>
    /// Fallback polyline builder from track geometry: point and dot tracks become cross markers
    /// sized from their own spacing, one-point tracks a fallback-size marker, and other tracks a
    /// copied polyline.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Pnt>> TracksToPolylines(IReadOnlyList<LaserTrack> tracks)
    {
        var result = new List<IReadOnlyList<Pnt>>();
        if (tracks == null)
            return result;
        foreach (var track in tracks)
        {
            if (track?.Points == null || track.Points.Count == 0)
                continue;
            if (track.IsPointCloud || track.IsDotMode)
            {
                double halfMm = EstimatePointPreviewHalfMm(track.Points);
                foreach (var p in track.Points)
                    AddPointPreviewMarker(result, p, halfMm);
                continue;
            }
            // A line track with one point cannot be drawn as a line, so it is drawn as a dot.
            if (track.Points.Count < 2)
            {
                AddPointPreviewMarker(result, track.Points[0], DotPreviewFallbackHalfMm);
                continue;
            }
            // Points are copied into a new list, so the preview never shares the track's point
            // list.
            result.Add(track.Points.Select(p => new Pnt(p.X, p.Y, p.Z)).ToList());
        }
        return result;
    }

    /// <summary>
    /// Draws a dot as four strokes through the point: horizontal and vertical of half-length half,
    /// and two diagonals of 0.72 × half per axis. With half 0.5 the diagonals run from -0.36 to
    /// +0.36 in X and Y.
    /// </summary>
    private static void AddPointPreviewMarker(
        List<IReadOnlyList<Pnt>> result,
        Pnt point,
        double halfMm)
    {
        // Whatever the caller passes, the size is held within the min and max dot limits.
        double half = Math.Clamp(halfMm, DotPreviewMinHalfMm, DotPreviewMaxHalfMm);
        double inner = half * 0.72;
        result.Add(new List<Pnt>
        {
            new Pnt(point.X - half, point.Y, point.Z),
            new Pnt(point.X + half, point.Y, point.Z)
        });
        result.Add(new List<Pnt>
        {
            new Pnt(point.X, point.Y - half, point.Z),
            new Pnt(point.X, point.Y + half, point.Z)
        });
        result.Add(new List<Pnt>
        {
            new Pnt(point.X - inner, point.Y - inner, point.Z),
            new Pnt(point.X + inner, point.Y + inner, point.Z)
        });
        result.Add(new List<Pnt>
        {
            new Pnt(point.X - inner, point.Y + inner, point.Z),
            new Pnt(point.X + inner, point.Y - inner, point.Z)
        });
    }

    /// <summary>
    /// Estimates a marker half-size from point density: the larger side of the bounding box divided
    /// by the square root of the point count, times the pitch factor, then clamped. For 100 points
    /// spanning 10 mm this gives 10 / 10 × 0.34 = 0.34 mm.
    /// </summary>
    private static double EstimatePointPreviewHalfMm(IReadOnlyList<Pnt> points)
    {
        // One point or none has no spacing, so the fallback size is used.
        if (points == null || points.Count <= 1)
            return DotPreviewFallbackHalfMm;

        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;
        foreach (var p in points)
        {
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
        }

        double diagonal = Math.Max(maxX - minX, maxY - minY);
        // All points on one spot (span at or below 1e-6) or non-finite coordinates also use the
        // fallback.
        if (!double.IsFinite(diagonal) || diagonal <= 1e-6)
            return DotPreviewFallbackHalfMm;
        double estimated = diagonal / Math.Max(1.0, Math.Sqrt(points.Count)) * DotPreviewPitchFactor;
        return Math.Clamp(estimated, DotPreviewMinHalfMm, DotPreviewMaxHalfMm);
    }

    /// <summary>
    /// Converts a shape with a default conversion setting, stitches the tracks and draws them;
    /// returns an empty list on null shape, no tracks or any exception.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<Pnt>> ShapeToPolylines(TopoDS_Shape shape)
    {
        if (shape == null || shape.IsNull())
            return Array.Empty<IReadOnlyList<Pnt>>();
        try
        {
            var converter = new SketchConverter();
            var tracks = converter.ConvertShapeToTracks(shape, default);
            if (tracks == null || tracks.Count == 0)
                return Array.Empty<IReadOnlyList<Pnt>>();
            tracks = SketchConverter.StitchAdjacentTracks(tracks);
            return TracksToPolylines(tracks);
        }
        catch
        {
            return Array.Empty<IReadOnlyList<Pnt>>();
        }
    }

    /// <summary>
    /// Estimates a batch duration from all item tracks between 350 and 3500 ms; when no item has
    /// tracks, the per-shape estimates are summed and held in the same range. An empty item list
    /// gives 350.
    /// </summary>
    private static double EstimateMarkItemsMilliseconds(IReadOnlyList<RotAngleMarkItem> items)
    {
        if (items == null || items.Count == 0)
            return 350;
        var tracks = new List<LaserTrack>();
        foreach (var item in items)
        {
            if (item?.Tracks != null)
                tracks.AddRange(item.Tracks.Where(t => t != null));
        }
        if (tracks.Count > 0)
            return Math.Clamp(EstimateTracksMilliseconds(tracks), 350, 3500);

        double sum = 0;
        foreach (var item in items)
            sum += EstimateShapeMarkMilliseconds(item?.Shape);
        return Math.Clamp(sum, 350, 3500);
    }

    /// <summary>
    /// Duration of a shape converted to tracks, between 350 and 2500 ms; 350 for a null shape or no
    /// tracks, and 650 when conversion throws.
    /// </summary>
    private static double EstimateShapeMarkMilliseconds(TopoDS_Shape shape)
    {
        if (shape == null || shape.IsNull())
            return 350;
        try
        {
            var converter = new SketchConverter();
            var tracks = converter.ConvertShapeToTracks(shape, default);
            if (tracks == null || tracks.Count == 0)
                return 350;
            tracks = SketchConverter.StitchAdjacentTracks(tracks);
            return Math.Clamp(EstimateTracksMilliseconds(tracks), 350, 2500);
        }
        catch
        {
            return 650;
        }
    }

    /// <summary>
    /// Rough marking time in ms: jump distance between tracks at jump speed, marking length at mark
    /// speed, a per-point dwell for dot tracks, and the track delays, which are divided by 1000 as
    /// if given in µs. A 10 mm line at 2000 mm/s adds 5 ms.
    /// </summary>
    private static double EstimateTracksMilliseconds(IReadOnlyList<LaserTrack> tracks)
    {
        if (tracks == null || tracks.Count == 0)
            return 0;

        double total = 0;
        Pnt? cursor = null;
        foreach (var track in tracks)
        {
            if (track == null)
                continue;
            // Delay-only tracks add their DelayMs and do not move the cursor.
            if (track.IsDelayOnly)
            {
                total += Math.Max(0, track.DelayMs);
                continue;
            }
            var points = track.Points;
            if (points == null || points.Count == 0)
                continue;

            // Missing speeds fall back to 5000 mm/s for jumps and 2000 mm/s for marking.
            double jumpSpeed = track.JumpSpeed > 0 ? track.JumpSpeed : 5000;
            double markSpeed = track.MarkSpeed > 0 ? track.MarkSpeed : 2000;
            // No jump time is counted before the first track with points.
            if (cursor.HasValue)
                total += cursor.Value.Distance(points[0]) / jumpSpeed * 1000.0;
            total += (track.JumpDelay + track.LaserOnDelay) / 1000.0;
            if (track.IsPointCloud || track.IsDotMode)
            {
                // Each dot takes at least 1 ms, even when DotDurationMs is zero or negative.
                total += points.Count * Math.Max(1.0, track.DotDurationMs);
            }
            else
            {
                for (int i = 1; i < points.Count; i++)
                    total += points[i - 1].Distance(points[i]) / markSpeed * 1000.0;
            }
            total += (track.LaserOffDelay + track.MarkDelay) / 1000.0;
            // The cursor is the last point of the track, so the next jump is measured from there.
            cursor = points[^1];
        }
        return total;
    }

    /// <summary>
    /// Converts an angle to a pulse count and estimates the pulse profile time, falling back to
    /// 1000 ms per 180 degrees when that estimate fails. The result is held between 220 and 2200
    /// ms, so even a one-pulse move previews for 220 ms.
    /// </summary>
    private static double EstimateRotationMilliseconds(double angleDegrees, Ext.ExtensionAxisConfig config)
    {
        double degrees = Math.Abs(angleDegrees);
        if (degrees <= 1e-9)
            return 0;

        double pulsesPerRev = EstimatePulsesPerRevolution(config);
        double pulses = degrees / 360.0 * pulsesPerRev;

        double plan = EstimatePulseMoveMilliseconds(pulses, config);
        if (plan <= 0 || double.IsNaN(plan) || double.IsInfinity(plan))
            plan = degrees / 180.0 * 1000.0;
        return Math.Clamp(plan, 220, 2200);
    }

    /// <summary>
    /// Effective pulses per revolution: configured pulses (3200 when not positive, truncated to an
    /// integer) times reduction ratio and scale compensation, each taken as 1 when not positive. A
    /// null config gives 12800; 3200 × 2 × 1 gives 6400.
    /// </summary>
    private static double EstimatePulsesPerRevolution(Ext.ExtensionAxisConfig config)
    {
        if (config == null)
            return 12800;
        var rr = config.ReductionRatio > 1e-9 ? config.ReductionRatio : 1.0;
        var sc = config.ScaleCompensation > 1e-9 ? config.ScaleCompensation : 1.0;
        return (config.PulsesPerRevolution > 0 ? (int)config.PulsesPerRevolution : 3200) * rr * sc;
    }

    /// <summary>
    /// Trapezoid-profile time for a pulse move, treating speeds as pulses per second and
    /// AccelTime/DecelTime as ms to ramp between start and target speed. With start 1000, target
    /// 5000 and 100 ms ramps, each ramp covers 300 pulses, so 1600 pulses take 0.1 + 1000/5000 +
    /// 0.1 = 0.4 s.
    /// </summary>
    private static double EstimatePulseMoveMilliseconds(double pulses, Ext.ExtensionAxisConfig config)
    {
        if (pulses <= 0)
            return 0;
        // Missing speeds fall back to 500 minimum and 20000 maximum; the maximum is never below
        // the minimum.
        double minSpeed = Math.Max(1.0, config?.MinSpeed ?? 500);
        double maxSpeed = Math.Max(minSpeed, config?.MaxSpeed ?? 20000);
        // RunSpeed sets the target when positive; otherwise the maximum speed is used; either way
        // it is held within min..max.
        double target = (config?.RunSpeed ?? 0) > 0 ? (config!.RunSpeed) : maxSpeed;
        target = Math.Clamp(target, minSpeed, maxSpeed);
        // The start speed is held between the minimum and the target, so it never exceeds the
        // cruise speed.
        double start = (config?.StartSpeed ?? 0) > 0 ? (config!.StartSpeed) : minSpeed;
        start = Math.Clamp(start, minSpeed, target);
        double accel = Math.Max(0.0, config?.AccelTime ?? 0.0) / 1000.0;
        double decel = Math.Max(0.0, config?.DecelTime ?? 0.0) / 1000.0;

        // Without a speed difference there is nothing to ramp, so the move runs at constant target
        // speed.
        if (target - start < 1e-6)
            return pulses / target * 1000.0;

        // A zero ramp time means an instant speed change, marked as infinite acceleration with
        // zero ramp distance.
        double a = accel > 1e-6 ? (target - start) / accel : double.PositiveInfinity;
        double d = decel > 1e-6 ? (target - start) / decel : double.PositiveInfinity;
        double dAccel = double.IsInfinity(a)
            ? 0
            : (target * target - start * start) / (2.0 * a);
        double dDecel = double.IsInfinity(d)
            ? 0
            : (target * target - start * start) / (2.0 * d);
        // Long enough to reach the target: ramp times plus cruise distance at target speed.
        if (pulses >= dAccel + dDecel)
        {
            double cruise = pulses - dAccel - dDecel;
            return ((accel + cruise / target + decel) * 1000.0);
        }

        // Too short to reach the target with both ramps instant cannot occur from the check above,
        // but the constant-speed time is used anyway.
        if (double.IsInfinity(a) && double.IsInfinity(d))
            return pulses / target * 1000.0;
        // Only deceleration is finite: time to cover the distance while changing speed at rate d
        // from the start speed.
        if (double.IsInfinity(a))
            return ((Math.Sqrt(start * start + 2.0 * d * pulses) - start) / d) * 1000.0;
        if (double.IsInfinity(d))
            return ((Math.Sqrt(start * start + 2.0 * a * pulses) - start) / a) * 1000.0;
        // Triangle profile: the peak squared speed is where the up and down ramps meet. With start
        // 1000, both rates 40000 and 400 pulses, vStar is 1e6 + 400 × 40000 = 17e6, the peak about
        // 4123, and the time about 2 × 3123 / 40000 ≈ 156 ms.
        double vStar = start * start + pulses / (1.0 / (2.0 * a) + 1.0 / (2.0 * d));
        double peak = Math.Sqrt(Math.Max(start * start, vStar));
        return (((peak - start) / a + (peak - start) / d) * 1000.0);
    }


    /// <summary>
    /// Result of a successful trajectory echo: polylines to draw and the hold time already held
    /// between 350 and 3500 ms.
    /// </summary>
    private sealed class BoardEchoMark
    {
        public IReadOnlyList<IReadOnlyList<Pnt>> Polylines { get; init; } = Array.Empty<IReadOnlyList<Pnt>>();
        public double DurationMilliseconds { get; init; }
    }

    /// <summary>
    /// Tracks the axis the way the board would: the commanded logical angle is kept exactly, the
    /// position is kept in whole pulses, and each commit moves by the difference of the rounded
    /// pulse targets. Rounding errors therefore do not build up over many moves.
    /// </summary>
    private sealed class RotaryPreviewMotionState
    {
        private readonly Ext.ExtensionAxisConfig _config;
        private readonly double _pulsesPerRev;
        /// <summary>
        /// Exact sum of all committed logical angles, including moves that rounded to zero pulses.
        /// </summary>
        private double _cmdAngleDeg;
        /// <summary>
        /// Pulse position rounded from the commanded angle; changes only when a commit moves at
        /// least one pulse.
        /// </summary>
        private long _posPulses;

        public RotaryPreviewMotionState(
            Ext.ExtensionAxisConfig config,
            double initialLogicalAngleDegrees)
        {
            _config = config;
            _pulsesPerRev = EstimatePulsesPerRevolution(config);
            _cmdAngleDeg = initialLogicalAngleDegrees;
            // The starting pulse count is rounded from the initial angle with Math.Round's default
            // banker's rounding; with no usable pulses per revolution it is zero.
            _posPulses = _pulsesPerRev > 1e-9
                ? (long)Math.Round(initialLogicalAngleDegrees / 360.0 * _pulsesPerRev)
                : 0;
            // After construction, CurrentPhysicalAngle only changes by the physical deltas added
            // in Commit.
            CurrentPhysicalAngle = PhysicalAngleFromPulses(_posPulses);
        }

        public double CurrentPhysicalAngle { get; private set; }

        /// <summary>
        /// Commits a relative logical move and returns its echo. With 6400 pulses per revolution,
        /// committing 0.03 degrees from 0 rounds 0.533 to 1 pulse (0.05625 degrees); a second 0.03
        /// gives a target of 0.06 degrees, which rounds 1.067 to 1, so that move has zero pulses
        /// and leaves the angle unchanged.
        /// </summary>
        public V3RotaryMoveEcho Commit(double angleDeg)
        {
            long oldPulses = _posPulses;
            double newCmdAngle = _cmdAngleDeg + angleDeg;
            // The target pulse count comes from the total commanded angle, not from the delta,
            // which keeps later moves tied to the exact command.
            long newPulses = _pulsesPerRev > 1e-9
                ? (long)Math.Round(newCmdAngle / 360.0 * _pulsesPerRev)
                : _posPulses;
            long deltaPulses = newPulses - _posPulses;
            _cmdAngleDeg = newCmdAngle;
            // A zero-pulse move counts as the positive direction; InvertDirection flips the bit
            // sent to the driver.
            bool logicalDirection = deltaPulses >= 0;
            bool directionBit = _config?.InvertDirection == true ? !logicalDirection : logicalDirection;
            // The pulse count is capped at uint.MaxValue before the cast.
            uint pulses = (uint)Math.Min(Math.Abs(deltaPulses), uint.MaxValue);
            // The quantized delta is what the rounded pulses actually turn, in logical degrees.
            double quantizedDelta = _pulsesPerRev > 1e-9
                ? deltaPulses / _pulsesPerRev * 360.0
                : 0;
            // The physical delta carries the inverted sign when InvertDirection is set, matching
            // the sign used for the initial angle.
            double physicalDelta = PreviewDirectionSign(_config) * quantizedDelta;
            // Only real pulse motion moves the position and the displayed angle.
            if (deltaPulses != 0)
            {
                _posPulses = newPulses;
                CurrentPhysicalAngle += physicalDelta;
            }
            // The register value is built only for moves with pulses and is 0 otherwise.
            return new V3RotaryMoveEcho
            {
                LogicalDeltaDegrees = angleDeg,
                QuantizedLogicalDeltaDegrees = quantizedDelta,
                PhysicalDeltaDegrees = physicalDelta,
                PulsesPerRevolution = _pulsesPerRev,
                StartPositionPulses = oldPulses,
                EndPositionPulses = _posPulses,
                Pulses = pulses,
                DirectionBit = directionBit,
                InvertDirection = _config?.InvertDirection ?? false,
                MoveRegisterValue = pulses > 0
                    ? Ext.RotaryAxisV3Driver.BuildMoveValue(directionBit, pulses)
                    : 0
            };
        }

        /// <summary>
        /// Converts pulses to degrees with the direction sign; 0 when pulses per revolution is
        /// unusable.
        /// </summary>
        private double PhysicalAngleFromPulses(long pulses)
        {
            if (_pulsesPerRev <= 1e-9)
                return 0;
            return PreviewDirectionSign(_config) * pulses / _pulsesPerRev * 360.0;
        }
    }

    /// <summary>
    /// One divide segment after track generation: its preview tracks (possibly empty), the rotation
    /// after it, and its index and label for step names.
    /// </summary>
    private sealed class PreviewTrackSegment
    {
        public IReadOnlyList<LaserTrack> Tracks { get; init; } = Array.Empty<LaserTrack>();
        public double MoveAfterDegrees { get; init; }
        public int Index { get; init; }
        public string Label { get; init; }
    }
}
