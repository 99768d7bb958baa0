/*
 * Builds the segmented rotary marking job. Bodies are layer-filtered and their auto text is
 * prepared, then they become laser tracks, optionally clipped to the work area. For each divide
 * segment the tracks are clipped again, moved into segment coordinates and packed into pen groups.
 * BuildItemTrackGroups splits tracks into runs that share one process snapshot and turns each run
 * into a group through ExtractLegacyProcessParams and ApplyFrozenObjectProcess.
 * BuildLegacyProcessGroups runs the same run logic over one plain track list. The auto-text state
 * is disposed here only when preparation throws; on success it passes to the returned
 * DivideWorkpiece.
 */
using System.Windows;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// Rotary (revolving-device) mark-assembly helpers.
    /// </summary>
    public static partial class RotaryMarkHelper
    {
        /// <summary>
        /// Cancellation is checked once per body while auto text is prepared and once per segment
        /// while clipping, so a cancelled job stops between those steps. It never stops in the
        /// middle of a body's tracks.
        /// </summary>
        internal static DivideWorkpiece PrepareDivideWorkpiece(
            IReadOnlyList<Body> bodies,
            Func<IReadOnlyList<RotaryDividePreparedSegment>> prepareSegments,
            RotaryWorkArea? area,
            ExtensionAxisConfig config,
            CancellationToken ct)
        {
            // Every later step works on this filtered list, so a body removed by the layer output
            // policy yields no tracks and no groups.
            bodies = LayerOutputPolicy.Filter(bodies);
            // Disposed only in the catch block. On success the DivideWorkpiece built at the end
            // receives it, so the caller must not dispose it here.
            var autoTextState = new AutoTextMarkingState();
            try
            {
                SketchConverter converter;
                using (new LayerIoSnapshotScope(bodies))
                {
                    // Membership is by instance, not by value, and one set is passed to every
                    // body's call, so state gathered for earlier bodies is visible when later
                    // bodies are prepared.
                    var activeAutoText = new HashSet<AutoTextConfig>(ReferenceEqualityComparer.Instance);
                    foreach (var body in bodies)
                    {
                        ct.ThrowIfCancellationRequested();
                        MarkJobBuilder.PrepareBodyAutoText(body, activeAutoText, autoTextState);
                    }

                    // Segments are requested only after auto text has been prepared for every
                    // body, and still inside the snapshot scope.
                    var segments = prepareSegments();
                    converter = new SketchConverter();
                    // These unclipped tracks are kept apart because output is attributed back to
                    // them at the end of this method.
                    var bodyTracks = bodies
                        .Select(body => (body, Tracks: converter.ConvertBodyToTracks(body)))
                        .ToArray();
                    // Without a work area each track is deep-cloned, so clippedBodyTracks never
                    // shares a track instance with bodyTracks.
                    var clippedBodyTracks = bodyTracks
                        .Select(source => (source.body,
                            Tracks: area?.ClipTracks(source.Tracks, out _) ??
                                    source.Tracks.Select(track => track.DeepClone()).ToList()))
                        .ToArray();
                    // Pens may be null when there is no current document. Group building then
                    // falls back to the shape's engraving values or the fixed defaults.
                    var pens = CoreContext.Current?.Document?.Pens;
                    var prepared = new List<SegmentedRotaryMarkSegment>();
                    // Shared across all segments and bodies and compared by reference. Each wait,
                    // output or delay track is therefore emitted at most once in the whole job.
                    var objectOutputTracks = new HashSet<LaserTrack>(ReferenceEqualityComparer.Instance);
                    for (int index = 0; index < segments.Count; index++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var segment = segments[index];
                        var groups = new List<TELVIBEXPenGroup>();
                        // A segment without exposure keeps an empty group list and is later marked
                        // motion-only.
                        if (segment.HasExposure)
                        {
                            foreach (var source in clippedBodyTracks)
                            {
                                var clippedTracks = new List<LaserTrack>();
                                // Buffers wait, output and delay tracks until a later geometry
                                // track in this body produces clipped output in this segment. If
                                // none does, they are dropped for this segment and may still
                                // appear in a later one.
                                var sidePathStateTracks = new List<LaserTrack>();
                                // Counts points per body per segment. The checks below reject more
                                // than 2,000,000 points, or adding a track once clippedTracks
                                // already holds 200,000 entries, including cloned state tracks.
                                long cumulativePoints = 0;
                                foreach (var original in source.Tracks)
                                {
                                    // SCRIPTWAIT-ROTARY-DESIGN-v2 §4.1: preserve scheduled
                                    // WAIT/發光 where its time position can be defined but
                                    // exclude it from the current segment's geometry quota.
                                    if (original.IsInputWait || original.IsOutputWrite ||
                                        original.IsDelayOnly)
                                    {
                                        sidePathStateTracks.Add(original);
                                        continue;
                                    }
                                    // The last-segment flag is true only at the final index; with
                                    // 3 segments that is index 2.
                                    var clipped = RotaryTextSplitter.ClipSourceTracks(
                                        new[] { original },
                                        segment.ClipMin,
                                        segment.ClipMax,
                                        index + 1 == segments.Count,
                                        segment.FlattenStrokeZ);
                                    // When nothing survives clipping, buffered state tracks stay
                                    // pending for the next geometry track.
                                    if (clipped.Count == 0) continue;
                                    foreach (var sideState in sidePathStateTracks)
                                    {
                                        // Add returns false for a track already emitted in an
                                        // earlier segment or body. A clone is added so the source
                                        // track is not shared with the output.
                                        if (!objectOutputTracks.Add(sideState)) continue;
                                        clippedTracks.Add(sideState.DeepClone());
                                    }
                                    sidePathStateTracks.Clear();
                                    foreach (var track in clipped)
                                    {
                                        cumulativePoints += track.Points.Count;
                                        if (cumulativePoints > 2_000_000 ||
                                            clippedTracks.Count >= 200_000)
                                            throw new InvalidOperationException(
                                                "Rotary clipping exceeds the x86 geometry budget.");
                                        // Points are rewritten in place on the clipped track.
                                        // State tracks added above are not transformed.
                                        for (int i = 0; i < track.Points.Count; i++)
                                            track.Points[i] = track.Points[i]
                                                .Transformed(segment.SourceToSegment);
                                        clippedTracks.Add(track);
                                    }
                                }
                                // A body with nothing in this segment adds no groups.
                                if (clippedTracks.Count == 0) continue;

                                // Each body is grouped alone as one item, with the segment label
                                // as the group label.
                                var sourceGroups = BuildItemTrackGroups(
                                    new[]
                                    {
                                        new RotAngleMarkItem
                                        {
                                            Source = source.body,
                                            SourceShape = source.body.Shape,
                                            PenIndex = source.body.PenNumber,
                                            Tracks = clippedTracks,
                                            Name = source.body.Name
                                        }
                                    },
                                    pens,
                                    config,
                                    LaserDeviceState.CurrentType,
                                    segment.Label,
                                    true);
                                // The pen is looked up once per body. It feeds the lead-in length
                                // prepended to each of that body's groups.
                                var pen = pens?.GetPen(source.body.PenNumber);
                                foreach (var group in sourceGroups)
                                    PrependLaserOffLeadIn(
                                        group.Tracks,
                                        ComputeLaserOnLeadInMm(group, source.body, pen));
                                groups.AddRange(sourceGroups);
                            }
                        }
                        // MotionOnly is true both for segments without exposure and for exposed
                        // segments where no body produced tracks.
                        prepared.Add(new SegmentedRotaryMarkSegment
                        {
                            Groups = groups,
                            MotionOnly = groups.Count == 0,
                            MoveAfterDegrees = segment.MoveAfterDegrees,
                            Label = segment.Label
                        });
                    }

                    // Gathers every track that actually ended up in any group, across all
                    // segments.
                    var outputBodyTracks = prepared
                        .SelectMany(segment => segment.Groups)
                        .SelectMany(group => group.Tracks)
                        .ToArray();
                    // Output is attributed against the unclipped bodyTracks, not the clipped
                    // copies.
                    autoTextState.RecordOutputSources(null, null,
                        bodyTracks.SelectMany(source => source.Tracks), outputBodyTracks);
                    var rotateHatchState = new AutoRotateHatchMarkingState();
                    foreach (var source in bodyTracks)
                        rotateHatchState.RecordAttributedOutput(
                            source.body.Shape, source.Tracks, outputBodyTracks);
                    return new DivideWorkpiece(
                        segments, prepared, config, autoTextState, rotateHatchState);
                }
            }
            catch
            {
                autoTextState.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns the body's shape when it carries object process overrides. Otherwise it returns
        /// the item's SourceShape, falling back to the body's shape. A null item gives null.
        /// </summary>
        internal static Shape? ObjectProcessSource(RotAngleMarkItem item)
        {
            var body = item?.Source as Body;
            return ObjectProcessParameterResolver.GetOverrides(body?.Shape) !=
                   ObjectProcessField.None ? body!.Shape : item?.SourceShape ?? body?.Shape;
        }

        /// <summary>
        /// The pen wins over the shape. Frequency is multiplied by 1000, so a stored 20 becomes
        /// 20000 Hz. With neither pen nor engraving, fixed defaults are returned and the pulse
        /// width is null.
        /// </summary>
        private static (double Power, double Speed, double FrequencyHz,
            double? PulseWidthUs) ExtractLegacyProcessParams(Shape? source, PenConfig? pen)
        {
            if (pen != null)
                return (pen.Power, pen.Speed, pen.Frequency * 1000.0,
                    pen.PulseWidth);
            var engraving = (source as IEngravable)?.Engraving;
            return engraving == null
                ? (50.0, 2000.0, 20000.0, null)
                : (engraving.Power, engraving.Speed, engraving.Frequency * 1000.0,
                    engraving.PulseWidth);
        }

        /// <summary>
        /// Timing fields are always rewritten from the resolved values, with the snapshot applied
        /// on top when present, and a jump speed of zero or less becomes null. Power, speed,
        /// frequency, pulse width and point time are replaced only for fields flagged in the
        /// snapshot, so without a snapshot the legacy values set by the caller stay.
        /// </summary>
        private static TELVIBEXPenGroup ApplyFrozenObjectProcess(
            TELVIBEXPenGroup group, ObjectProcessSnapshot? snapshot, Shape? legacySource,
            PenConfig? pen, LaserPhysicalType laserType)
        {
            var resolved = ObjectProcessParameterResolver.Resolve(
                legacySource, pen, laserType, false);
            var value = snapshot?.Apply(resolved) ?? resolved;
            // ARCALIGN-REALACH-DESIGN-v1：X86 真達物件開關起跳延遲 / 噴射速度寫入 Feather com。
            var on = MarkJobBuilder.NormalizeLaserOnTimingUs(value.StartDelayUs);
            group.LaserOnDelayUs = on.Item1;
            group.LaserOnLagUs = on.Item2;
            group.EndWaitUs = MarkJobBuilder.ClampTransmitDelayUs(value.HatchDelayUs);
            group.JumpSpeedMmPerS = value.JumpSpeed > 0 ? value.JumpSpeed : null;
            group.JumpBaseUs = (int)MarkJobBuilder.RoundDelayMicroseconds(value.JumpDelayUs);
            if (snapshot == null) return group;
            var fields = snapshot.Fields;
            if ((fields & ObjectProcessField.Power) != 0)
                group.PowerPercent = value.PowerPercent;
            if ((fields & ObjectProcessField.Speed) != 0)
                group.SpeedMmPerS = value.Speed;
            if ((fields & ObjectProcessField.Frequency) != 0)
                group.FrequencyHz = value.FrequencyHz;
            if ((fields & ObjectProcessField.PulseWidth) != 0)
                group.PulseWidthUs = value.GroupPulseWidthUs;
            if ((fields & ObjectProcessField.PointTime) != 0)
                group.PointTimeMs = value.GroupPointTimeMs;
            LaserTrackParameterApplier.ApplyForShape(group.Tracks,
                legacySource, pen, snapshot);
            return group;
        }

        /// <summary>
        /// Null tracks are a no-op. Parameters are applied from legacySource when given, otherwise
        /// from processSource.
        /// </summary>
        internal static void ApplyExplicitObjectTrackProcess(
            IReadOnlyList<LaserTrack>? tracks, Shape? processSource,
            PenConfig? pen, Shape? legacySource = null)
        {
            if (tracks is null) return;
            ObjectProcessSnapshot.EnsureCaptured(processSource, tracks, null);
            LaserTrackParameterApplier.ApplyForShape(
                tracks, legacySource ?? processSource, pen, null);
        }

        /// <summary>
        /// Unlike BuildItemTrackGroups, the layer output filter is always applied here, and each
        /// run is stitched before it becomes a group.
        /// </summary>
        private static List<TELVIBEXPenGroup> BuildLegacyProcessGroups(
            List<LaserTrack> tracks, Shape? legacySource, Shape? fallbackSource,
            PenConfig? pen, LaserPhysicalType laserType, string label)
        {
            var result = new List<TELVIBEXPenGroup>();
            ObjectProcessSnapshot.EnsureCaptured(fallbackSource, tracks, null);
            tracks = ObjectMarkingParticipation.FilterTracks(
                LayerOutputPolicy.FilterTracks(tracks));
            var run = new List<LaserTrack>();
            ObjectProcessSnapshot? runProcess = null;
            // A new list replaces run instead of clearing it, so a run already handed on is not
            // emptied afterwards.
            void Flush()
            {
                if (run.Count == 0) return;
                var stitched = SketchConverter.StitchAdjacentTracks(run);
                var (power, speed, frequency, pulseWidth) = ExtractLegacyProcessParams(
                    legacySource, pen);
                var group = new TELVIBEXPenGroup
                {
                    Label = label,
                    PowerPercent = power,
                    SpeedMmPerS = speed,
                    FrequencyHz = frequency,
                    PulseWidthUs = pulseWidth,
                    Tracks = stitched
                };
                LaserTrackParameterApplier.ApplyForShape(
                    stitched, legacySource, pen, runProcess);
                result.Add(ApplyFrozenObjectProcess(
                    group, runProcess, legacySource, pen, laserType));
                run = new List<LaserTrack>();
            }
            foreach (var track in tracks)
            {
                if (track is null) continue;
                // Only consecutive tracks with the same snapshot share a group. Snapshots A, A, B,
                // A give three groups.
                if (run.Count > 0 && !ObjectProcessSnapshot.Same(runProcess, track.ProcessSnapshot))
                    Flush();
                if (run.Count == 0) runProcess = track.ProcessSnapshot;
                run.Add(track);
            }
            Flush();
            return result;
        }

        /// <summary>
        /// Rotary array items are excluded. If no item has wait, output or delay tracks, items are
        /// grouped by pen index in ascending order. Otherwise each item keeps its own one-item
        /// grouping in input order, so pens 2, 1, 2 become three groupings instead of pen 1 then
        /// pen 2.
        /// </summary>
        internal static List<TELVIBEXPenGroup> BuildItemTrackGroups(
            IReadOnlyList<RotAngleMarkItem>? items,
            PenConfigCollection? pens,
            ExtensionAxisConfig? cylindricalConfig,
            LaserPhysicalType laserType,
            string labelPrefix,
            bool useCoreLegacyParameters = false,
            bool isPreview = false)
        {
            var groups = new List<TELVIBEXPenGroup>();
            if (items == null) return groups;
            var itemList = items.Where(item => item is not RotaryArrayMarkItem).ToArray();
            var penGrouped = !itemList.Any(item => item.Tracks.Any(track =>
                    track.IsInputWait || track.IsOutputWrite || track.IsDelayOnly))
                ? itemList
                    .GroupBy(ResolvePenIndex)
                    .OrderBy(group => group.Key)
                : itemList.SelectMany(item => new[] { item }.GroupBy(ResolvePenIndex));
            foreach (var penGroup in penGrouped)
            {
                int penIndex = penGroup.Key;
                var pen = pens?.GetPen(penIndex);
                // A disabled pen is skipped entirely. A pen that is not found is not skipped and
                // uses shape or default parameters.
                if (pen != null && !pen.IsEnabled) continue;
                RotAngleMarkItem? first = null;
                ObjectProcessSnapshot? runProcess = null;
                List<LaserTrack> run = new List<LaserTrack>();
                // Closes the current run as one group: parameters come from the pen, else from the
                // run's first item's shape, with the run's frozen object process on top.
                void FlushRun()
                {
                    if (run.Count == 0) return;
                    // first is the item that opened the run, so later items in the same run do not
                    // change the legacy source.
                    var legacySource = first?.SourceShape ?? (first?.Source as Body)?.Shape;
                    var (power, speed, frequency, pulseWidth) = ExtractLegacyProcessParams(
                        legacySource, pen);
                    var group = new TELVIBEXPenGroup
                    {
                        Label = labelPrefix,
                        PowerPercent = power,
                        SpeedMmPerS = speed,
                        FrequencyHz = frequency,
                        PulseWidthUs = pulseWidth,
                        Tracks = run
                    };
                    LaserTrackParameterApplier.ApplyForShape(run, legacySource, pen, runProcess);
                    groups.Add(ApplyFrozenObjectProcess(group, runProcess, legacySource, pen, laserType));
                    run = new List<LaserTrack>();
                }

                foreach (var item in penGroup)
                {

                    // Tracks are cloned with nulls dropped, so snapshot capture and filtering
                    // never touch the item's own tracks.
                    var cloned = item.Tracks
                        .Where(t => t != null)
                        .Select(t => t.DeepClone())
                        .ToList();
                    ObjectProcessSnapshot.EnsureCaptured(
                        ObjectProcessSource(item), cloned, null);

                    // Preview skips the layer output filter but still applies the marking
                    // participation filter.
                    cloned = ObjectMarkingParticipation.FilterTracks(isPreview
                        ? cloned : LayerOutputPolicy.FilterTracks(cloned));
                    foreach (var t in cloned)
                    {
                        if (run.Count > 0 &&
                            !ObjectProcessSnapshot.Same(runProcess, t.ProcessSnapshot))
                        {
                            FlushRun();
                        }
                        if (run.Count == 0)
                        {
                            first = item;
                            runProcess = t.ProcessSnapshot;
                        }
                        run.Add(t);
                    }
                }

                // Flushing at the end of each pen grouping means a run never spans two pens or, in
                // ordered mode, two items.
                FlushRun();
            }
            return groups;
        }
    }
}
