/*
 * Turns rotary text sources into a marking workpiece. Enabled sources get their auto text
 * prepared, then each text is captured as native geometry with laser tracks and merged into one
 * compound. The controller splits that compound into angular segments, and each segment's
 * fragments are rebuilt as tracks that can be clipped and shifted, then grouped into pen plans.
 * The auto-text state is shared by every step: it is disposed if anything throws and otherwise
 * passed on to the prepared output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Occt;
using TELVIBEX.Resources;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

public static partial class RotaryMarkHelper
{
    internal static async Task<IRotTextMarkWorkpiece> TransformTextAsync(
        IReadOnlyList<RotaryTextSource> sources,
        RotTextMarkController controller,
        RotaryWorkArea? area,
        ExtensionAxisConfig config,
        CancellationToken ct)
    {
        // Sources whose body fails the layer output policy are dropped here, so they add no
        // geometry, content or plans later on.
        sources = [.. sources.Where(source => LayerOutputPolicy.IsEnabled(source.Body))];
        var autoText = new AutoTextMarkingState();
        try
        {
            ct.ThrowIfCancellationRequested();
            // This scope is disposed directly once the plans are built, so it is already closed
            // before the history await. The using still covers the failure paths.
            using var ioSnapshot = new LayerIoSnapshotScope(sources.Select(source => source.Body));
            // One set is shared across all sources and compares by reference, so separate config
            // objects with equal values are each prepared.
            var autoTextConfigurations = new HashSet<AutoTextConfig>(ReferenceEqualityComparer.Instance);
            foreach (var source in sources)
            {
                ct.ThrowIfCancellationRequested();
                MarkJobBuilder.PrepareShapeAutoText(
                    source.Text,
                    source.Body.Shape,
                    autoTextConfigurations,
                    autoText);
            }
            var converter = new SketchConverter();
            var captured = new List<(RotaryTextSource Source, NativeTextCapture Capture)>();
            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);
            foreach (var source in sources)
            {
                ct.ThrowIfCancellationRequested();
                using var capturedObject = new ProductionLogObjectCapture(source.Body);
                var capture = converter.CaptureRotaryText(source.Text);
                // The capture's primitive tracks are attached to the body's production log before
                // any transform runs. Each ancestor then receives the same tracks.
                var tracks = capturedObject.Attach(
                    [.. capture.Primitives.Select(p => p.Track)],
                    true);
                foreach (var ancestor in source.Ancestors)
                    ObjectProcessSnapshot.Attach(ancestor, tracks);
                // Child transforms are applied first and the body transform last, and this order
                // decides where the geometry ends up.
                foreach (var transform in source.ChildTransforms)
                    capture.Transform(transform);
                capture.Transform(source.BodyTransform);
                // A capture with null geometry adds nothing to the compound, but it is still
                // recorded so its primitives stay in the owner map.
                if (capture.Geometry is not null && !capture.Geometry.IsNull()) builder.Add(compound, capture.Geometry);
                captured.Add((source, capture));
            }

            // target is filled in by PrepareSegments through ref.
            // The controller's map only moves the compound, so taking on the moved shape's location
            // replaces the compound with its mapped form.
            var target = default(Trsf);
            var fit = controller.PrepareSegments(
                compound,
                string.Concat(captured.Select(s => s.Capture.Content)),
                h => compound.Location(h(compound).Location()),
                ref target);

            // Shapes are matched by native identity. TryAdd keeps the first owner if a primitive
            // shape appears more than once.
            var owners = new Dictionary<TopoDS_Shape, (RotaryTextSource, LaserTrack)>(new NativeIdentity());
            foreach (var c in captured)
                foreach (var p in c.Capture.Primitives)
                    owners.TryAdd(p.Shape, (c.Source, p.Track));

            var document = CoreContext.Current?.Document;
            var pens = document?.Pens;
            var plans = new List<IReadOnlyList<TELVIBEXPenGroup>>();
            for (var i = 0; i < fit.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var segment = fit[i];
                var outputs = new List<RotAngleMarkItem>();
                var fromOriginal = segment.SourceToSegment;
                // local maps the original placement into this segment's frame and localMap maps
                // back. Clipping happens in the unmapped space, and the clipped points are then
                // returned to segment space.
                var local = fromOriginal.Multiplied(target);
                var localMap = local.Inverted();
                // Counts the segments that follow in marking order. For example, with 4 segments,
                // counterclockwise at i=0 gives 3, while clockwise at i=0 gives 0.
                var laterShapes = controller.Clockwise ? i : fit.Count - 1 - i;
                foreach (var fragment in segment.Fragments)
                {
                    // A segment with no exposure yields no items, but its (empty) plan is still
                    // added so plans stays index-aligned with fit.
                    if (!segment.HasExposure) break;
                    if (!owners.TryGetValue(fragment.Source, out var owner)) throw new InvalidOperationException("The rotary text fragment lost its source.");
                    var tracks = RotaryWorkAreaSession.ShapeStrokes(fragment.Geometry)
                        .Select(geometry =>
                        {
                            // Each stroke gets a copy of the owning track's parameters with its
                            // own points, so the source track's points are left as they are.
                            var track = owner.Item2.CloneParameters();
                            track.Points.AddRange(geometry.Points);
                            track.IsClosed = geometry.IsClosed;
                            return track;
                        }).ToList();
                    if (area != null)
                    {
                        foreach (var track in tracks)
                            for (var k = 0; k < track.Points.Count; k++) track.Points[k] = track.Points[k].Transformed(localMap);
                        tracks = area.Value.ClipTracks(tracks, out var removed);
                        // Removed parts are reported for every fragment, so several reports can
                        // come from one segment.
                        RotaryWorkAreaSession.ReportRemovedParts(removed);
                        foreach (var track in tracks)
                            for (var k = 0; k < track.Points.Count; k++) track.Points[k] = track.Points[k].Transformed(local);
                    }
                    // Shifts along Y by laterShapes times the compensation. For example, 3 later
                    // segments with compensation 0.2 shift by 0.6. Values under 1e-9 are treated
                    // as zero.
                    if (laterShapes > 0 && Math.Abs(config.MisalignmentCompensation) >= 1e-9)
                    {
                        var move = default(Trsf);
                        move.SetTranslation(new Vec(0, laterShapes * config.MisalignmentCompensation, 0));
                        foreach (var track in tracks)
                            for (var k = 0; k < track.Points.Count; k++) track.Points[k] = track.Points[k].Transformed(move);
                    }
                    outputs.Add(new RotAngleMarkItem
                    {
                        Source = owner.Item1.Body,
                        SourceShape = owner.Item1.Text,
                        PenIndex = owner.Item1.Body.PenNumber,
                        Name = owner.Item1.Body.Name,
                        Tracks = tracks
                    });
                }
                // Builds one pen-group plan per segment, using the document's pens when a current
                // document exists.
                plans.Add(BuildItemTrackGroups(outputs, pens, config, LaserDeviceState.CurrentType, "Rotary text", false, false));
            }
            var producedTracks = captured.SelectMany(c => c.Capture.Primitives.Select(p => p.Track)).ToArray();
            var outputPlans = plans.SelectMany(plan => plan).SelectMany(group => group.Tracks).ToArray();
            // Links every captured track to the output tracks of all plans, so auto text can
            // follow where its output went.
            autoText.RecordOutputSources(null, null, producedTracks, outputPlans);

            var rotateHatch = new AutoRotateHatchMarkingState();
            foreach (var capture in captured)
                rotateHatch.RecordAttributedOutput(
                    capture.Source.Body.Shape,
                    capture.Capture.Primitives.Select(p => p.Track),
                    outputPlans);

            var output = new PreparedWorkpieceOutput(plans, autoText, rotateHatch, ct);
            ioSnapshot.Dispose();
            // History is compiled now unless the output defers it.
            if (!output.NeedsDeferredHistory)
                await RotaryCc3dOutputHost.PrepareHistoryAsync(
                    autoText,
                    () => CompilePlanHistoryAsync(plans, ct),
                    ct);
            return new TextWorkpiece(fit, plans, output);
        }
        catch
        {
            // On any failure, cancellation included, the auto-text state is released before the
            // exception is rethrown. On success it belongs to the output instead.
            autoText.Dispose();
            throw;
        }
    }
}
