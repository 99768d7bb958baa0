/*
 * Builds and runs rotary-axis marking jobs for surfaces and text. SurfaceJob turns surface
 * geometry into an execution plan, appending a return-to-start move if asked, and passes it to
 * RotaryCc3dOutputHost.MarkSegmentsAsync. It logs production and advances the variable text and
 * hatch state only from the confirmed-output callback. OrderedSurfacePreparation.CreatePlan builds
 * one stage per scheduled batch by filtering each surface's pen groups to the batch's source-group
 * range. TextWorkpiece maps segment indices to prepared group lists and sends every submission
 * through one PreparedWorkpieceOutput, which collects confirmed output and finishes the workpiece
 * only on a final submission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using OcctShape = TELVIBEX.Occt.TopoDS_Shape;
using TELVIBEX.Laser.Protocol;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    public static partial class RotaryMarkHelper
    {
        /// <summary>
        /// Owns the text state it is given: Dispose disposes it, so callers must not reuse that
        /// state afterwards.
        /// </summary>
        internal sealed class SurfaceJob : IDisposable
        {
            private readonly AutoTextMarkingState _text;
            private readonly AutoRotateHatchMarkingState _hatch;
            private readonly ExtensionAxisConfig _motor;
            /// <summary>
            /// Started when the job is constructed and completed only from the confirmed-output
            /// callback in ExecuteAsync.
            /// </summary>
            private readonly RotaryProductionLogRun.Workpiece _production = RotaryProductionLogRun.BeginWorkpiece();
            internal bool HasConfirmedOutput { get; private set; }
            internal IReadOnlyList<RotarySurfaceSegment> Geometry { get; }
            internal RotarySurfaceExecutionPlan Segments { get; }
            internal string VisibilityNotice { get; }
            internal double EndAngleDegrees => Segments.EndAngleDegrees;
            internal SurfaceJob(
                IReadOnlyList<RotarySurfaceSegment> geometry,
                ExtensionAxisConfig motor,
                AutoTextMarkingState text,
                AutoRotateHatchMarkingState hatch,
                bool returnToStart,
                string? visibilityNotice = null,
                RotarySurfaceExecutionPlan? orderedSegments = null)
            {
                Geometry = geometry;
                _motor = motor;
                _text = text;
                _hatch = hatch;
                VisibilityNotice = visibilityNotice ?? string.Empty;
                // A precomputed plan takes precedence: returnToStart and the geometry's own
                // rotations are then not used to build Segments.
                if (orderedSegments != null)
                {
                    Segments = orderedSegments;
                    return;
                }

                var segments = geometry.Select(segment => new SegmentedRotaryMarkSegment
                {
                    Groups = segment.Groups,
                    MotionOnly = segment.MotionOnly,
                    MoveAfterDegrees = segment.MoveAfterDegrees,
                    Label = segment.Label,
                }).ToList();
                // Net rotation of the run, for example 30 + 30 + 45 = 105 degrees, so the appended
                // motion-only segment turns −105 back to the start. The 1e-12 threshold skips
                // adding a move when the net rotation is zero.
                double rotationSum = segments.Sum(segment => segment.MoveAfterDegrees);
                if (returnToStart && Math.Abs(rotationSum) > 1e-12)
                {
                    segments.Add(new SegmentedRotaryMarkSegment
                    {
                        MotionOnly = true,
                        MoveAfterDegrees = -rotationSum,
                        Groups = new List<TELVIBEXPenGroup>(),
                        Label = "旋转曲面：加工后返回本次起点",
                    });
                }
                Segments = new RotarySurfaceExecutionPlan(segments.AsReadOnly());
            }

            /// <summary>
            /// Returns whatever MarkSegmentsAsync reports, but a cancellation requested during
            /// marking is rethrown afterwards, so the caller sees an exception instead of the
            /// result.
            /// </summary>
            internal async Task<bool> ExecuteAsync(Action<double>? onMoveCommitted, CancellationToken ct)
            {
                bool marked = await RotaryCc3dOutputHost.MarkSegmentsAsync(
                    Segments,
                    _motor,
                    onMoveCommitted,
                    ct,
                    surfaceFocus: true,
                    autoTextState: _text,
                    completedOutput: output =>
                    {
                        // The flag is set before logging and the state advance, so
                        // HasConfirmedOutput is true even if either of those later steps throws.
                        HasConfirmedOutput = true;
                        _production.Complete(output);
                        RotaryMarkHelper.AdvanceDynamicStateAfterSuccessfulMark(_text, _hatch, true, output);
                    });
                ct.ThrowIfCancellationRequested();
                return marked;
            }

            public void Dispose()
            {
                _text?.Dispose();
            }
        }

        private sealed partial class OrderedSurfacePreparation
        {
            /// <summary>
            /// Builds stage templates from the schedule's batches in order and hands them, with
            /// returnToStart, to the plan constructor; cancellation is checked per batch and per
            /// surface.
            /// </summary>
            internal RotarySurfaceExecutionPlan CreatePlan(
                IReadOnlyList<RotarySurfaceSegment> geometry, bool returnToStart, CancellationToken ct)
            {
                var stages = new List<RotarySurfaceExecutionPlan.StageTemplate>();
                foreach (var batch in _schedule.Batches)
                {
                    ct.ThrowIfCancellationRequested();
                    var spatial = new List<RotarySurfaceExecutionPlan.SpatialTemplate>();
                    var controls = new List<RotarySurfaceExecutionPlan.SpatialTemplate>();
                    // The same submission source serves both the geometry-free case and the
                    // per-surface filtering below.
                    var source = new ObjectEngravingSubmission(batch, 0, 0);
                    // A batch without geometry yields at most one template at spatial index 0 with
                    // no angle, and only when it produces groups.
                    if (!batch.HasGeometry)
                    {
                        var groups = source.CreateGroups(ct).ToList();
                        if (groups.Count > 0)
                            spatial.Add(new RotarySurfaceExecutionPlan.SpatialTemplate(
                                groups, 0, null, "surface controls"));
                    }
                    else
                    {
                        var range = _ranges[batch.SourceOrder];
                        for (int i = 0; i < geometry.Count; i++)
                        {
                            ct.ThrowIfCancellationRequested();
                            var surface = geometry[i];
                            // Motion-only surfaces are skipped, but i still counts them, so
                            // template indices keep pointing at positions in the original geometry
                            // list.
                            if (surface.MotionOnly) continue;
                            // SourceGroupIndices must run parallel to Groups, one index per group,
                            // or the range filter below cannot attribute groups to batches.
                            if (surface.SourceGroupIndices.Count != surface.Groups.Count)
                                throw new InvalidOperationException("Surface source-group provenance was lost.");
                            var selected = new List<TELVIBEXPenGroup>();
                            // Half-open range check: with Start 4 and Count 3, groups whose source
                            // index is 4, 5 or 6 are kept.
                            for (int g = 0; g < surface.Groups.Count; g++)
                                if (surface.SourceGroupIndices[g] >= range.Start &&
                                    surface.SourceGroupIndices[g] < range.Start + range.Count)
                                    selected.Add(surface.Groups[g]);
                            var molecule = source.ForSpatialIndex(i, selected, ct);
                            if (!molecule.HasWork) continue;
                            var groups = molecule.CreateGroups(ct).ToList();
                            var template = new RotarySurfaceExecutionPlan.SpatialTemplate(
                                groups, i, molecule.HasGeometry ? (double?)surface.AngleDegrees : null, surface.Label);
                            spatial.Add(template);
                            // Batches submitted more than once also collect control templates.
                            // Work with no controls reuses the same template, while other work
                            // builds a separate controls-only submission for the same surface and
                            // groups.
                            if (batch.SubmissionCount > 1 && molecule.HasGeometry)
                            {
                                if (!molecule.HasControls)
                                {
                                    controls.Add(template);
                                    continue;
                                }
                                var controlsOnly = new ObjectEngravingSubmission(batch, 1, 0)
                                    .ForSpatialIndex(i, selected, ct);
                                if (!controlsOnly.HasWork) continue;
                                controls.Add(new RotarySurfaceExecutionPlan.SpatialTemplate(
                                    controlsOnly.CreateGroups(ct).ToList(), i, controlsOnly.HasGeometry
                                        ? (double?)surface.AngleDegrees : null, surface.Label));
                            }
                        }
                    }
                    // Batches that produced no spatial work add no stage at all.
                    if (spatial.Count > 0)
                        stages.Add(new RotarySurfaceExecutionPlan.StageTemplate(
                            batch.Occurrence, batch.SubmissionCount, spatial.AsReadOnly(), controls.AsReadOnly()));
                }
                return new RotarySurfaceExecutionPlan(stages.AsReadOnly(), returnToStart, ct);
            }
        }

        /// <summary>
        /// Treats two shapes as equal when they are the same reference or when IsSame reports them
        /// the same.
        /// </summary>
        private sealed class NativeIdentity : IEqualityComparer<OcctShape>
        {
            public bool Equals(OcctShape? a, OcctShape? b)
                => ReferenceEquals(a, b) || a is not null && b is not null && a.IsSame(b);

            public int GetHashCode(OcctShape shape) => shape.GetHashCode();
        }

        /// <summary>
        /// Segment indices passed to its members must be valid indices into the plan list; each one
        /// selects the group list submitted for that segment.
        /// </summary>
        internal sealed class TextWorkpiece : IRotTextMarkWorkpiece
        {
            private readonly IReadOnlyList<IReadOnlyList<TELVIBEXPenGroup>> _plans;
            private readonly PreparedWorkpieceOutput _output;
            internal IReadOnlyList<IReadOnlyList<TELVIBEXPenGroup>> Plans => _plans;
            public IReadOnlyList<RotaryTextSplitter.TextSegment> Segments { get; }
            /// <summary>
            /// A segment whose plan is empty has no output, and marking it only finishes the
            /// workpiece if it is the final call.
            /// </summary>
            public bool HasOutputAt(int segment) => _plans[segment].Count > 0;
            public bool HasConfirmedOutput => _output.HasConfirmedOutput;
            public bool CompletedOutputConfirmed => _output.CompletedOutputConfirmed;
            public bool LastSubmissionHadOutput => _output.LastSubmissionHadOutput;
            /// <summary>
            /// Reports the same flag as LastSubmissionHadOutput.
            /// </summary>
            public bool SubmissionOutputConfirmed => _output.LastSubmissionHadOutput;
            internal TextWorkpiece(
                IReadOnlyList<RotaryTextSplitter.TextSegment> segments,
                IReadOnlyList<IReadOnlyList<TELVIBEXPenGroup>> plans,
                PreparedWorkpieceOutput output)
            { Segments = segments; _plans = plans; _output = output; }
            /// <summary>
            /// Overload with no positioning step before marking.
            /// </summary>
            public Task<bool> MarkAsync(int segment, bool completesWorkpiece, CancellationToken ct)
                => MarkAsync(segment, completesWorkpiece, null, ct);
            public Task<bool> MarkAsync(
                int segment,
                bool completesWorkpiece,
                Func<CancellationToken, Task>? position,
                CancellationToken ct)
                => _output.MarkAsync(_plans[segment], completesWorkpiece, position, ct);
            public void Dispose() => _output.Dispose();
        }

        /// <summary>
        /// Workpiece-scoped output for text submissions. Layer IO completion belongs to the final
        /// submission only.
        /// </summary>
        internal sealed class PreparedWorkpieceOutput : IDisposable
        {
            private readonly AutoTextMarkingState _text;
            private readonly AutoRotateHatchMarkingState _hatch;
            private readonly RotaryCc3dOutputHost.LayerIoSequence? _layerIo;
            /// <summary>
            /// _finished becomes true once a final submission runs Finish; it never resets.
            /// </summary>
            private bool _disposed, _finished;
            /// <summary>
            /// Gathers output attribution from every confirmed submission so the finish step can
            /// log and advance state with the combined result.
            /// </summary>
            private readonly MarkOutputAttribution.Collector _completed = new();
            private readonly RotaryProductionLogRun.Workpiece _production = RotaryProductionLogRun.BeginWorkpiece();
            /// <summary>
            /// Only when the layer IO sequence has conditional input is the text state passed to
            /// the host for deferred history.
            /// </summary>
            internal bool NeedsDeferredHistory => _layerIo?.HasConditionalInput ?? false;
            internal bool HasConfirmedOutput { get; private set; }
            internal bool LastSubmissionHadOutput { get; private set; }
            /// <summary>
            /// True only after a final submission has finished and at least one submission
            /// confirmed output.
            /// </summary>
            internal bool CompletedOutputConfirmed => _finished && HasConfirmedOutput;
            internal PreparedWorkpieceOutput(IEnumerable<IReadOnlyList<TELVIBEXPenGroup>> templates,
                AutoTextMarkingState text, AutoRotateHatchMarkingState hatch, CancellationToken ct)
            { _text=text; _hatch=hatch; _layerIo=RotaryCc3dOutputHost.PrepareLayerIoSequence(templates, ct); }

            internal void Validate(CancellationToken ct)
            { ObjectDisposedException.ThrowIf(_disposed, this); ct.ThrowIfCancellationRequested();
              _layerIo?.Validate(ct); }

            internal async Task<bool> MarkAsync(IReadOnlyList<TELVIBEXPenGroup> groups, bool final,
                Func<CancellationToken, Task>? position, CancellationToken ct)
            {
                ObjectDisposedException.ThrowIf(_disposed, this); ct.ThrowIfCancellationRequested();
                // Cleared on every call so the flag describes only the current submission.
                LastSubmissionHadOutput = false;
                // After the workpiece has finished, empty submissions are accepted as successful
                // no-ops.
                if (_finished && groups.Count == 0) return true;
                Validate(ct);
                // Finish acts only for a final submission and only once. If nothing was confirmed,
                // it still marks the workpiece finished but skips the production log and state
                // advance.
                void Finish()
                {
                    if (!final || _finished) return;
                    _finished = true;
                    if (!HasConfirmedOutput) return;
                    var refreshed = _completed.Capture();
                    _production.Complete(refreshed);
                    RotaryMarkHelper.AdvanceDynamicStateAfterSuccessfulMark(_text, _hatch, true, refreshed);
                }
                // An empty submission sends nothing to the host; if it is final, it finishes the
                // workpiece and completes the layer IO sequence here.
                if (groups.Count == 0)
                {
                    Finish();
                    if (final && _layerIo != null) await _layerIo.CompleteAsync(ct);
                    return true;
                }
                // Finish is passed both inside the output callback and as a separate callback to
                // the host; its _finished guard keeps it from running more than once.
                return await RotaryCc3dOutputHost.MarkAsync(groups, ct,
                    NeedsDeferredHistory ? _text : null,
                    output =>
                    {
                        HasConfirmedOutput = LastSubmissionHadOutput = true;
                        // A missing attribution is accepted only when both the text and hatch
                        // states are empty, since otherwise their advance would have no source.
                        if (output == null && (!_text.IsEmpty || !_hatch.IsEmpty))
                            throw new InvalidOperationException(
                                "Confirmed rotary output is missing variable source attribution.");
                        _completed.AddOutput(output);
                        Finish();
                    }, _layerIo, final, position, Finish);
            }

            /// <summary>
            /// Idempotent; disposes the text state given at construction.
            /// </summary>
            public void Dispose() { if (_disposed) return; _disposed = true; _text.Dispose(); }
        }
    }
}
