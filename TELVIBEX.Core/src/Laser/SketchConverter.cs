/*
 * Turns CAD shapes and document bodies into lists of LaserTrack records for laser marking. Each
 * track is either a point polyline or a control record (delay, input wait, output write).
 * ConvertBodyToTracks and ConvertEmbeddedShapeToTracks first let a non-legacy ordered program
 * re-run the whole conversion once per stage. After that they try a fixed chain of special cases
 * (aggregate child programs, surface-mapped groups, cylinder projection, empty composites,
 * variable composites, control shapes, 2.5D composites, codes, direct marking, structured hatch)
 * and the first match wins. Failing all of those, they sample the native edges, vertices or
 * triangles. StitchAdjacentTracks later joins tracks whose endpoints meet within tolerance, never
 * across control records. _AggregateLegacyDepth and _NativePrimitiveConverted are mutable
 * per-instance state that calls set and restore around nested work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Laser
{
    /// <summary>
    /// 将CAD对象转换为激光加工轨迹（支持OpenCASCADE API）。
    /// </summary>
    public class SketchConverter
    {
        /// <summary>
        /// Re-entry counter for TryConvertAggregateChildPrograms. It is incremented only while
        /// legacyConvert runs, and while it is non-zero that method returns false, so the recursive
        /// legacy conversion of the same group takes the ordinary path instead of re-entering
        /// aggregate handling. The counter is restored in a finally block, so an exception cannot
        /// leave it raised.
        /// </summary>
        private int _AggregateLegacyDepth;
        /// <summary>
        /// Assembly-visible chord deflection with the same value as the private Deflection below.
        /// </summary>
        internal const double DefaultChordDeflection = 0.005;
        /// <summary>
        /// Fixed chord deflection used by the parameterless constructor and by the static
        /// SampleEdgeWorld. A parameter span is split while the curve point at its middle lies
        /// farther than this from the midpoint of its chord.
        /// </summary>
        private const double Deflection = 0.005;
        /// <summary>
        /// Per-instance chord deflection, checked to be finite and positive in the constructor.
        /// ProcessEdge, the DirectMarkingHelper builders and the cylinder and surface projections
        /// all use it. Child converters are built with their own derived values, for example per
        /// group child in BuildJointProgramOutlines and per array source in
        /// ConvertLegacySingleArrayUnitToTracks.
        /// </summary>
        private readonly double _SamplingDeflection;
        /// <summary>
        /// Depth cap for RecursiveSubdivide. Splitting happens only while depth &lt; 20, so one
        /// sampled span appends at most 2^20 points, even when the curve never meets the deflection
        /// test.
        /// </summary>
        private const int MaxRecursionDepth = 20;
        /// <summary>
        /// Depth limit for CollectContributingAutoTexts. It works alongside that method's
        /// active-path set, which stops cycles, and bounds how deep very tall composite trees are
        /// walked.
        /// </summary>
        private const int AutoTextContributionMaxDepth = 64;
        /// <summary>
        /// Optional hook that ProcessEdge and ConvertVerticesToTracks call with each native edge or
        /// vertex and the track made from it. CaptureRotaryText installs it for one conversion and
        /// puts the previous value back in a finally block, so other callers see it unset.
        /// </summary>
        private Action<TopoDS_Shape, LaserTrack>? _NativePrimitiveConverted;

        /// <summary>
        /// 联合层进入聚合子对象的加工上下文。
        /// </summary>
        internal static AggregateChildProgramSupport InspectAggregateChildPrograms(Shape source)
        {
            // Returns NotApplicable when a stage conversion is already active, so a group is never
            // reclassified while one of its stages is being materialized. After that the checks
            // run in a fixed order and the first match wins. Group-level features are tested
            // first, then a recursive walk of the children. TryConvertAggregateChildPrograms acts
            // only on JointOutlinePrograms and SlopePrograms.
            if (ObjectEngravingStageConversion.Current != null)
                return AggregateChildProgramSupport.NotApplicable;
            // Only a Group2D qualifies, and only if its own program is legacy and ContainsProgram
            // reports a program somewhere inside it. Every other source, including a group with
            // its own ordered program, is NotApplicable.
            if (source is not Group2D group || !group.Engraving.OrderedProgram.IsLegacy
                || !ObjectEngravingStageConversion.ContainsProgram(group))
                return AggregateChildProgramSupport.NotApplicable;

            var config = group.Engraving;
            // joint means the group owns an enabled fill. nativeProjection means 3D is enabled
            // with a model set. With neither there is nothing aggregate-specific to do. With both,
            // the combination is reported as JointAndParentProjection before any other test.
            bool joint = config.HasEnabledFill;
            bool nativeProjection = config.Enable3D && config.Model3D is not null;
            if (!joint && !nativeProjection)
                return AggregateChildProgramSupport.NotApplicable;
            if (joint && nativeProjection)
                return AggregateChildProgramSupport.JointAndParentProjection;
            // Past this point a projected group must use a SlopeModel. For example, joint=false
            // with a slope model passes on to the dashed, postprocessing and nested-projection
            // tests, and can end as SlopePrograms.
            if (nativeProjection && config.Model3D is not SlopeModel)
                return AggregateChildProgramSupport.OtherParentProjection;
            if (group.DashedMode)
                return AggregateChildProgramSupport.DashedAggregate;
            if (group.IsSkipped || group.IsReversed || group.BoundToPlane.HasValue)
                return AggregateChildProgramSupport.NativeParentPostprocessing;
            if (joint && group.HasNativeChildPostprocessing())
                return AggregateChildProgramSupport.NativeJointPostprocessing;
            // Any descendant other than the group itself that carries its own 3D projection blocks
            // the aggregate path for the whole group.
            if (ObjectProcessSelectionValues.Shapes(group).Any(child =>
                    !ReferenceEquals(child, group)
                    && child is IEngravable { Engraving.Enable3D: true, Engraving.Model3D: not null }))
                return AggregateChildProgramSupport.NestedProjection;

            // Cycle guard by reference. A shape is added on entry and removed in finally, so only
            // a shape met again on the current descent path throws. The same shape reached through
            // two separate branches is accepted.
            var active = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
            // The ambient participation snapshot is the starting point. Each level overlays its
            // own captured snapshot before descending, so a child's CarvingCountOverride reflects
            // every ancestor above it.
            var inherited = ObjectMarkingParticipation.CurrentEffective;
            AggregateChildProgramSupport? Inspect(Shape shape, ObjectProcessSnapshot inherited,
                bool isRoot = false)
            {
                // Null entries yield null, which means "no blocking finding, keep looking", the
                // same as a harmless shape.
                if (shape is null) return null;
                if (!active.Add(shape)) throw new InvalidOperationException("Cyclic aggregate artwork.");
                try
                {
                    // Delay, input and output shapes need IndependentControl inside a joint
                    // aggregate. Without a joint fill they are ignored here.
                    if (shape is DelayTimer or InputPort or OutputPort)
                        return joint ? AggregateChildProgramSupport.IndependentControl : null;

                    var childConfig = (shape as IEngravable)?.Engraving;
                    // A non-root child with its own projection reports NestedProjection. The root
                    // is skipped because its projection was already classified by the group-level
                    // tests above.
                    if (!isRoot && childConfig is
                        {
                            Enable3D: true,
                            Model3D:
                                not null
                        })
                        return AggregateChildProgramSupport.NestedProjection;
                    // A non-root child with a non-legacy program is judged by its stages and is
                    // not descended into further. For each active stage, repeats come from the
                    // inherited override when one is set, otherwise from the stage. In joint mode,
                    // a stage that will run (repeats > 0) with its own fill yields
                    // JointChildFillOwnership. An inherited override of 0 makes every stage pass
                    // this test, even with fill.
                    if (!isRoot && childConfig?.OrderedProgram is { IsLegacy: false } childProgram)
                    {
                        for (int stage = 0; stage < childProgram.ActiveStageCount; stage++)
                        {
                            int repeats = inherited?.CarvingCountOverride
                                ?? childProgram.Stages[stage].RepeatCount;
                            if (joint && repeats > 0
                                && childProgram.Stages[stage].Parameters.Fill)
                                return AggregateChildProgramSupport.JointChildFillOwnership;
                        }
                        // The child's whole subtree is still scanned for projected descendants
                        // and, in joint mode, for control shapes. When neither is found the child
                        // is accepted and null ends this branch.
                        if (ObjectProcessSelectionValues.Shapes(shape).Any(child =>
                                !ReferenceEquals(child, shape)
                                && child is IEngravable
                                {
                                    Engraving.Enable3D: true,
                                    Engraving.Model3D: not null
                                }))
                            return AggregateChildProgramSupport.NestedProjection;
                        if (joint && ObjectProcessSelectionValues.Shapes(shape).Any(child =>
                                child is DelayTimer or InputPort or OutputPort))
                            return AggregateChildProgramSupport.IndependentControl;
                        return null;
                    }
                    // A nested program-bearing group blocks on dashed mode or on skip, reverse or
                    // plane binding. Outside joint mode its own enabled fill gives
                    // NestedJointAggregate. Otherwise its children are walked below.
                    if (!isRoot && shape is Group2D nestedGroup
                        && ObjectEngravingStageConversion.ContainsProgram(nestedGroup))
                    {
                        if (nestedGroup.DashedMode)
                            return AggregateChildProgramSupport.DashedAggregate;
                        if (nestedGroup.IsSkipped || nestedGroup.IsReversed
                            || nestedGroup.BoundToPlane.HasValue)
                            return AggregateChildProgramSupport.NativeParentPostprocessing;
                        if (!joint && nestedGroup.Engraving.HasEnabledFill)
                            return AggregateChildProgramSupport.NestedJointAggregate;
                    }

                    // This snapshot is what this shape's children inherit. It combines the
                    // ancestors' snapshot with the shape's own captured settings.
                    var child = ObjectProcessSnapshot.Overlay(inherited,
                        ObjectProcessSnapshot.Capture(shape));
                    // Children are inspected in order and the first non-null finding is returned.
                    // An array that contains a program reports LegacyArrayDescendant, and its
                    // source is not walked.
                    if (shape is Group2D childGroup)
                    {
                        foreach (Group2D.ChildEntry entry in childGroup.Children)
                        {
                            var result = Inspect(entry?.Shape, child);
                            if (result.HasValue) return result;
                        }
                    }
                    else if (shape is MatrixArrayShape or RingArrayShape
                        && ObjectEngravingStageConversion.ContainsProgram(shape))
                        return AggregateChildProgramSupport.LegacyArrayDescendant;

                    return null;
                }
                finally
                {
                    active.Remove(shape);
                }
            }

            // The walk starts at the group with isRoot set. When nothing blocks, joint groups give
            // JointOutlinePrograms, otherwise SlopePrograms. The earlier tests guarantee that
            // SlopePrograms happens only without joint fill and with a SlopeModel projection, and
            // JointOutlinePrograms only without projection.
            return Inspect(group, inherited, true)
                ?? (joint ? AggregateChildProgramSupport.JointOutlinePrograms
                    : AggregateChildProgramSupport.SlopePrograms);
        }

        /// <summary>
        /// Materialize direct children in the same child order as an aggregate
        /// contour preview, preserving each child's complete ordered program.
        /// </summary>
        private bool TryConvertAggregateChildPrograms(
            Shape source, Trsf world,
            Func<List<LaserTrack>> legacyConvert,
            out List<LaserTrack>? tracks)
        {
            // Returns false while a legacy re-run is in progress or for any other classification.
            // The classification is computed twice, here and in the next test, so it must not
            // change between the two calls.
            tracks = null;
            if (_AggregateLegacyDepth != 0 || InspectAggregateChildPrograms(source) is not
                (AggregateChildProgramSupport.JointOutlinePrograms
                or AggregateChildProgramSupport.SlopePrograms)) return false;
            // The cast holds because both accepted classifications are returned only for a
            // Group2D.
            var group = (Group2D)source;
            if (InspectAggregateChildPrograms(source) == AggregateChildProgramSupport.SlopePrograms)
            {
                // Slope branch. The classification guarantees a non-null SlopeModel. The frame
                // comes from an unprojected detached copy. Group tracks are built in identity
                // space, every point must have |Z| ≤ 1e-6, and each point is then projected with
                // the frame's width, height and center before being moved to world space.
                var slope = (SlopeModel)group.Engraving.Model3D!;
                var frame = CaptureUnprojectedAggregateFrame(group, slope);
                tracks = DirectMarkingHelper._BuildGroupTracks(
                    group, Trsf.Identity, _SamplingDeflection, false);
                foreach (var track in tracks)
                    for (int index = 0; index < track.Points.Count; index++)
                    {
                        var point = track.Points[index];
                        if (Math.Abs(point.Z) > 1e-6)
                            throw new InvalidOperationException(
                                "Sloped-plane artwork must lie in its local XY plane.");
                        track.Points[index] = slope.ProjectPoint(
                            point, frame.width, frame.height, frame.center)
                            .Transformed(world);
                    }
                // The object input wait goes in at index 0 after the point loop, so it precedes
                // every projected track.
                if (group.Engraving.InputPortMask != 0)
                    tracks.Insert(0, new LaserTrack
                    {
                        IsInputWait = true,
                        IsObjectPrerequisite = true,
                        InputMask = group.Engraving.InputPortMask,
                        InputExpected = group.Engraving.InputPortExpectedValue
                    });
                ApplyStrictHatchStitchPolicy(group, tracks);
                return true;
            }
            // Joint branch. legacyConvert re-runs the caller's core conversion while the depth
            // counter is raised, so that run skips this method and produces the ordinary legacy
            // tracks.
            _AggregateLegacyDepth++;
            List<LaserTrack> legacy;
            try { legacy = legacyConvert(); }
            finally { _AggregateLegacyDepth--; }

            // Only legacy fill tracks and control records are kept. The legacy outlines are
            // dropped and replaced by outlines rebuilt per child, which keep each child's ordered
            // program. The group's IsOutlineEnabled decides whether children without programs
            // still add legacy outlines.
            var fills = legacy.Where(track => track is not null
                && !IsAggregateControl(track) && track.FillStyle != HatchStyle.None).ToList();
            var controls = legacy.Where(track => track is not null && IsAggregateControl(track)).ToList();
            var outlines = BuildJointProgramOutlines(
                group, group.Engraving.IsOutlineEnabled);
            // BuildJointProgramOutlines works in group-local coordinates, so only these outlines
            // need the world transform. The fills came back from legacyConvert already placed.
            foreach (var track in outlines)
                for (int index = 0; index < track.Points.Count; index++)
                    track.Points[index] = track.Points[index].Transformed(world);
            // Final order: controls first, then fills and outlines in the order FillBeforeOutline
            // selects. The stitch policy is applied last, over the combined list.
            tracks = new List<LaserTrack>(controls.Count + fills.Count + outlines.Count);
            tracks.AddRange(controls);
            if (group.Engraving.FillBeforeOutline) { tracks.AddRange(fills); tracks.AddRange(outlines); }
            else { tracks.AddRange(outlines); tracks.AddRange(fills); }
            ApplyStrictHatchStitchPolicy(group, tracks);
            return true;
        }

        /// <summary>
        /// The record kinds treated as aggregate control. StitchAdjacentTracks uses the same three
        /// flags as stitch barriers, together with KeepTrackSeparate.
        /// </summary>
        private static bool IsAggregateControl(LaserTrack track)
            => track.IsDelayOnly || track.IsInputWait || track.IsOutputWrite;

        /// <summary>
        /// Rebuilds outline tracks child by child in group-local space. Child entries are visited
        /// in order, and each child's tracks are appended after its local affine is applied.
        /// </summary>
        private List<LaserTrack> BuildJointProgramOutlines(Group2D group, bool includeLegacy)
        {
            var tracks = new List<LaserTrack>();
            foreach (var child in group.Children)
            {
                // Empty entries and entries without a shape add nothing.
                if (child?.Shape is null) continue;
                // Membership order: scale, child offset, then rotation/skew/mirror.
                var chordScale = Affine2D.Scale(group.ScaleX, group.ScaleY);
                chordScale = chordScale.Multiply(Affine2D.Translate(
                    child.OffsetX, child.OffsetY));
                Affine2D local = chordScale.Multiply(Affine2D.RotSkewMirror(
                    child.Rotation, child.SkewX, child.SkewY,
                    child.MirrorX, child.MirrorY));
                // Each child gets its own converter, whose deflection is computed from the child's
                // affine and this converter's deflection. Its sampling therefore does not use this
                // instance's value directly.
                var childConverter = new SketchConverter(
                    DirectMarkingHelper.LocalChordDeflection(
                        local, _SamplingDeflection));
                List<LaserTrack> childTracks;
                // A child with its own program is converted completely, running its stages. Tracks
                // with no pen (PenIndex < 0) inherit the child entry's pen number.
                if (ObjectEngravingStageConversion.HasProgram(child.Shape))
                {
                    childTracks = childConverter.ConvertEmbeddedShapeToTracks(child.Shape);
                    foreach (var track in childTracks)
                        if (track.PenIndex < 0) track.PenIndex = child.PenNumber;
                }
                else if (child.Shape is Group2D nested
                    && ObjectEngravingStageConversion.ContainsProgram(nested))
                {
                    // A nested group that contains programs is handled recursively inside its own
                    // participation scope. The scope is disposed when the branch ends.
                    using var participation = ObjectMarkingParticipation.EnterConversion(nested);
                    childTracks = childConverter.BuildJointProgramOutlines(
                        nested, includeLegacy);
                    // Only stage-tagged tracks and control records count as program tracks. Height
                    // stamping, snapshot attachment and pen defaults touch these and leave the
                    // nested legacy tracks as they are.
                    var programTracks = childTracks.Where(track =>
                        track.EngravingStage is not null || IsAggregateControl(track)).ToList();
                    if (!participation.SuppressesGeometry)
                    {
                        bool hasGeometry = programTracks.Any(track => !IsAggregateControl(track)
                            && track.Points.Count > 0);
                        if (hasGeometry && nested.Engraving.InputPortMask != 0)
                        {
                            // A nested aggregate gates as one prerequisite, not once
                            // per internal geometry run.
                            var wait = new LaserTrack
                            {
                                IsInputWait = true,
                                IsObjectPrerequisite = true,
                                InputMask = nested.Engraving.InputPortMask,
                                InputExpected = nested.Engraving.InputPortExpectedValue
                            };
                            // The wait is inserted into both lists. childTracks then starts with
                            // it, and it also receives the stamp and snapshot applied to
                            // programTracks below.
                            childTracks.Insert(0, wait);
                            programTracks.Insert(0, wait);
                        }
                    }
                    Object25DTrackHeight.Stamp(nested, programTracks);
                    ObjectProcessSnapshot.Attach(nested, programTracks);
                    foreach (var track in programTracks)
                        if (track.PenIndex < 0) track.PenIndex = child.PenNumber;
                }
                else if (includeLegacy)
                {
                    // A child without programs adds its combined fill contours only when
                    // includeLegacy is set. The temporary contour shape is disposed once its
                    // tracks are built and tagged.
                    using var shape = Group2D.CreateCombinedFillContours(child.Shape);
                    childTracks = childConverter.ConvertShapeToTracks(
                        shape, Trsf.Identity);
                    childConverter.TagAggregateOutputSources(child.Shape, childTracks, true);
                }
                else childTracks = new List<LaserTrack>();

                // Only X and Y pass through the 2D affine and Z is kept. Control records have no
                // points and are appended unchanged, so they keep their place in child order.
                foreach (var track in childTracks)
                {
                    for (int i = 0; i < track.Points.Count; i++)
                    {
                        var point = track.Points[i];
                        var (x, y) = local.TransformPoint(point.X, point.Y);
                        track.Points[i] = new Pnt(x, y, point.Z);
                    }
                    tracks.Add(track);
                }
            }
            return tracks;
        }

        /// <summary>
        /// Measures the group's planar artwork without touching the live group. It serializes and
        /// deserializes a detached copy, neutralizes embedded programs in it, disables 3D and reads
        /// the optimal bounds. For example, bounds X -10..10 and Y -5..5 give width 24, height 14
        /// and center (0,0,0) when UseMm3dMapping is false, because 4 is added to each extent. With
        /// UseMm3dMapping the result is 20 × 10.
        /// </summary>
        private static (double width, double height, Pnt center) CaptureUnprojectedAggregateFrame(
            Group2D source, SlopeModel slope)
        {
            using var _ = CoreContext.Current.MessageHandler.BeginDetachedGeometryPreview();
            // The body is serialized when the group has one, otherwise the group itself.
            var snapshot = Serializer.Serialize((Entity?)source.Body ?? source, new SerializationContext());
            var reader = new Reader(snapshot);
            Serializer.Deserialize<Entity>(reader, new SerializationContext());
            // The copy is located by the source's Guid. A missing instance, or one that is not a
            // Group2D, throws.
            Group2D copy = reader.TryGetInstance(source.Guid, out var instance)
                && instance is Group2D g ? g
                : throw new InvalidOperationException(
                    "The aggregate projection frame could not be copied.");
            // All recreated entities are gathered, nulls are dropped and duplicates are removed by
            // reference.
            var createdEntities = reader.RecreatedGuids.Keys
                .Select(id => reader.TryGetInstance(id, out var item)
                    ? item as Entity : null)
                .Where(item => item is not null)
                .Distinct<Entity?>(ReferenceEqualityComparer.Instance)
                .ToArray()!;
            // Every recreated entity must be detached before the edits below. A copy still owned
            // by a document aborts the measurement.
            if (createdEntities.Any(item => item!.OwnerDocument is not null))
                throw new InvalidOperationException(
                    "The aggregate projection copy retained a live document.");
            // Guids map to copied entities. ToDictionary throws if two copies share a Guid. The
            // resolvers make modifier operands and path-text operands resolve ids within the copy,
            // and ids not in the copy resolve to null.
            var byId = createdEntities.ToDictionary(item => item!.Guid);
            foreach (var modifier in createdEntities.OfType<ModifierBase2D>())
                foreach (var operand in modifier.Operands.OfType<BodyShapeOperand>())
                    operand.SetObjectEditCloneResolver(
                        id => byId.TryGetValue(id, out var item) ? item as Shape : null);
            foreach (var text in createdEntities.OfType<PathText>())
                text.PathOperand?.SetObjectEditCloneResolver(
                    id => byId.TryGetValue(id, out var item) ? item as Shape : null);
            // Collects every shape enumerated under a descendant that has its own program. Their
            // copies are flattened below, so the frame measures plain outline geometry for those
            // subtrees.
            var embeddedSlopePrograms = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
            foreach (var offender in ObjectProcessSelectionValues.Shapes(source)
                .Where(ObjectEngravingStageConversion.HasProgram))
                foreach (var descendant in ObjectProcessSelectionValues.Shapes(offender))
                    embeddedSlopePrograms.Add(descendant);
            foreach (var descendant in ObjectProcessSelectionValues.Shapes(source))
            {
                if (!reader.TryGetInstance(descendant.Guid, out var copiedInstance)) continue;
                if (descendant is IEngravable original
                    && copiedInstance is IEngravable copiedConfig)
                {
                    var configuration = copiedConfig.Engraving;
                    // Every engravable copy gets the original's ordered-stage runtime state.
                    // Copies in the embedded set are then forced to a legacy single pass with no
                    // carving override, outline on and fill cleared.
                    configuration.CopyOrderedStageRuntimeFrom(original.Engraving);
                    if (embeddedSlopePrograms.Contains(descendant))
                    {
                        configuration.OrderedProgram = ObjectEngravingProgram.Legacy;
                        configuration.CarvingsPasses = 1;
                        configuration.ObjectProcessOverrides &=
                            ~ObjectProcessField.CarvingCount;
                        configuration.IsOutlineEnabled = true;
                        configuration.ClearFill();
                    }
                }
                // Text copies are frozen to the original's prepared marking text with auto text
                // off, so the bounds come from the same characters that will be marked.
                if (descendant is Text sourceText
                    && copiedInstance is Text copiedText)
                {
                    string finalText = sourceText.GetPreparedMarkingText();
                    copiedText.AutoTextEnabled = false;
                    copiedText.TextContent = finalText;
                }
            }

            // The marked artwork is authored on the sloped plane and must not
            // be projected before deriving a new relation to the backing.
            copy.Engraving.Enable3D = false;
            // A null or empty BRep, or a copy with errors, ends the measurement with an exception
            // rather than an empty frame.
            using var geometry = copy.GetEngravingBRep();
            if (geometry is null || geometry.IsNull() || copy.HasErrors)
                throw new InvalidOperationException(
                    "The aggregate planar projection frame is unavailable.");
            // SetGap(0) keeps the box to the geometry extent. A void box, or a Z range beyond
            // ±1e-6, throws.
            using var box = new Bnd_Box();
            BRepBndLib.AddOptimal(geometry, box, false, false);
            box.SetGap(0);
            if (box.IsVoid()) throw new InvalidOperationException(
                "The aggregate projection frame is empty.");
            double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
            box.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
            if (Math.Abs(minZ) > 1e-6 || Math.Abs(maxZ) > 1e-6)
                throw new InvalidOperationException(
                    "Sloped-plane artwork must lie in its local XY plane.");
            double expansion = slope.UseMm3dMapping ? 0 : 4;
            var frame = (maxX - minX + expansion, maxY - minY + expansion,
                new Pnt((minX + maxX) / 2, (minY + maxY) / 2, 0));
            // 3D is switched back on and the copy is invalidated, so ValidateSurfaceMapping
            // rebuilds the projected BRep. If the slope projection fails there, it throws and no
            // frame is returned.
            copy.Engraving.Enable3D = true;
            copy.Invalidate();
            ValidateSurfaceMapping(copy);
            return frame;
        }

        /// <summary>
        /// Archived surface geometry is a two-level compound. Each top-level child holds edges, and
        /// each edge becomes its own ordered track. A track counts as closed only when its first
        /// and last points are exactly equal, and KeepTrackSeparate keeps the stitcher from joining
        /// them. ConvertOrderedWire throws on an edge that samples as closed or to fewer than two
        /// points.
        /// </summary>
        private List<LaserTrack> ConvertArchivedSurfaceTracks(TopoDS_Shape geometry, Trsf toWorld)
        {
            var tracks = new List<LaserTrack>();
            using var holder = new TopoDS_Iterator(geometry);
            while (holder.More())
            {
                using var holderShape = holder.Value();
                using var edges = new TopoDS_Iterator(holderShape);
                while (edges.More())
                {
                    using var edgeShape = edges.Value();
                    using var wire = edgeShape.ToWire();
                    var track = ConvertOrderedWire(wire, toWorld);
                    track.IsClosed = track.Points[0].SquareDistance(track.Points[^1]) == 0;
                    track.KeepTrackSeparate = true;
                    tracks.Add(track);
                    edges.Next();
                }
                holder.Next();
            }
            return tracks;
        }

        /// <summary>
        /// Fixed set of shape types whose outline direction follows authoring order.
        /// ApplyAuthoredOutlinePolicy reverses only these.
        /// </summary>
        internal static bool HasDirectionalOutline(Shape shape)
            => shape is Line1 or PolyLine or BezierCurve or CompositeArcCurve
                or EllipticArc or FreehandCurve or ArcCurve or PathCurve
                or Shapes.Primitives.Circle or Ellipse or Rectangle or Polygon;

        /// <summary>
        /// A combined PathCurve that is not a vector union gets a tolerance of at most 1e-6, so its
        /// pieces join only at coincident ends. For a reversed directional shape, both the list and
        /// each track are reversed. For example, [A p0→p1, B p1→p2] becomes [B p2→p1, A p1→p0].
        /// </summary>
        internal static void ApplyAuthoredOutlinePolicy(Shape shape, List<LaserTrack> tracks)
        {
            if (shape is PathCurve { IsCombinedObject: true, IsVectorUnionObject: false })
                foreach (var track in tracks)
                    track.StitchTolerance = Math.Min(track.StitchTolerance, 1e-6);
            if (!shape.IsReversed || !HasDirectionalOutline(shape)) return;
            tracks.Reverse();
            foreach (var track in tracks)
                track.ReversePointOrder();
        }

        /// <summary>
        /// True only for an enabled CustomBackingModel that has chart mapping. Codes with such
        /// mapping are refused by TryConvertCodeMarkingTracks, and variable arrays with it are
        /// excluded from process-composite conversion.
        /// </summary>
        private static bool UsesSurfaceMapping(Shape shape)
            => shape is IEngravable
                {
                    Engraving: { Enable3D: true, Model3D: CustomBackingModel backing }
                }
                && backing.HasChartMapping;

        /// <summary>
        /// Two independent checks, each rebuilding the engraving BRep from the stage geometry
        /// source. A slope projection and a chart mapping must both yield non-null, non-empty
        /// geometry on a shape without errors, or a SurfaceMappingException with a user message is
        /// thrown before any track is built.
        /// </summary>
        private static void ValidateSurfaceMapping(Shape shape)
        {
            if (shape is IEngravable { Engraving: { Enable3D: true, Model3D: SlopeModel } })
            {
                var sloped = ObjectEngravingStageConversion.GeometrySource(shape).GetEngravingBRep();
                if (sloped == null || sloped.IsNull() || shape.HasErrors)
                    throw new SurfaceMappingException("斜面投影失败，请检查斜角与图案平面。");
            }
            if (!UsesSurfaceMapping(shape)) return;
            var mapped = ObjectEngravingStageConversion.GeometrySource(shape).GetEngravingBRep();
            if (mapped == null || mapped.IsNull() || shape.HasErrors)
                throw new SurfaceMappingException("曲面贴图失败，不能生成加工轨迹。请修正贴图参数或取消贴图。");
        }
        
        /// <summary>
        /// Uses the fixed 0.005 deflection.
        /// </summary>
        public SketchConverter() : this(Deflection)
        {
        }

        /// <summary>
        /// An externally composed aggregate supplies a chord scale derived
        /// from the complete output path, while embedded composites retain the
        /// historical identity sampling deflection.
        /// </summary>
        internal SketchConverter(double samplingDeflection)
        {
            // NaN, infinities, zero and negative values are rejected, since the subdivision test
            // compares distances against this value.
            if (!double.IsFinite(samplingDeflection) || samplingDeflection <= 0)
                throw new ArgumentOutOfRangeException(nameof(samplingDeflection));
            _SamplingDeflection = samplingDeflection;
        }

        /// <summary>
        /// Degenerated edges give an empty list. Points are sampled in the edge's parameter range
        /// and then transformed. Unlike ProcessEdge, this does not detect closure and does not call
        /// the capture hook.
        /// </summary>
        public static List<Pnt> SampleEdgeWorld(TopoDS_Edge edge, Trsf transform)
        {
            var result = new List<Pnt>();
            if (BRep_Tool.Degenerated(edge)) return result;
            try
            {
                var adaptor = new BRepAdaptor_Curve(edge);
                double u1 = adaptor.FirstParameter();
                double u2 = adaptor.LastParameter();
                // This static sampler always uses the fixed deflection, not an instance value. Any
                // exception yields an empty list.
                AdaptiveDiscretize(adaptor, u1, u2, result, Deflection);
                for (int i = 0; i < result.Count; i++)
                    result[i] = result[i].Transformed(transform);
            }
            catch { result.Clear(); }
            return result;
        }

        /// <summary>
        /// A point cloud has at least one vertex and no edges at all. Null or an empty compound
        /// gives false.
        /// </summary>
        public static bool IsPointCloudShape(TopoDS_Shape? shape)
        {
            if (shape == null) return false;
            var edgeExp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.EDGE, TopAbs_ShapeEnum.SHAPE);
            if (edgeExp.More()) return false;
            var vertExp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.VERTEX, TopAbs_ShapeEnum.SHAPE);
            return vertExp.More();
        }

        /// <summary>
        /// A text or image in point-cloud mode counts whatever its geometry. Otherwise the decision
        /// comes from the geometry alone.
        /// </summary>
        public static bool IsPointCloudBody(Topology.Body? body, TopoDS_Shape? shape)
        {
            var text = body?.Shape as Text;
            if (text?.IsPointCloudMode == true) return true;

            var image = body?.Shape as ImageGeneratedShape;
            if (image?.IsPointCloudMode == true) return true;

            return IsPointCloudShape(shape);
        }

        /// <summary>
        /// The explorer skips vertices that belong to edges, so only free vertices become tracks.
        /// Each one is a single-point, open dot track, transformed and reported to the capture
        /// hook.
        /// </summary>
        public List<LaserTrack> ConvertVerticesToTracks(TopoDS_Shape? shape, Trsf transform)
        {
            var tracks = new List<LaserTrack>();
            if (shape == null) return tracks;

            var exp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.VERTEX, TopAbs_ShapeEnum.EDGE);
            while (exp.More())
            {
                var v = exp.Current().ToVertex();
                var pt = BRep_Tool.Pnt(v);
                var transformedPt = pt.Transformed(transform);

                var track = new LaserTrack
                {
                    IsClosed = false,
                    IsPointCloud = true,
                    IsDotMode = true
                };
                track.Points.Add(transformedPt);

                tracks.Add(track);
                _NativePrimitiveConverted?.Invoke(v, track);
                exp.Next();
            }

            return tracks;
        }


        /// <summary>
        /// Public entry without auto-text collection.
        /// </summary>
        public List<LaserTrack> ConvertBodyToTracks(Topology.Body body)
            => ConvertBodyToTracks(body, null);

        /// <summary>
        /// Materialize one non-body child of an embedded aggregate in the same
        /// object-local/world coordinate space as its owning group.
        /// </summary>
        public List<LaserTrack> ConvertEmbeddedShapeToTracks(Shape sourceShape)
            => ConvertEmbeddedShapeToTracks(sourceShape, false);

        /// <summary>
        /// The ordered program is tried first, with a callback that re-enters this method. Inside
        /// the stage scope Current is set, so the re-entry skips the program and goes on. If
        /// participation suppresses geometry, only control records are returned. Otherwise the core
        /// result is height-stamped, its auto-text history is completed according to whether
        /// anything was produced, and it is tagged and given its snapshot.
        /// </summary>
        internal List<LaserTrack> ConvertEmbeddedShapeToTracks(
            Shape sourceShape, bool preserveGroupLeaves)
        {
            if (TryConvertOrderedProgram(
                    sourceShape,
                    () => ConvertEmbeddedShapeToTracks(sourceShape, preserveGroupLeaves),
                    out var programTracks))
                return programTracks!;
            using var conversionScope = ObjectMarkingParticipation.EnterConversion(
                sourceShape);
            if (conversionScope.SuppressesGeometry)
                return ObjectMarkingParticipation.ControlRecords(sourceShape);
            using var autoTextHistory = AutoTextGeometryHistory.BeginConversion(sourceShape);
            var converted = Object25DTrackHeight.Stamp(
                sourceShape, ConvertEmbeddedShapeToTracksCore(sourceShape, preserveGroupLeaves));
            autoTextHistory?.Complete(converted.Count > 0);
            TagAutoTextTracks(sourceShape, converted);
            ObjectProcessSnapshot.Attach(sourceShape, converted);
            return converted;
        }

        /// <summary>
        /// Output stays in the object's local space: every branch uses Trsf.Identity and the caller
        /// places the result. The branches are tried in order and the first that produces a result
        /// returns.
        /// </summary>
        private List<LaserTrack> ConvertEmbeddedShapeToTracksCore(
            Shape sourceShape, bool preserveGroupLeaves)
        {
            var result = new List<LaserTrack>();
            if (sourceShape == null) return result;
            // The aggregate's legacy re-run calls the core method directly, so stages and
            // participation are not entered a second time.
            if (TryConvertAggregateChildPrograms(
                    sourceShape, Trsf.Identity,
                    () => ConvertEmbeddedShapeToTracksCore(
                        sourceShape, preserveGroupLeaves), out var aggregateChildren))
                return aggregateChildren!;
            // Mapping failures are raised before any geometry path, so they surface as
            // SurfaceMappingException rather than as empty output.
            ValidateSurfaceMapping(sourceShape);

            if (TryConvertSurfaceGroupTracks(sourceShape, Trsf.Identity, out var surfaceTracks))
                return surfaceTracks!;
            if (TryConvertCylinderTracks(sourceShape, Trsf.Identity, out var cylinderTracks))
                return cylinderTracks!;
            if (TryConvertEmptyCompositeControls(
                    sourceShape, Trsf.Identity, out var emptyTracks))
                return emptyTracks!;
            // True for a group or array whose engraving exists and has no enabled fill. Any other
            // shape, or a composite with null engraving, gives false.
            bool IsUnfilledComposite()
            {
                var source = sourceShape switch
                {
                    Group2D group => group.Engraving,
                    MatrixArrayShape matrix => matrix.Engraving,
                    RingArrayShape ring => ring.Engraving,
                    _ => null
                };
                return source is { HasEnabledFill: false };
            }
            // Unfilled composites keep their leaves when asked to. Composites that need leaf
            // conversion, and variable groups or arrays, are also converted whole through
            // ConvertProcessComposite.
            if (preserveGroupLeaves && IsUnfilledComposite())
                return ConvertProcessComposite(
                    sourceShape, Trsf.Identity, preserveGroupLeaves: true);
            if (ObjectProcessSnapshot.RequiresLeafConversion(sourceShape))
                return ConvertProcessComposite(sourceShape, Trsf.Identity);
            if (CanSplitVariableGroup(sourceShape)
                || IsVariableArray(sourceShape))
                return ConvertProcessComposite(sourceShape, Trsf.Identity);
            
            // Control shapes produce exactly one control record, with no input gate in front.
            if (sourceShape is DelayTimer dt)
            {
                result.Add(new LaserTrack { IsDelayOnly = true, DelayMs = dt.DelayMs });
                return result;
            }
            if (sourceShape is InputPort inp)
            {
                result.Add(new LaserTrack
                {
                    IsInputWait = true, InputMask = inp.Mask, InputExpected = inp.ExpectedValue,
                    InputMessageEnabled = inp.MessageEnabled, InputMessage = inp.Message ?? ""
                });
                return result;
            }
            if (sourceShape is OutputPort outp)
            {
                result.Add(new LaserTrack { IsOutputWrite = true, OutputMask = outp.Mask, OutputHigh = outp.OutputHigh,
                    OutputPulseMode = outp.PulseMode, OutputPulseWidthMs = outp.PulseWidthMs,
                    OutputWholePortMode = outp.WholePortMode, OutputWholeValue = outp.WholeValue });
                return result;
            }

            // The object's input gate is built once and put at index 0 of whichever later path
            // produces the result.
            LaserTrack? inputTrack = null;
            if (sourceShape is IEngravable ieInput)
            {
                if ((ieInput.Engraving?.InputPortMask ?? 0) != 0)
                    inputTrack = new LaserTrack
                    {
                        IsInputWait = true,
                        IsObjectPrerequisite = true,
                        InputMask = ieInput.Engraving.InputPortMask,
                        InputExpected = ieInput.Engraving.InputPortExpectedValue,
                        InputMessageEnabled = false,
                        InputMessage = ""
                    };
            }

            if (DirectMarkingHelper.TryBuildObject25DCompositeTracks(
                    sourceShape, Trsf.Identity, out var compositeTracks, _SamplingDeflection))
            {
                if (inputTrack != null)
                    compositeTracks!.Insert(0, inputTrack);
                ApplyStrictHatchStitchPolicy(sourceShape, compositeTracks);
                return compositeTracks!;
            }
            // A code whose conversion fails falls through to the direct-marking check.
            // directHandled is true either when the code succeeded or when direct marking is
            // supported, and only the second case builds direct tracks.
            bool codeHandled = sourceShape is CodeBase code
                && TryConvertCodeMarkingTracks(code, Trsf.Identity, out result);
            bool directHandled = codeHandled
                || DirectMarkingHelper.SupportsDirectMarking(sourceShape);
            if (directHandled && !codeHandled)
            {
                result = DirectMarkingHelper.BuildTracks(sourceShape, Trsf.Identity, _SamplingDeflection);
            }
            // The BRep fallback runs only when nothing was produced and no code was handled. It is
            // skipped when direct marking was supported but the shape has geometry intentionally
            // disabled, so such a shape yields only its gate, if it has one.
            if (result.Count == 0 && !codeHandled)
            {
                if (!directHandled || !IsGeometryIntentionallyDisabled(sourceShape))
                {
                    var engravingShape = ObjectEngravingStageConversion
                        .GeometrySource(sourceShape).GetEngravingBRep();
                    if (engravingShape != null && !engravingShape.IsNull())
                    {
                        // Fallback order: point-cloud text gives vertex dots; otherwise a
                        // structured hatch; otherwise plain edges. If that is still empty, images
                        // give row scans and other shapes give free vertices, and meshes finally
                        // fall back to their triangles.
                        if (sourceShape is Text embeddedTextCloud && embeddedTextCloud.IsPointCloudMode)
                            result = ConvertVerticesToTracks(engravingShape, Trsf.Identity);
                        else if (!TryConvertStructuredHatchShape(
                                     sourceShape, engravingShape, Trsf.Identity, out result))
                        {
                            result = new List<LaserTrack>();
                            var edgeExp = new TopExp_Explorer(engravingShape, TopAbs_ShapeEnum.EDGE, TopAbs_ShapeEnum.SHAPE);
                            while (edgeExp.More())
                            {
                                var edge = edgeExp.Current().ToEdge();
                                var track = ProcessEdge(edge, Trsf.Identity);
                                if (track != null && track.Points.Count > 0) result.Add(track);
                                edgeExp.Next();
                            }

                            if (result.Count == 0)
                            {
                                if (sourceShape is ImageGeneratedShape img)
                                    result.AddRange(ConvertImageVerticesToRowTracks(engravingShape, Trsf.Identity, img));
                                else
                                {
                                    var vTracks = ConvertVerticesToTracks(engravingShape, Trsf.Identity);
                                    result.AddRange(vTracks);
                                }
                            }
                            if (result.Count == 0 && sourceShape.ShapeType == ShapeType.Mesh)
                                result.AddRange(ConvertTriangulationToTracks(engravingShape, Trsf.Identity));
                        }
                        // Aggregate attribution is added only to tracks made by this BRep
                        // fallback.
                        TagAggregateOutputSources(sourceShape, result, true);
                    }
                }
            }
            if (inputTrack != null) result.Insert(0, inputTrack);
            ApplyStrictHatchStitchPolicy(sourceShape, result);
            return result;
        }

        /// <summary>
        /// Convert a composite as a whole, prefixed by its object input gate.
        /// </summary>
        private List<LaserTrack> ConvertProcessComposite(Shape source, Trsf transform,
            bool preserveGroupLeaves = false)
        {
            // Prefers native 2.5D composite tracks, then group tracks for a Group2D, then generic
            // direct tracks, passing preserveGroupLeaves to each. A non-zero input mask adds a
            // message-less gate at the front.
            var tracks = DirectMarkingHelper.TryBuildObject25DCompositeTracks(
                source, transform, out var native, _SamplingDeflection, preserveGroupLeaves)
                ? native!
                : source is Group2D directGroup
                ? DirectMarkingHelper._BuildGroupTracks(directGroup, transform, _SamplingDeflection,
                    preserveGroupLeaves)
                : DirectMarkingHelper.BuildTracks(source, transform, _SamplingDeflection, preserveGroupLeaves);
            if (source is IEngravable { Engraving: { InputPortMask: not 0 } input })
                tracks.Insert(0, new LaserTrack
                {
                    IsInputWait = true,
                    IsObjectPrerequisite = true,
                    InputMask = input.InputPortMask,
                    InputExpected = input.InputPortExpectedValue,
                    InputMessageEnabled = false,
                    InputMessage = ""
                });
            ApplyStrictHatchStitchPolicy(source, tracks);
            return tracks;
        }

        /// <summary>
        /// True only when an engraving exists, outline is off, and each of the three fill slots is
        /// either disabled or has style None. For example, outline off, fill enabled with style
        /// None and slots 2 and 3 off gives true.
        /// </summary>
        private static bool IsGeometryIntentionallyDisabled(Shape shape)
        {
            if (shape is not IEngravable { Engraving: { } config }) return false;
            if (config.IsOutlineEnabled) return false;
            if ((!config.IsFillEnabled || config.Style == HatchStyle.None)
                && (!config.Slot2Enabled || config.Slot2Style == HatchStyle.None)
                && (!config.Slot3Enabled || config.Slot3Style == HatchStyle.None))
                return true;
            return false;
        }

        /// <summary>
        /// An explicitly emptied composite still emits its control records,
        /// and must not produce any geometry.
        /// </summary>
        private bool TryConvertEmptyCompositeControls(Shape shape, Trsf transform,
            out List<LaserTrack>? tracks)
        {
            // Applies only to a group or array whose geometry is intentionally disabled and which
            // SlopeModel reports as an explicitly disabled empty drawing. It also requires either
            // a slope projection or direct marking switched off. Any other case returns false and
            // conversion continues.
            tracks = null;
            if (shape is not (Group2D or MatrixArrayShape or RingArrayShape)
                || shape is not IEngravable { Engraving: { } config }
                || ((!config.Enable3D || config.Model3D is not SlopeModel)
                    && DirectMarkingHelper.Enabled)
                || !IsGeometryIntentionallyDisabled(shape)
                || !SlopeModel.IsExplicitlyDisabledEmptyDrawing(
                    shape, shape.GetBRep())) return false;

            // The built tracks must carry no points. Any geometry throws instead of being marked,
            // and the control records are returned with the gate in front.
            tracks = DirectMarkingHelper.BuildTracks(shape, transform, _SamplingDeflection);
            if (tracks.Any(track => track.Points?.Count > 0))
                throw new SurfaceMappingException(
                    "Empty composite artwork unexpectedly produced geometry.");
            if (config.InputPortMask != 0)
                tracks.Insert(0, new LaserTrack
                {
                    IsInputWait = true,
                    IsObjectPrerequisite = true,
                    InputMask = config.InputPortMask,
                    InputExpected = config.InputPortExpectedValue,
                    InputMessageEnabled = false,
                    InputMessage = ""
                });
            return true;
        }

        /// <summary>
        /// Every return path passes through the production-log capture for this body. The steps
        /// otherwise match ConvertEmbeddedShapeToTracks. Contributing auto texts are collected only
        /// when something was produced and a set was supplied.
        /// </summary>
        internal List<LaserTrack> ConvertBodyToTracks(Topology.Body body,
            ISet<Text>? contributingAutoTexts)
        {
            using var productCapture = new ProductionLogObjectCapture(body);
            if (TryConvertOrderedProgram(
                    body?.Shape, () => ConvertBodyToTracks(body, contributingAutoTexts),
                    out var programTracks))
                return productCapture.Attach(programTracks!, true)!;
            using var conversionScope = ObjectMarkingParticipation.EnterConversion(
                body?.Shape);
            if (conversionScope.SuppressesGeometry)
                return productCapture.Attach(
                    ObjectMarkingParticipation.ControlRecords(body?.Shape), true)!;
            using var autoTextHistory = AutoTextGeometryHistory.BeginConversion(body?.Shape);
            var converted = Object25DTrackHeight.Stamp(
                body?.Shape, ConvertBodyToTracksCore(body));
            autoTextHistory?.Complete(converted.Count > 0);
            TagAutoTextTracks(body?.Shape, converted);
            ObjectProcessSnapshot.Attach(body?.Shape, converted);
            if (converted.Count > 0 && contributingAutoTexts is not null)
                CollectContributingAutoTexts(
                    body?.Shape, false, contributingAutoTexts, 0,
                    new HashSet<Shape>(ReferenceEqualityComparer.Instance));
            return productCapture.Attach(converted, true)!;
        }

        /// <summary>
        /// Whether a group/array variable flows from its serial Text descendant.
        /// This requires runtime traversal, not only direct children.
        /// </summary>
        private static bool CanSplitVariableGroup(Shape? source)
        {
            // True for a Group2D with enabled auto text or auto-rotate hatch, no projection model,
            // and no active fill slot. A group with serial text and an active fill slot therefore
            // gives false and is converted as one whole.
            if (source is Group2D g
                && (AutoTextShapeTraversal.GetEnabledTexts(g).Count > 0
                    || AutoRotateHatchShapeTraversal.HasEnabledConfig(g))
                && (g.Engraving?.Enable3D != true || g.Engraving.Model3D == null)
                && (g.Engraving?.IsFillEnabled != true || g.Engraving.Style == HatchStyle.None)
                && (g.Engraving?.Slot2Enabled != true || g.Engraving.Slot2Style == HatchStyle.None)
                && (g.Engraving?.Slot3Enabled != true || g.Engraving.Slot3Style == HatchStyle.None))
                return true;
            return false;
        }

        private static bool IsVariableArray(Shape? source)
        {
            // Arrays with variable content qualify unless they are chart-mapped or
            // slope-projected. Their fill settings are not consulted.
            if (source is MatrixArrayShape or RingArrayShape
                && (AutoTextShapeTraversal.GetEnabledTexts(source).Count > 0
                    || AutoRotateHatchShapeTraversal.HasEnabledConfig(source))
                && !UsesSurfaceMapping(source)
                && source is not IEngravable { Engraving.Enable3D: true,
                    Engraving.Model3D: SlopeModel })
                return true;
            return false;
        }

        /// <summary>
        /// Only an enabled auto Text is tagged. Every geometry track gets the same one-element
        /// arrays, replacing earlier values. Control records are left alone.
        /// </summary>
        private static void TagAutoTextTracks(Shape? source, List<LaserTrack> tracks)
        {
            if (source is not Text text || !text.AutoTextEnabled) return;
            var sources = new[] { text };
            var outputSources = new[] { new AutoTextOutputSource(text) };
            foreach (var track in tracks)
                if (track != null && !track.IsInputWait && !track.IsOutputWrite && !track.IsDelayOnly)
                {
                    track.AutoTextSources = sources;
                    track.AutoTextOutputSources = outputSources;
                }
        }

        /// <summary>
        /// Same order as the embedded core, but with the body's transform. Native 2.5D composites
        /// and matrix and ring arrays are tried before the generic gate is built. An array
        /// conversion that returns null falls through to the later paths.
        /// </summary>
        private List<LaserTrack> ConvertBodyToTracksCore(Topology.Body body)
        {
            var result = new List<LaserTrack>();
            if (body?.Shape == null) return result;
            if (TryConvertAggregateChildPrograms(
                    body.Shape, body.GetTransformation(),
                    () => ConvertBodyToTracksCore(body), out var aggregateChildren))
                return aggregateChildren!;
            ValidateSurfaceMapping(body.Shape);

            if (TryConvertSurfaceGroupTracks(body.Shape, body.GetTransformation(), out var surfaceTracks))
                return surfaceTracks!;
            if (TryConvertCylinderTracks(body.Shape, body.GetTransformation(), out var cylinderTracks))
                return cylinderTracks!;
            if (TryConvertEmptyCompositeControls(
                    body.Shape, body.GetTransformation(), out var emptyTracks))
                return emptyTracks!;
            if (ObjectProcessSnapshot.RequiresLeafConversion(body.Shape))
                return ConvertProcessComposite(body.Shape, body.GetTransformation());
            if (CanSplitVariableGroup(body.Shape)
                || IsVariableArray(body.Shape))
                return ConvertProcessComposite(body.Shape, body.GetTransformation());
            
            // 处理 DelayTimer（延时/跳线）
            if (body.Shape is DelayTimer delayShape)
            {
                result.Add(new LaserTrack { IsDelayOnly = true, DelayMs = delayShape.DelayMs });
                return result;
            }

            if (body.Shape is InputPort ip)
            {
                result.Add(new LaserTrack
                {
                    IsInputWait = true, InputMask = ip.Mask, InputExpected = ip.ExpectedValue,
                    InputMessageEnabled = ip.MessageEnabled, InputMessage = ip.Message ?? ""
                });
                return result;
            }
            if (body.Shape is OutputPort op)
            {
                result.Add(new LaserTrack { IsOutputWrite = true, OutputMask = op.Mask, OutputHigh = op.OutputHigh,
                    OutputPulseMode = op.PulseMode, OutputPulseWidthMs = op.PulseWidthMs,
                    OutputWholePortMode = op.WholePortMode, OutputWholeValue = op.WholeValue });
                return result;
            }

            LaserTrack? inputGateTrack = null;
            // The gate added to native 2.5D tracks has no message fields set, unlike the generic
            // gate built below.
            if (DirectMarkingHelper.TryBuildObject25DCompositeTracks(
                    body.Shape, body.GetTransformation(), out var native25DTracks,
                    _SamplingDeflection))
            {
                if (body.Shape is IEngravable inputGated
                    && (inputGated.Engraving?.InputPortMask ?? 0) != 0)
                    native25DTracks!.Insert(0, new LaserTrack
                    {
                        IsInputWait = true,
                        IsObjectPrerequisite = true,
                        InputMask = inputGated.Engraving.InputPortMask,
                        InputExpected = inputGated.Engraving.InputPortExpectedValue
                    });
                ApplyStrictHatchStitchPolicy(body.Shape, native25DTracks);
                return native25DTracks!;
            }

            if (body.Shape is MatrixArrayShape matrixArray)
            {
                var matrixTracks = ConvertMatrixArrayBodyToTracks(body, matrixArray);
                if (matrixTracks != null)
                {
                    ApplyStrictHatchStitchPolicy(body.Shape, matrixTracks);
                    return matrixTracks;
                }
            }

            if (body.Shape is RingArrayShape ringArray)
            {
                var ringTracks = ConvertRingArrayBodyToTracks(body, ringArray);
                if (ringTracks != null)
                {
                    ApplyStrictHatchStitchPolicy(body.Shape, ringTracks);
                    return ringTracks;
                }
            }
            
            if (body.Shape is IEngravable ie)
            {
                if ((ie.Engraving?.InputPortMask ?? 0) != 0)
                    inputGateTrack = new LaserTrack
                    {
                        IsInputWait = true,
                        IsObjectPrerequisite = true,
                        InputMask = ie.Engraving.InputPortMask,
                        InputExpected = ie.Engraving.InputPortExpectedValue,
                        InputMessageEnabled = false,
                        InputMessage = ""
                    };
            }
            if (body.Shape is CodeBase code
                && TryConvertCodeMarkingTracks(code, body.GetTransformation(), out var codeTracks))
            {
                if (inputGateTrack != null) codeTracks!.Insert(0, inputGateTrack);
                ApplyStrictHatchStitchPolicy(body.Shape, codeTracks);
                return codeTracks!;
            }

            // Direct tracks are returned when there are any. When the result is empty and geometry
            // is intentionally disabled, the returned list holds only the gate, or nothing.
            // Otherwise conversion falls back to the BRep.
            if (DirectMarkingHelper.SupportsDirectMarking(body.Shape))
            {
                var directTracks = DirectMarkingHelper.BuildTracks(
                    body.Shape, body.GetTransformation(), _SamplingDeflection);
                if (directTracks.Count > 0)
                {
                    if (inputGateTrack != null) directTracks.Insert(0, inputGateTrack);
                    ApplyStrictHatchStitchPolicy(body.Shape, directTracks);
                    return directTracks;
                }
                if (IsGeometryIntentionallyDisabled(body.Shape))
                {
                    if (inputGateTrack != null) directTracks.Add(inputGateTrack);
                    return directTracks;
                }
            }

            // A null BRep ends conversion with just the gate, if there is one.
            var shape = ObjectEngravingStageConversion.GeometrySource(body.Shape).GetEngravingBRep();
            if (shape == null)
            {
                if (inputGateTrack != null) result.Add(inputGateTrack);
                return result;
            }
            var world = body.GetTransformation();

            if (body.Shape is Text textCloud && textCloud.IsPointCloudMode)
            {
                var cloudResult = ConvertVerticesToTracks(shape, world);
                if (inputGateTrack != null) cloudResult.Insert(0, inputGateTrack);
                TagAggregateOutputSources(body.Shape, cloudResult, true);
                ApplyStrictHatchStitchPolicy(body.Shape, cloudResult);
                return cloudResult;
            }

            if (TryConvertStructuredHatchShape(body.Shape, shape, world, out var structuredResult))
            {
                if (inputGateTrack != null) structuredResult!.Insert(0, inputGateTrack);
                TagAggregateOutputSources(body.Shape, structuredResult, true);
                ApplyStrictHatchStitchPolicy(body.Shape, structuredResult);
                return structuredResult!;
            }

            var edgeExp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.EDGE, TopAbs_ShapeEnum.SHAPE);
            while (edgeExp.More())
            {
                var edge = edgeExp.Current().ToEdge();
                var track = ProcessEdge(edge, world);
                if (track != null && track.Points.Count > 0) result.Add(track);
                edgeExp.Next();
            }
            // The authored direction policy applies to edge tracks unless the shape is a fill
            // owner with outline disabled.
            if (body.Shape is not IEngravable fillOwner
                || fillOwner.Engraving is null
                || !fillOwner.Engraving.HasEnabledFill
                || fillOwner.Engraving.IsOutlineEnabled)
                ApplyAuthoredOutlinePolicy(body.Shape, result);

            if (result.Count == 0)
            {
                if (body.Shape is ImageGeneratedShape img)
                    result.AddRange(ConvertImageVerticesToRowTracks(shape, world, img));
                else
                {
                    var vTracks = ConvertVerticesToTracks(shape, world);
                    result.AddRange(vTracks);
                }
            }
            if (result.Count == 0 && body.Shape.ShapeType == ShapeType.Mesh)
                result.AddRange(ConvertTriangulationToTracks(shape, world));

            if (inputGateTrack != null) result.Insert(0, inputGateTrack);
            
            TagAggregateOutputSources(body.Shape, result, true);
            ApplyStrictHatchStitchPolicy(body.Shape, result);
            
            return result;
        }

        /// <summary>
        /// Collect the Text objects that actually entered conversion, ignoring
        /// a disabled sibling in the same group and stopping on recursive
        /// documents. Duplicate serial advance is cumulative per object.
        /// </summary>
        private void CollectContributingAutoTexts(
            Shape? shape, bool compositeDescendant, ISet<Text> result,
            int depth, ISet<Shape> active)
        {
            // Stops on null input, on depth beyond 64, or when the shape is already on the current
            // path. The path entry is removed in finally, so shared subtrees are still visited
            // from each parent.
            if (shape == null || result == null || depth > AutoTextContributionMaxDepth
                || !active.Add(shape))
                return;
            try
            {
                // A Text counts only when auto text is enabled and it actually produces tracks.
                // compositeDescendant selects which BRep is tested. Groups recurse into their
                // children and arrays into their source. Other shapes contribute nothing.
                if (shape is Text text)
                {
                    if (text.AutoTextEnabled
                        && TextProducesMarkingTracks(text, compositeDescendant))
                        result.Add(text);
                    return;
                }
                if (shape is Group2D group)
                {
                    if (group.Children is null) return;
                    foreach (var child in group.Children)
                        CollectContributingAutoTexts(child?.Shape, true, result,
                            depth + 1, active);
                    return;
                }
                if (shape is MatrixArrayShape matrix)
                {
                    CollectContributingAutoTexts(
                        matrix.SourceShape, true, result, depth + 1, active);
                    return;
                }
                if (shape is RingArrayShape ring)
                    CollectContributingAutoTexts(
                        ring.SourceShape, true, result, depth + 1, active);
            }
            finally
            {
                active.Remove(shape);
            }
        }

        /// <summary>
        /// Direct-marking tracks are tried first, then a full BRep conversion. Any exception is
        /// treated as "produces nothing".
        /// </summary>
        private bool TextProducesMarkingTracks(Text text, bool compositeDescendant)
        {
            try
            {
                if (DirectMarkingHelper.SupportsDirectMarking(text)
                    && DirectMarkingHelper.BuildTracks(
                        text, Trsf.Identity, _SamplingDeflection).Count > 0)
                    return true;
                var shape = compositeDescendant
                    ? text.GetBRep() : text.GetEngravingBRep();
                return shape != null && !shape.IsNull()
                    && ConvertShapeToTracks(shape, Trsf.Identity).Count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Chart-mapped codes are refused with an empty list. A null result from the builder also
        /// returns false, so the caller can fall back.
        /// </summary>
        private bool TryConvertCodeMarkingTracks(CodeBase code, Trsf transform, out List<LaserTrack> tracks,
            TopoDS_Shape? planarCodeGeometry = null)
        {
            if (UsesSurfaceMapping(code)) { tracks = []; return false; }
            tracks = DirectMarkingHelper.BuildCodeMarkingTracks(
                code, transform, planarCodeGeometry != null);
            if (tracks == null)
            {
                tracks = [];
                return false;
            }

            if (code is not (BarCode { HasHumanReadableMarkingText: true }
                or QrCode { HasHumanReadableMarkingText: true })) return true;

            // Human-readable text requires the code geometry to have exactly two direct children,
            // the first a compound holding the text. Another layout, or text that yields no
            // tracks, throws InvalidDataException.
            var children = GetDirectChildren(planarCodeGeometry ?? code.GetBRep());
            if (children.Count != 2 || children[0].ShapeType() != TopAbs_ShapeEnum.COMPOUND)
                throw new System.IO.InvalidDataException(
                    "The code's requested human-readable text geometry is unavailable.");
            int textPen = code is BarCode bar ? bar.TextPenIndex
                : code is QrCode qr ? qr.TextPenIndex : 0;
            var textTracks = ConvertShapeToTracks(children[0], transform);
            if (textTracks.Count == 0)
                throw new System.IO.InvalidDataException(
                    "The code's requested human-readable text produced no marking tracks.");
            // Text tracks carry no fill and no fill pen. The pen is TextPenIndex when it is
            // positive, otherwise -1 (none).
            foreach (var track in textTracks)
            {
                track.FillStyle = HatchStyle.None;
                track.FillPenIndex = -1;
                track.PenIndex = textPen > 0 ? textPen : -1;
            }
            // The callers insert actual input gates before this code stream,
            // keeping them preflighted before the first code flash.
            tracks.InsertRange(0, textTracks);
            return true;
        }

        /// <summary>
        /// Archived surface geometry and resolved spirals are handled first. After those, the
        /// method needs an engraving with an active fill slot that is not 3D-projected, unless the
        /// source is planar or the model is a cylinder. The BRep must then split into one hatch
        /// part and one outline part.
        /// </summary>
        private bool TryConvertStructuredHatchShape(
            Shape sourceShape,
            TopoDS_Shape engravingShape,
            Trsf transform,
            out List<LaserTrack> tracks,
            bool planarSurfaceSource = false)
        {
            tracks = null;
            if (ObjectEngravingStageConversion.GeometrySource(sourceShape)
                is ArchivedSurfaceTracks or PathCurve { UsesArchivedSurfaceProjection: true })
            {
                tracks = ConvertArchivedSurfaceTracks(engravingShape, transform);
                return true;
            }
            if (TryConvertSpiralPasses(
                    sourceShape, engravingShape, transform, out tracks))
                return true;
            if (sourceShape is not IEngravable engravable || engravable.Engraving == null)
                return false;

            var config = engravable.Engraving;
            bool hasActiveFill = (config.IsFillEnabled && config.Style != HatchStyle.None)
                || (config.Slot2Enabled && config.Slot2Style != HatchStyle.None)
                || (config.Slot3Enabled && config.Slot3Style != HatchStyle.None);
            if (!hasActiveFill || (!planarSurfaceSource && config.Enable3D
                && config.Model3D is not null and not CylinderModel))
                return false;
            if (!TryExtractHatchAndOutline(
                    engravingShape, config.FillBeforeOutline, out var hatchPart,
                    out var outlinePart))
                return false;

            var result = new List<LaserTrack>();
            // Outlines use spiral passes when they apply, otherwise plain edges, and then get the
            // authored direction policy.
            if (!TryConvertSpiralPasses(
                    sourceShape, outlinePart!, transform, out var outlinePasses))
                outlinePasses = ConvertShapeToTracks(outlinePart!, transform);
            ApplyAuthoredOutlinePolicy(sourceShape, outlinePasses);
            var enabledSlots = GetEnabledFillSlotConfigs(config);
            var hatchChildren = hatchPart != null ? GetDirectChildren(hatchPart) : null;
            // Splitting by slot needs one compound per enabled slot. For example, fill and slot 3
            // enabled give two configs, and a hatch with two compound children gives slot 0's
            // tracks then slot 2's. Otherwise the whole hatch takes the first slot's settings,
            // with aggregate attribution when more than one slot is enabled.
            bool canSplitByIdentity = hatchPart != null
                && hatchChildren!.Count == enabledSlots.Count
                && hatchChildren.All(child => child.ShapeType() == TopAbs_ShapeEnum.COMPOUND);
            if (canSplitByIdentity)
            {
                for (int index = 0; index < enabledSlots.Count; index++)
                {
                    var slotConfig = enabledSlots[index];
                    var slotTracks = ConvertShapeToTracks(hatchChildren![index], transform);
                    ApplyFillSlotMetadata(slotTracks, slotConfig, config.FillBeforeOutline,
                        new AutoHatchOutputSource(config, slotConfig));
                    result.AddRange(slotTracks);
                }
            }
            else
            {
                result = ConvertShapeToTracks(hatchPart!, transform);
                var slotConfig = enabledSlots.Count > 0 ? enabledSlots[0] : config;
                ApplyFillSlotMetadata(result, slotConfig, config.FillBeforeOutline,
                    enabledSlots.Count == 1 ? new AutoHatchOutputSource(config, slotConfig)
                    : AutoHatchOutputSource.ForAggregate(config));
            }
            // Outline tracks are set to FillStyle None, so CanJoin never joins them to hatch
            // tracks and the strict policy treats them as outline.
            foreach (var track in outlinePasses) track.FillStyle = HatchStyle.None;

            tracks = new List<LaserTrack>(result.Count + outlinePasses.Count);
            if (config.FillBeforeOutline)
            {
                tracks.AddRange(result);
                tracks.AddRange(outlinePasses);
            }
            else
            {
                tracks.AddRange(outlinePasses);
                tracks.AddRange(result);
            }
            // Order follows FillBeforeOutline. An empty combined result reports false, so callers
            // fall back to plain conversion.
            return tracks.Count > 0;
        }

        /// <summary>
        /// Up to three configs, in slot order, built with indexes 0, 1 and 2.
        /// </summary>
        private static List<EngravingConfig> GetEnabledFillSlotConfigs(EngravingConfig config)
        {
            var result = new List<EngravingConfig>(3);
            if (config.IsFillEnabled && config.Style != HatchStyle.None)
                result.Add(config.CreateFillSlotConfig(0));
            if (config.Slot2Enabled && config.Slot2Style != HatchStyle.None)
                result.Add(config.CreateFillSlotConfig(1));
            if (config.Slot3Enabled && config.Slot3Style != HatchStyle.None)
                result.Add(config.CreateFillSlotConfig(2));
            return result;
        }

        /// <summary>
        /// A slot style of None is recorded as ParallelNoConnect, so every hatch track carries a
        /// real style together with its angle, order flag, attribution and hatch pen.
        /// </summary>
        private static void ApplyFillSlotMetadata(
            IEnumerable<LaserTrack> tracks, EngravingConfig slotConfig, bool fillBeforeOutline,
            AutoHatchOutputSource outputSource)
        {
            foreach (var track in tracks)
            {
                track.FillStyle = slotConfig.Style == HatchStyle.None
                    ? HatchStyle.ParallelNoConnect : slotConfig.Style;
                track.FillAngle = slotConfig.EffectiveHatchStartAngle;
                track.FillBeforeOutline = fillBeforeOutline;
                track.AutoHatchOutputSource = outputSource;
                track.FillPenIndex = slotConfig.HatchPenNumber;
            }
        }

        /// <summary>
        /// Returns the first active slot's style in slot order, with ParallelNoConnect when none is
        /// active.
        /// </summary>
        private static HatchStyle ResolveEffectiveHatchStyle(EngravingConfig config)
        {
            if (config.IsFillEnabled && config.Style != HatchStyle.None) return config.Style;
            if (config.Slot2Enabled && config.Slot2Style != HatchStyle.None) return config.Slot2Style;
            if (config.Slot3Enabled && config.Slot3Style != HatchStyle.None) return config.Slot3Style;
            return HatchStyle.ParallelNoConnect;
        }

        /// <summary>
        /// Expects a compound with exactly two compound children, unwrapping at most one
        /// single-compound layer. With fill first, the first child is the hatch. For example, [A,
        /// B] with fillFirst=false gives outline A and hatch B.
        /// </summary>
        private static bool TryExtractHatchAndOutline(
            TopoDS_Shape shape,
            bool fillFirst,
            out TopoDS_Shape? hatchPart,
            out TopoDS_Shape? outlinePart)
        {
            hatchPart = null;
            outlinePart = null;
            if (shape == null || shape.ShapeType() != TopAbs_ShapeEnum.COMPOUND) return false;

            var topChildren = GetDirectChildren(shape);
            if (topChildren.Count == 1 && topChildren[0].ShapeType() == TopAbs_ShapeEnum.COMPOUND)
                topChildren = GetDirectChildren(topChildren[0]);
            if (topChildren.Count != 2
                || topChildren[0].ShapeType() != TopAbs_ShapeEnum.COMPOUND
                || topChildren[1].ShapeType() != TopAbs_ShapeEnum.COMPOUND)
                return false;

            hatchPart = fillFirst ? topChildren[0] : topChildren[1];
            outlinePart = fillFirst ? topChildren[1] : topChildren[0];
            return true;
        }

        /// <summary>
        /// One level only, in iterator order. Null gives an empty list.
        /// </summary>
        private static List<TopoDS_Shape> GetDirectChildren(TopoDS_Shape? parent)
        {
            var children = new List<TopoDS_Shape>();
            if (parent == null) return children;
            var iterator = new TopoDS_Iterator(parent);
            while (iterator.More())
            {
                children.Add(iterator.Value());
                iterator.Next();
            }
            return children;
        }

        /// <summary>
        /// Opt into endpoint-only stitching when the source contains lines
        /// that must never be merged into one path. Plain fill outputs have
        /// no such source record, so their 10um tolerance is unchanged.
        /// </summary>
        private static void ApplyStrictHatchStitchPolicy(
            Shape shape, IEnumerable<LaserTrack>? tracks)
        {
            // Lines that must keep their endpoints set a tolerance of 0 on non-fill tracks, so
            // only exactly equal endpoints join. Strict hatch styles cap the remaining tracks at
            // 1e-5. For example, a track tolerance of 0.01 becomes 0.00001.
            if (tracks is null) return;
            bool protectsLines = HasUnmergedSourceLines(
                shape, new HashSet<Shape>(ReferenceEqualityComparer.Instance));
            bool usesStrictHatch = UsesStrictHatchStitching(shape);
            if (!protectsLines && !usesStrictHatch) return;
            foreach (var track in tracks)
            {
                if (track is null) continue;
                if (protectsLines && track.FillStyle == HatchStyle.None)
                    // A whole authored entity or connected path may cross the
                    // global tolerance unchanged, but boundaries of individual
                    // generated PolyLine curves/members remain strict.
                    track.StitchTolerance = 0;
                else if (usesStrictHatch)
                {
                    track.StitchTolerance = Math.Min(
                        track.StitchTolerance, 1e-5);
                }
            }
        }

        /// <summary>
        /// Detect an individually generated PolyLine curve under a composite
        /// object. Those boundaries remain strict even when unrelated vector
        /// members in the same drawing use the user's global tolerance.
        /// </summary>
        private static bool HasUnmergedSourceLines(
            Shape? shape, HashSet<Shape> visited)
        {
            // True as soon as any PolyLine with preserved source endpoints is found under a group
            // or array source. The visited set prevents repeated or cyclic visits.
            if (shape is null || !visited.Add(shape)) return false;
            return shape switch
            {
                PolyLine { PreserveSourceLineEndpoints: true } => true,
                Group2D group => group.Children?.Any(child =>
                    HasUnmergedSourceLines(child?.Shape, visited)) == true,
                MatrixArrayShape matrix =>
                    HasUnmergedSourceLines(matrix.SourceShape, visited),
                RingArrayShape ring =>
                    HasUnmergedSourceLines(ring.SourceShape, visited),
                _ => false
            };
        }

        /// <summary>
        /// Recognize the exact hatch fills that require fill-stage endpoints
        /// to remain distinct. Identical ordinary paths in the same drawing
        /// keep their ordinary endpoint-only stitch tolerance.
        /// </summary>
        private static bool UsesStrictHatchStitching(Shape shape)
        {
            // Arrays delegate to their source and their own engraving is not consulted. Any
            // enabled slot whose style is in the listed set makes the shape strict.
            if (shape is MatrixArrayShape matrix)
                return UsesStrictHatchStitching(matrix.SourceShape);
            if (shape is RingArrayShape ring)
                return UsesStrictHatchStitching(ring.SourceShape);
            if (shape is not IEngravable { Engraving: { } config }) return false;
            static bool RequiresStrictTolerance(bool enabled, HatchStyle style)
                => enabled && style is HatchStyle.ParallelNoConnect
                    or HatchStyle.Circle or HatchStyle.Bow or HatchStyle.ZNoConnect
                    or HatchStyle.CrossHatch or HatchStyle.BowOptimized;
            return RequiresStrictTolerance(config.IsFillEnabled, config.Style)
                || RequiresStrictTolerance(config.Slot2Enabled, config.Slot2Style)
                || RequiresStrictTolerance(config.Slot3Enabled, config.Slot3Style);
        }

        /// <summary>
        /// Null means "not handled here" and the caller falls back. Slope-projected arrays and
        /// arrays without a predecessor return null. Direct tracks are used when there are any. A
        /// single-unit array whose predecessor is a BodyShapeOperand goes through the source object
        /// instead.
        /// </summary>
        private List<LaserTrack>? ConvertMatrixArrayBodyToTracks(
            Topology.Body arrayBody, MatrixArrayShape? matrixArray)
        {
            var arrayEngraving = matrixArray?.Engraving;
            if (arrayEngraving is { Enable3D: true, Model3D: SlopeModel })
                return null;
            if (arrayBody == null || matrixArray == null
                || arrayEngraving is { Enable3D: true, Model3D: SlopeModel }
                || matrixArray.Predecessor is not { } op)
                return null;
            if (DirectMarkingHelper.SupportsDirectMarking(matrixArray))
            {
                var direct = DirectMarkingHelper.BuildTracks(
                    matrixArray, arrayBody.GetTransformation(),
                    _SamplingDeflection);
                if (direct.Count > 0) return direct;
            }
            if (matrixArray.IsSingleSourceUnit && op is BodyShapeOperand)
                return ConvertLegacySingleArrayUnitToTracks(
                    arrayBody, matrixArray, matrixArray, matrixArray.SourceShape,
                    matrixArray.ProtectSerialText);
            // The serial state is applied for each copy before the source BRep is rebuilt, so each
            // copy's geometry reflects its own serial values. A null rebuild reuses the previous
            // copy's BRep.
            var serialState = CreateSerialState(matrixArray, op);
            var sourceShape = GetMatrixSourceBRep(arrayBody, op, 0, serialState);
            if (sourceShape == null || sourceShape.IsNull()) return null;

            var tracks = new List<LaserTrack>();
            var bodyTransform = arrayBody.GetTransformation();
            Shape sourceObject = GetOperandShape(op)!;
            // Serial strides are skipped when serial text is protected. Otherwise each copy's
            // attribution is offset by its index.
            var serialStrides = matrixArray.ProtectSerialText
                ? null : AutoTextShapeTraversal.GetAdvanceCounts(sourceObject);
            // Applies the unit affine and then the offset; offsets within 1e-9 skip the
            // translation. A translation that fails drops that copy without notice. The residual
            // transform and the body transform come last.
            void AddCopy(TopoDS_Shape sourceForCopy, double dx, double dy, int copyIndex)
            {
                // A linked array replaces the first wrapped artwork while
                // retaining serial and 2.5D progression assigned to that
                // original occurrence.
                if (matrixArray.SkipsReferencedOriginal && copyIndex == 0) return;
                var current = ApplyArrayUnitBRep(matrixArray, sourceForCopy);
                if (Math.Abs(dx) > 1e-9 || Math.Abs(dy) > 1e-9)
                {
                    var translation = new Trsf();
                    translation.SetTranslation(new Vec(dx, dy, 0));
                    var transformer = new BRepBuilderAPI_Transform(current, translation, false);
                    if (!transformer.IsDone()) return;
                    current = transformer.Shape();
                }
                var copyTracks = ConvertShapeToTracks(
                    ArrayAffineMath.Apply(current, matrixArray.ResidualTransform),
                    bodyTransform);
                TagAggregateOutputSources(sourceObject, copyTracks, true);
                if (serialStrides != null)
                    MarkOutputAttribution.OffsetSerialArrayCopy(
                        copyTracks, copyIndex, serialStrides);
                tracks.AddRange(copyTracks);
            }

            try
            {
                int copyIndex = 0;
                foreach (var (dx, dy) in matrixArray.GetCopyOffsets())
                {
                    sourceShape = GetMatrixSourceBRep(
                        arrayBody, op, copyIndex, serialState) ?? sourceShape;
                    AddCopy(sourceShape, dx, dy, copyIndex);
                    copyIndex++;
                }
            }
            finally { serialState?.Restore(); }
            return tracks;
        }

        /// <summary>
        /// Same contract as the matrix version. Unit bounds, or the stored layout bounds taken
        /// before the residual transform, give the unit center. The ring center lies one radius
        /// toward -X from it, so angle 0 reproduces the original position.
        /// </summary>
        private List<LaserTrack>? ConvertRingArrayBodyToTracks(
            Topology.Body arrayBody, RingArrayShape? ringArray)
        {
            var arrayEngraving = ringArray?.Engraving;
            if (arrayEngraving is { Enable3D: true, Model3D: SlopeModel })
                return null;
            if (arrayBody == null || ringArray == null
                || arrayEngraving is { Enable3D: true, Model3D: SlopeModel }
                || ringArray.Predecessor is not { } op) return null;
            if (DirectMarkingHelper.SupportsDirectMarking(ringArray))
            {
                var direct = DirectMarkingHelper.BuildTracks(
                    ringArray, arrayBody.GetTransformation(), _SamplingDeflection);
                if (direct.Count > 0) return direct;
            }
            if (ringArray.TotalCount <= 1 && op is BodyShapeOperand)
                return ConvertLegacySingleArrayUnitToTracks(
                    arrayBody, ringArray, ringArray, ringArray.SourceShape,
                    ringArray.ProtectSerialText);

            var serialState = AutoTextShapeTraversal.CreateArraySerialState(
                ringArray.SourceShape, ringArray.ProtectSerialText);
            var sourceShape = GetArraySourceBRep(arrayBody, op, 0, serialState);
            if (sourceShape == null || sourceShape.IsNull()) return null;
            var arrayUnitShape = ApplyArrayUnitBRep(ringArray, sourceShape);
            int totalCount = Math.Max(1, ringArray.TotalCount);
            if (totalCount <= 1)
            {
                var singleTracks = ConvertShapeToTracks(
                    ArrayAffineMath.Apply(arrayUnitShape, ringArray.ResidualTransform),
                    arrayBody.GetTransformation());
                TagAggregateOutputSources(ringArray.SourceShape, singleTracks, true);
                return singleTracks;
            }

            var arrayBounds = new Bnd_Box();
            BRepBndLib.AddOptimal(arrayUnitShape, arrayBounds, false, false);
            double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
            arrayBounds.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
            if (ArrayPlacement2D.TryGetUnitBoundsBeforeResidual(
                    ringArray, ringArray.SourceShape, out var layoutBounds))
            {
                minX = layoutBounds!.XMin; minY = layoutBounds.YMin;
                maxX = layoutBounds.XMax; maxY = layoutBounds.YMax;
            }
            double cx = (minX + maxX) / 2.0;
            double cy = (minY + maxY) / 2.0;
            double startCx = cx - ringArray.Radius;
            double startCy = cy;
            // Step is 360/count with even distribution, otherwise ObjectAngle, and the sign is +1
            // for counter-clockwise. For example, 4 copies, even, start 0, counter-clockwise give
            // angles 0, 90, 180 and 270.
            double step = ringArray.EvenDistribution
                ? 360.0 / totalCount
                : ringArray.ObjectAngle;
            double sign = ringArray.CounterClockwise ? 1.0 : -1.0;

            var tracks = new List<LaserTrack>();
            var bodyTransform = arrayBody.GetTransformation();
            var serialStrides = ringArray.ProtectSerialText
                ? null : AutoTextShapeTraversal.GetAdvanceCounts(ringArray.SourceShape);
            try
            {
                for (int i = 0; i < totalCount; i++)
                {
                    double angle = ringArray.StartAngle + i * step * sign;
                    // Normalizes into [0,360). For example, -90 gives ((-90 % 360) + 360) % 360 =
                    // 270. With a BodyShapeOperand predecessor, the copy at about 0° is skipped
                    // because it coincides with the original.
                    double normalized = (angle % 360.0 + 360.0) % 360.0;
                    if (ringArray.Predecessor is BodyShapeOperand
                        && (normalized < 1e-6 || normalized > 360.0 - 1e-6)) continue;
                    var copySourceShape = serialState == null
                        ? sourceShape
                        : GetArraySourceBRep(arrayBody, op, i, serialState) ?? sourceShape;
                    var rotatedShape = ApplyArrayUnitBRep(ringArray, copySourceShape);
                    double radians = angle * Math.PI / 180.0;
                    TopoDS_Shape finalShape;
                    // Rotating copies turn about the ring center around Z. Otherwise the unit is
                    // translated to its slot. For example, unit center (10,0) with radius 5 puts
                    // the ring center at (5,0), and at 90° the copy moves by dx=-5, dy=5.
                    if (ringArray.RotateObjects)
                    {
                        var trsf = new Trsf();
                        trsf.SetRotation(
                            new Ax1(new Pnt(startCx, startCy, 0), new Dir(0, 0, 1)),
                            radians);
                        var builder = new BRepBuilderAPI_Transform(rotatedShape, trsf, false);
                        if (!builder.IsDone()) continue;
                        finalShape = builder.Shape();
                    }
                    else
                    {
                        double finalCx = startCx + ringArray.Radius * Math.Cos(radians);
                        double finalCy = startCy + ringArray.Radius * Math.Sin(radians);
                        double dx = finalCx - cx;
                        double dy = finalCy - cy;
                        if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9)
                            finalShape = rotatedShape;
                        else
                        {
                            var trsf = new Trsf();
                            trsf.SetTranslation(new Vec(dx, dy, 0));
                            var builder = new BRepBuilderAPI_Transform(rotatedShape, trsf, false);
                            if (!builder.IsDone()) continue;
                            finalShape = builder.Shape();
                        }
                    }

                    var copyTracks = ConvertShapeToTracks(
                        ArrayAffineMath.Apply(finalShape, ringArray.ResidualTransform),
                        bodyTransform);
                    TagAggregateOutputSources(ringArray.SourceShape, copyTracks, true);
                    if (serialStrides != null)
                        MarkOutputAttribution.OffsetSerialArrayCopy(copyTracks, i, serialStrides);
                    tracks.AddRange(copyTracks);
                }
            }
            finally { serialState?.Restore(); }

            return tracks;
        }

        /// <summary>
        /// Convert a single-unit array through its source object and place the
        /// resulting tracks with the array's unit transform.
        /// </summary>
        private List<LaserTrack> ConvertLegacySingleArrayUnitToTracks(
            Topology.Body body, Shape2D array, IUnitArrayShape unit,
            Shape source, bool protectSerialText)
        {
            // Serial index 0 is applied. The source is converted as an embedded shape, running its
            // own program, with a deflection derived for the array unit. The tracks are then
            // placed by the array's unit transform. The serial state is restored in finally.
            var serialState = AutoTextShapeTraversal.CreateArraySerialState(
                source, protectSerialText);
            try
            {
                serialState?.Apply(0);
                var converter = new SketchConverter(DirectMarkingHelper.ArraySourceChordDeflection(
                    unit, _SamplingDeflection));
                var sourceTracks = converter.ConvertEmbeddedShapeToTracks(source);
                return DirectMarkingHelper.TransformSingleArrayUnitTracks(
                    array, unit, source, sourceTracks, body.GetTransformation());
            }
            finally { serialState?.Restore(); }
        }

        /// <summary>
        /// The serial state must be applied before GetBRep, since the operand geometry is evaluated
        /// in the body's coordinate system with the current serial values. A negative copy index
        /// skips the apply.
        /// </summary>
        private static TopoDS_Shape? GetMatrixSourceBRep(
            Topology.Body arrayBody, IShapeOperand operand, int copyIndex,
            AutoTextArraySerialState? serialState)
        {
            if (arrayBody == null || operand == null) return null;
            if (serialState != null && copyIndex >= 0) serialState.Apply(copyIndex);
            return operand.GetBRep(arrayBody.GetCoordinateSystem());
        }

        private static AutoTextArraySerialState? CreateSerialState(
            MatrixArrayShape matrixArray, IShapeOperand operand)
            => AutoTextShapeTraversal.CreateArraySerialState(
                GetOperandShape(operand), matrixArray?.ProtectSerialText ?? false);

        private static TopoDS_Shape? GetArraySourceBRep(
            Topology.Body arrayBody, IShapeOperand operand, int copyIndex,
            AutoTextArraySerialState? serialState)
        {
            if (arrayBody == null || operand == null) return null;
            serialState?.Apply(copyIndex);
            return operand.GetBRep(arrayBody.GetCoordinateSystem());
        }

        /// <summary>
        /// A Shape operand is itself, a BodyShapeOperand gives its Shape, and anything else gives
        /// null.
        /// </summary>
        private static Shape? GetOperandShape(IShapeOperand operand)
            => operand is Shape shape ? shape
                : operand is BodyShapeOperand contour ? contour.Shape : null;

        /// <summary>
        /// Applies the unit affine about the source center. The stored layout bounds are used when
        /// a modifier has them, otherwise the BRep bounding box. For example, bounds X 0..20 and Y
        /// 0..10 give center (10,5).
        /// </summary>
        private static TopoDS_Shape ApplyArrayUnitBRep(
            IUnitArrayShape? unit, TopoDS_Shape sourceShape)
        {
            if (unit == null || sourceShape == null) return sourceShape;
            if (unit is ModifierBase2D modifier
                && ArrayPlacement2D.TryGetSourceBounds(
                    modifier, GetOperandShape(modifier.Predecessor),
                    out var layoutBounds))
                // The stored source layout bounds give the unit center.
                return ArrayAffineMath.Apply(sourceShape,
                    ArrayAffine2D.From(ArrayAffineMath.Unit(unit,
                        (layoutBounds!.XMin + layoutBounds.XMax) * 0.5,
                        (layoutBounds.YMin + layoutBounds.YMax) * 0.5)));
            var bounds = new Bnd_Box();
            BRepBndLib.Add(sourceShape, bounds);
            double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
            bounds.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
            return ArrayAffineMath.Apply(sourceShape, ArrayAffine2D.From(
                ArrayAffineMath.Unit(unit, (minX + maxX) * 0.5, (minY + maxY) * 0.5)));
        }

        /// <summary>
        /// Turns image vertices into raster rows. Points keep their vertex index so grays stay
        /// aligned after sorting. The rows are grouped along one axis, thinned, ordered and
        /// optionally interleaved, and surface-mapped when required.
        /// </summary>
        public List<LaserTrack> ConvertImageVerticesToRowTracks(TopoDS_Shape? shape, Trsf transform, ImageGeneratedShape? imgShape)
        {
            var tracks = new List<LaserTrack>();
            if (shape == null || imgShape == null) return tracks;

            var mapping = imgShape.Engraving?.Enable3D == true
                ? imgShape.Engraving.Model3D as CustomBackingModel : null;
            bool surfaceMapping = mapping?.HasChartMapping ?? false;
            using var mapper = surfaceMapping
                ? SurfaceMappingProjector.FromBinding(mapping!) : null;
            // Keep each vertex's source-image index with its transformed point.
            // Sorting grayscale separately by coordinate value can misassign
            // intensities when unrelated points share the same row coordinate.
            var ptsWithGray = new List<(Pnt P, int GrayIdx)>();
            var vertexExp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.VERTEX, TopAbs_ShapeEnum.SHAPE);
            int vertexIndex = 0;
            while (vertexExp.More())
            {
                var v = vertexExp.Current().ToVertex();
                Pnt pt = BRep_Tool.Pnt(v);
                ptsWithGray.Add((pt.Transformed(transform), vertexIndex++));
                vertexExp.Next();
            }
            if (ptsWithGray.Count == 0) return tracks;

            if (surfaceMapping)
            {
                // A chart-mapped image replaces points and gray indexes with the mapping cache.
                // The cache must be current and match the vertex count, or the call throws.
                if (!mapping!.IsMappingCacheCurrent()
                    || mapping.MappingSourcePoints?.Count != ptsWithGray.Count
                    || mapping.MappingSourceIndices?.Count != ptsWithGray.Count)
                    throw new SurfaceMappingException(
                        "图片排版点与曲面点不一致，请重新应用贴图。");
                for (int index = 0; index < ptsWithGray.Count; index++)
                    ptsWithGray[index] = (
                        mapping.MappingSourcePoints[index], mapping.MappingSourceIndices[index]);
            }

            var grayscales = imgShape.LastGeneratedGrayscales;
            // Grays are used only with power adjustment on and a valid lookup. The non-mapped case
            // requires one gray per vertex.
            bool useGrays = imgShape.AdjustPower && grayscales != null
                && (surfaceMapping
                    ? ptsWithGray.All(item => item.GrayIdx >= 0
                        && item.GrayIdx < grayscales.Count)
                    : grayscales.Count == ptsWithGray.Count);

            // Scale DPI to step size in mm (25.4 mm is 1 inch)
            double dpi = Math.Max(1.0, imgShape.Dpi);
            // For example, 254 DPI gives a 0.1 mm step and a row tolerance of 0.05.
            double stepSize = 25.4 / dpi; // Spacing between hatch passes

            double lineSpacing = stepSize;
            double tolerance = lineSpacing * 0.5;

            // Points below the threshold are dropped, and an image with no points left yields no
            // tracks.
            if (imgShape.SkipLowGray && useGrays)
            {
                int threshold = imgShape.LowGrayThreshold;
                ptsWithGray = ptsWithGray.FindAll(it => grayscales![it.GrayIdx] >= threshold);
                if (ptsWithGray.Count == 0) return tracks;
            }

            bool yDir = imgShape.YDirectionScan;

            // X-direction scans form rows by Y and order points by X. Y-direction scans swap the
            // two axes.
            Func<(Pnt P, int), double> primaryKey = yDir ? (it => it.P.X) : (it => it.P.Y);
            Func<(Pnt P, int), double> secondaryKey = yDir ? (it => it.P.Y) : (it => it.P.X);

            ptsWithGray.Sort((a, b) => primaryKey(a).CompareTo(primaryKey(b)));

            var rows = new List<List<(Pnt P, int)>>();
            List<(Pnt P, int)>? currentRow = null;
            double lastRowVal = double.NaN;

            foreach (var item in ptsWithGray)
            {
                double val = primaryKey(item);
                // A new row starts when a point differs from the row's first value by more than
                // the tolerance. The reference is not updated by later points in the row.
                if (currentRow == null || Math.Abs(val - lastRowVal) > tolerance)
                {
                    currentRow = new List<(Pnt P, int)>();
                    rows.Add(currentRow);
                    lastRowVal = val;
                }
                currentRow.Add(item);
            }

            // Keeps every n-th row. For example, 3 keeps rows 0, 3, 6 and so on.
            int increment = Math.Max(1, imgShape.RowIncrement);
            if (increment > 1)
            {
                var filteredRows = new List<List<(Pnt, int)>>();
                for (int i = 0; i < rows.Count; i += increment) filteredRows.Add(rows[i]);
                rows = filteredRows;
            }

            bool biScan = imgShape.BiDirectionalScan;
            bool interleaved = imgShape.DotInterleaved;
            double halfStep = stepSize * 0.5;

            byte[]? table = imgShape.GrayscalePowerTable;
            for (int r = 0; r < rows.Count; r++)
            {
                var row = rows[r];
                row.Sort((a, b) => secondaryKey(a).CompareTo(secondaryKey(b)));
                // Odd rows after thinning are reversed for bidirectional scanning. With
                // interleaving they are also shifted by half a step along the scan axis.
                if (biScan && (r % 2 == 1)) row.Reverse();

                // Create track with proper optimization parameters, but don't stitch points!
                var track = new LaserTrack
                {
                    IsClosed = false,
                    IsPointCloud = true,
                    IsBidirectional = biScan,
                    IsDotMode = imgShape.DotMode,
                    DotDurationMs = imgShape.DotDuration,
                    AdjustPowerByGray = imgShape.AdjustPower,
                    YDirectionScan = yDir,
                    RowIncrement = increment,
                    SkipLowGray = imgShape.SkipLowGray,
                    LowGrayThreshold = imgShape.LowGrayThreshold,
                    DotInterleaved = interleaved,
                    OptimizeMode = imgShape.OptimizeMode,
                    AccelDistance = imgShape.AccelDistance,
                    DecelDistance = imgShape.DecelDistance,
                    OverallOffset = imgShape.OverallOffset,
                    BidirectionalOffset = imgShape.BidirectionalOffset,
                    GrayscalePowerTable = useGrays && table != null && table.Length == 256 ? table : null
                };

                var g = useGrays ? new List<byte>(row.Count) : null;

                foreach (var (Item1, Item2) in row)
                {
                    var pt = Item1;
                    if (interleaved && r % 2 == 1)
                    {
                        if (yDir) pt = new Pnt(pt.X, pt.Y + halfStep, pt.Z);
                        else pt = new Pnt(pt.X + halfStep, pt.Y, pt.Z);
                    }
                    // Points that fall off the surface are skipped for a projection mapper. Any
                    // other mapper throws.
                    if (surfaceMapping && !mapper!.TryProject(pt, out pt))
                    {
                        if (mapper.IsProjection) continue;
                        throw new SurfaceMappingException(
                            "图片扫描点超出可贴表面，请调整图片位置或扫描设置。");
                    }
                    track.Points.Add(pt);
                    if (useGrays) g!.Add(grayscales![Item2]);
                }
                
                if (useGrays) track.PointGrayscales = g;
                if (track.Points.Count > 0) tracks.Add(track);
            }
            return tracks;
        }

        /// <summary>
        /// Each non-degenerated edge becomes one track. Only a shape with no edges falls back to
        /// triangles and then to free vertices; if edges exist but all are degenerated, the result
        /// is empty.
        /// </summary>
        public List<LaserTrack> ConvertShapeToTracks(TopoDS_Shape? shape, Trsf transform)
        {
            var tracks = new List<LaserTrack>();
            if (shape == null) return tracks;

            var exp = new TopExp_Explorer(shape, TopAbs_ShapeEnum.EDGE, TopAbs_ShapeEnum.SHAPE);
            bool hasEdges = false;
            while (exp.More())
            {
                hasEdges = true;
                var edge = exp.Current().ToEdge();
                var track = ProcessEdge(edge, transform);
                if (track != null && track.Points.Count > 0)
                    tracks.Add(track);
                exp.Next();
            }

            if (!hasEdges)
            {
                tracks.AddRange(ConvertTriangulationToTracks(shape, transform));
                if (tracks.Count == 0) tracks.AddRange(ConvertVerticesToTracks(shape, transform));
            }

            return tracks;
        }

        /// <summary>
        /// Each valid triangle becomes a closed four-point track that repeats its first vertex.
        /// Triangles with out-of-range indexes and a trailing partial triplet are skipped.
        /// </summary>
        private List<LaserTrack> ConvertTriangulationToTracks(TopoDS_Shape shape, Trsf transform)
        {
            var tracks = new List<LaserTrack>();
            var tData = TELVIBEX.Occt.Helper.TriangulationHelper.GetTriangulation(shape, false);
            if (tData != null && tData.Vertices != null && tData.Vertices.Length > 0)
            {
                var pts = tData.Vertices;
                var indices = tData.Indices;

                for (int i = 0; i < indices.Length; i += 3)
                {
                    if (i + 2 >= indices.Length) break;
                    int i1 = indices[i];
                    int i2 = indices[i + 1];
                    int i3 = indices[i + 2];
                    if (i1 >= 0 && i1 < pts.Length && i2 >= 0 && i2 < pts.Length && i3 >= 0 && i3 < pts.Length)
                    {
                        var v1 = pts[i1].Transformed(transform);
                        var v2 = pts[i2].Transformed(transform);
                        var v3 = pts[i3].Transformed(transform);

                        var track = new LaserTrack { IsClosed = true };
                        track.Points.Add(v1);
                        track.Points.Add(v2);
                        track.Points.Add(v3);
                        track.Points.Add(v1);
                        tracks.Add(track);
                    }
                }
            }
            return tracks;
        }

        /// <summary>
        /// Samples with the instance deflection and then transforms. A track is closed when both
        /// ends are the same vertex or the adaptor reports closure. The last point is then copied
        /// from the first so the stitcher sees exact closure. The exception filter rejects every
        /// exception, so sampling errors reach the caller.
        /// </summary>
        private LaserTrack? ProcessEdge(TopoDS_Edge edge, Trsf transform)
        {
            if (BRep_Tool.Degenerated(edge)) return null;
            var track = new LaserTrack();
            try
            {
                var adaptor = new BRepAdaptor_Curve(edge);
                double u1 = adaptor.FirstParameter();
                double u2 = adaptor.LastParameter();
                AdaptiveDiscretize(adaptor, u1, u2, track.Points, _SamplingDeflection);
                for (int i = 0; i < track.Points.Count; i++)
                    track.Points[i] = track.Points[i].Transformed(transform);

                bool isClosed = false;
                var first = TopExp.FirstVertex(edge);
                var last = TopExp.LastVertex(edge);
                if (first != null && last != null && first.IsSame(last))
                    isClosed = true;
                if (!isClosed) { try { isClosed = adaptor.IsClosed(); } catch { } }
                if (isClosed)
                {
                    track.IsClosed = true;
                    if (track.Points.Count >= 2) track.Points[^1] = track.Points[0];
                }
            }
            catch (Exception ex) when (ShouldSuppressEdgeConversionException(ex))
            {
                return null;
            }
            _NativePrimitiveConverted?.Invoke(edge, track);
            return track;
        }


        internal static bool ShouldSuppressEdgeConversionException(Exception exception) => false;

        /// <summary>
        /// ProjectionPolyline gets the first chance. Otherwise the start point is added only to an
        /// empty list and subdivision appends the end of each accepted span. A straight edge
        /// therefore gives [p1, p2].
        /// </summary>
        private static void AdaptiveDiscretize(BRepAdaptor_Curve curve, double u1, double u2, List<Pnt> points,
            double deflection = Deflection)
        {
            if (ProjectionPolyline.TryDiscretize(curve, u1, u2, points)) return;
            var p1 = curve.Value(u1);
            var p2 = curve.Value(u2);
            if (points.Count == 0) points.Add(p1);
            RecursiveSubdivide(curve, u1, u2, p1, p2, points, deflection);
        }

        private static void RecursiveSubdivide(BRepAdaptor_Curve curve, double u1, double u2,
            Pnt p1, Pnt p2, List<Pnt> points, double deflection)
        {
            RecursiveSubdivide(curve, u1, u2, p1, p2, points, 0, deflection);
        }

        /// <summary>
        /// Compares the curve point at the span's middle with the chord midpoint. Subdivision goes
        /// left before right, so points are appended in parameter order.
        /// </summary>
        private static void RecursiveSubdivide(BRepAdaptor_Curve curve, double u1, double u2,
            Pnt p1, Pnt p2, List<Pnt> points, int depth, double deflection)
        {
            double uMid = (u1 + u2) / 2.0;
            Pnt pMidReal = curve.Value(uMid);
            Pnt pMidLine = new Pnt((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0, (p1.Z + p2.Z) / 2.0);
            if (pMidReal.Distance(pMidLine) > deflection && depth < MaxRecursionDepth)
            {
                RecursiveSubdivide(curve, u1, uMid, p1, pMidReal, points, depth + 1, deflection);
                RecursiveSubdivide(curve, uMid, u2, pMidReal, p2, points, depth + 1, deflection);
            }
            else
            {
                points.Add(p2);
            }
        }

        /// <summary>
        /// 拼接轨迹
        /// </summary>
        public static List<LaserTrack> StitchAdjacentTracks(
            List<LaserTrack> tracks, double tolerance = 0.010)
        {
            // Control records and separate tracks are barriers, and each run between them is
            // stitched on its own. For example, [A, B, wait, C, D] gives stitch(A,B), wait,
            // stitch(C,D). A null list or one with fewer than two tracks is returned unchanged.
            static bool IsBarrier(LaserTrack? track) => track is not null
                && (track.IsInputWait || track.IsOutputWrite || track.IsDelayOnly
                    || track.KeepTrackSeparate);
            if (tracks is null || tracks.Count < 2)
                return tracks!;
            // A control/process record is a stage boundary, not geometry to
            // merge with its neighbors.  Stitch only each complete geometry run.
            if (tracks.Exists(IsBarrier))
            {
                var stitched = new List<LaserTrack>(tracks.Count);
                var run = new List<LaserTrack>();
                void FlushRun()
                {
                    if (run.Count == 0) return;
                    stitched.AddRange(StitchAdjacentTracksCore(run, tolerance));
                    run.Clear();
                }
                foreach (var track in tracks)
                {
                    if (IsBarrier(track)) { FlushRun(); stitched.Add(track); }
                    else run.Add(track);
                }
                FlushRun();
                return stitched;
            }
            return StitchAdjacentTracksCore(tracks, tolerance);
        }

        /// <summary>
        /// Greedy chaining over an endpoint index keyed by coordinates rounded to tolerance cells.
        /// Each unused track seeds a chain that grows at its tail first, then at its head, until no
        /// candidate joins or the ends close.
        /// </summary>
        private static List<LaserTrack> StitchAdjacentTracksCore(
            List<LaserTrack> tracks, double tolerance)
        {
            if (tracks == null) return null!;
            if (tracks.Count < 2)
            {
                // No adjacent track is compared for a one-track run, so apply
                // the same final refinement as multi-track stitching.
                if (tracks.Count == 1)
                    tracks[0]?.PromoteDirectionChangingAnchorsToCorners(45);
                return tracks;
            }

            // Closed tracks are not indexed, so they are never candidates for joining. Only
            // candidates whose rounded key matches exactly are considered.
            var state = (tolerance, tracks,
                endpointLookup: new Dictionary<(long, long, long), List<(int Index, bool isStart)>>());
            for (int i = 0; i < tracks.Count; i++)
            {
                if (tracks[i].Points == null || tracks[i].Points.Count < 2) continue;
                if (!HasClosingEndpoint(tracks[i], ref state))
                {
                    AddEndpoint(i, true, ref state);
                    AddEndpoint(i, false, ref state);
                }
            }

            bool[] used = new bool[tracks.Count];
            List<LaserTrack> stitchedTracks = new List<LaserTrack>();

            for (int i = 0; i < tracks.Count; i++)
            {
                if (used[i]) continue;
                if (tracks[i].Points == null || tracks[i].Points.Count < 2)
                {
                    stitchedTracks.Add(tracks[i]);
                    continue;
                }

                // A closing endpoint marks its whole track and cannot become
                // the seed of an open-chain extension.
                if (HasClosingEndpoint(tracks[i], ref state))
                {
                    tracks[i].IsClosed = true;
                    var start = tracks[i].Points[0];
                    tracks[i].Points[^1] = start;
                    tracks[i].PromoteDirectionChangingAnchorsToCorners(45);
                    stitchedTracks.Add(tracks[i]);
                    continue;
                }

                LaserTrack current = tracks[i];

                // Anchors always include both ends, and only in-range indexes are kept. Corners
                // stay null unless some track supplies them.
                HashSet<int> anchorIndices = new HashSet<int>();
                if (current.AnchorIndices != null)
                {
                    foreach (int idx in current.AnchorIndices)
                        if (idx >= 0 && idx < current.Points.Count) anchorIndices.Add(idx);
                }
                anchorIndices.Add(0);
                anchorIndices.Add(current.Points.Count - 1);

                HashSet<int>? cornerIndices = null;
                if (current.CornerIndices != null)
                {
                    cornerIndices = new HashSet<int>();
                    foreach (int idx in current.CornerIndices)
                        if (idx >= 0 && idx < current.Points.Count) cornerIndices.Add(idx);
                }
                bool closedByStitch = false;
                while (true)
                {
                    bool hasMoreExtension = false;

                    var tailKey = getNormKey(current.Points[^1], ref state);
                    if (state.endpointLookup.TryGetValue(tailKey, out var tailCandidates))
                    {
                        for (int j = 0; j < tailCandidates.Count; j++)
                        {
                            var (idx, isStart) = tailCandidates[j];
                            if (used[idx] || idx == i) continue;

                            var target = tracks[idx];
                            if (target.Points == null || target.Points.Count < 2) continue;
                            if (HasClosingEndpoint(target, ref state)) continue;

                            Pnt pA = current.Points[^1];
                            Pnt pB = isStart ? target.Points[0] : target.Points[^1];
                            if (CanJoin(
                                current, pA, target, pB, ref state))
                            {
                                // Appending skips the target's shared endpoint. A reversed target
                                // maps index ai to startIndex+addedCount-1-ai. For example,
                                // startIndex 4 with 3 target points maps 0 to 6.
                                int startIndex = current.Points.Count - 1;
                                int addedCount = target.Points.Count;
                                anchorIndices.Add(startIndex);

                                // Promote the most pessimistic seam tolerance so
                                // later seams with looser user/source tolerances
                                // cannot pass after a tighter seam already did.
                                current.StitchTolerance = CloseDistance(
                                    current, target, ref state);

                                if (isStart)
                                {
                                    for (int k = 1; k < target.Points.Count; k++)
                                        current.Points.Add(target.Points[k]);
                                    if (target.AnchorIndices != null)
                                        foreach (int ai in target.AnchorIndices)
                                            if (ai >= 0 && ai < addedCount)
                                                anchorIndices.Add(startIndex + ai);
                                    if (target.CornerIndices != null)
                                    {
                                        cornerIndices ??= new HashSet<int>();
                                        foreach (int ci in target.CornerIndices)
                                            if (ci >= 0 && ci < addedCount)
                                                cornerIndices.Add(startIndex + ci);
                                    }
                                }
                                else
                                {
                                    for (int k = target.Points.Count - 2; k >= 0; k--)
                                        current.Points.Add(target.Points[k]);
                                    if (target.AnchorIndices != null)
                                        foreach (int ai in target.AnchorIndices)
                                            if (ai >= 0 && ai < addedCount)
                                                anchorIndices.Add(startIndex + addedCount - 1 - ai);
                                    if (target.CornerIndices != null)
                                    {
                                        cornerIndices ??= new HashSet<int>();
                                        foreach (int ci in target.CornerIndices)
                                            if (ci >= 0 && ci < addedCount)
                                                cornerIndices.Add(startIndex + addedCount - 1 - ci);
                                    }
                                }
                                anchorIndices.Add(current.Points.Count - 1);

                                used[idx] = true;
                                hasMoreExtension = true;
                                break;
                            }
                        }
                    }

                    if (!hasMoreExtension)
                    {
                        var headKey = getNormKey(current.Points[0], ref state);
                        if (state.endpointLookup.TryGetValue(headKey, out var headCandidates))
                        {
                            for (int j = 0; j < headCandidates.Count; j++)
                            {
                                var (idx, isStart) = headCandidates[j];
                                if (used[idx] || idx == i) continue;

                                var target = tracks[idx];
                                if (target.Points == null || target.Points.Count < 2) continue;
                                if (HasClosingEndpoint(target, ref state)) continue;

                                Pnt pA = current.Points[0];
                                Pnt pB = isStart ? target.Points[0] : target.Points[^1];
                                if (CanJoin(
                                    current, pA, target, pB, ref state))
                                {
                                    // A head join prepends the target without its shared point and
                                    // shifts existing indexes by the prepended count. The old head
                                    // becomes anchor "shift".
                                    var prepend = new List<Pnt>(target.Points.Count);
                                    current.StitchTolerance = CloseDistance(
                                        current, target, ref state);
                                    if (isStart)
                                    {
                                        for (int k = target.Points.Count - 1; k >= 1; k--)
                                            prepend.Add(target.Points[k]);
                                    }
                                    else
                                    {
                                        for (int k = 0; k < target.Points.Count - 1; k++)
                                            prepend.Add(target.Points[k]);
                                    }
                                    int shift = prepend.Count;
                                    var shifted = new HashSet<int>();
                                    foreach (int ai in anchorIndices) shifted.Add(ai + shift);
                                    anchorIndices = shifted;
                                    if (cornerIndices != null)
                                    {
                                        var shiftedCorners = new HashSet<int>();
                                        foreach (int ci in cornerIndices) shiftedCorners.Add(ci + shift);
                                        cornerIndices = shiftedCorners;
                                    }
                                    if (target.AnchorIndices != null)
                                    {
                                        int addedCount = target.Points.Count;
                                        foreach (int ai in target.AnchorIndices)
                                            if (ai >= 0 && ai < addedCount)
                                                anchorIndices.Add(isStart ? addedCount - 1 - ai : ai);
                                    }
                                    if (target.CornerIndices != null)
                                    {
                                        cornerIndices ??= new HashSet<int>();
                                        int addedCount = target.Points.Count;
                                        foreach (int ci in target.CornerIndices)
                                            if (ci >= 0 && ci < addedCount)
                                                cornerIndices.Add(isStart ? addedCount - 1 - ci : ci);
                                    }
                                    anchorIndices.Add(0);
                                    anchorIndices.Add(shift);

                                    current.Points.InsertRange(0, prepend);
                                    used[idx] = true;
                                    hasMoreExtension = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (!hasMoreExtension)
                    {
                        break;
                    }

                    // After each join, a chain of at least three points closes when its ends lie
                    // within the tighter of the global and seam tolerances.
                    if (current.Points.Count >= 3)
                    {
                        var startP = current.Points[0];
                        var endP = current.Points[^1];
                        double maxStitchTol = Math.Min(state.tolerance, current.StitchTolerance);
                        if (startP.SquareDistance(endP) <= maxStitchTol * maxStitchTol)
                        {
                            closedByStitch = true;
                            break;
                        }
                    }
                }

                if (closedByStitch)
                {
                    current.IsClosed = true;
                    var start = current.Points[0];
                    current.Points[^1] = start;
                }
                current.AnchorIndices = anchorIndices;
                current.CornerIndices = cornerIndices;
                current.PromoteDirectionChangingAnchorsToCorners(45);
                stitchedTracks.Add(current);
            }

            return stitchedTracks;
        }

        /// <summary>
        /// For example, 0.123 at tolerance 0.01 gives cell 12.
        /// </summary>
        private static long Q(double val, ref (double tolerance,
            List<LaserTrack> tracks,
            Dictionary<(long, long, long), List<(int Index, bool isStart)>> endpointLookup) state)
            => (long)Math.Round(val / state.tolerance);

        private static (long, long, long) getNormKey(Pnt p,
            ref (double tolerance,
            List<LaserTrack> tracks,
            Dictionary<(long, long, long), List<(int Index, bool isStart)>> endpointLookup) state)
            => (Q(p.X, ref state), Q(p.Y, ref state), Q(p.Z, ref state));

        /// <summary>
        /// Tracks with fewer than three points never close. Otherwise closure needs the IsClosed
        /// flag or a per-axis difference below the tolerance, and a zero tolerance needs exact
        /// equality.
        /// </summary>
        private static bool HasClosingEndpoint(LaserTrack? track,
            ref (double tolerance,
            List<LaserTrack> tracks,
            Dictionary<(long, long, long), List<(int Index, bool isStart)>> endpointLookup) state)
        {
            if (track?.Points == null || track.Points.Count < 3) return false;
            if (track.IsClosed) return true;
            var first = track.Points[0];
            var last = track.Points[^1];
            // A zero tolerance accepts only an exactly equal endpoint.
            double tolerance = Math.Min(state.tolerance, track.StitchTolerance);
            return tolerance == 0
                ? first.SquareDistance(last) == 0
                : Math.Abs(first.X - last.X) < tolerance
                    && Math.Abs(first.Y - last.Y) < tolerance
                    && Math.Abs(first.Z - last.Z) < tolerance;
        }

        /// <summary>
        /// The tightest of the global tolerance and the two tracks' tolerances. A null track counts
        /// as the global value.
        /// </summary>
        private static double CloseDistance(LaserTrack baseTrack, LaserTrack candidate,
            ref (double tolerance,
            List<LaserTrack> tracks,
            Dictionary<(long, long, long), List<(int Index, bool isStart)>> endpointLookup) state)
            => Math.Min(
                state.tolerance,
                Math.Min(baseTrack?.StitchTolerance ?? state.tolerance,
                    candidate?.StitchTolerance ?? state.tolerance));

        /// <summary>
        /// Tracks join only when stage, snapshot, attribution, auto-text set, fill style, height,
        /// pens and angle all match. The ends must then lie within the tightest tolerance, and
        /// equality counts, so a distance of exactly 0.01 joins at tolerance 0.01.
        /// </summary>
        private static bool CanJoin(
            LaserTrack baseTrack, Pnt pointA,
            LaserTrack candidate, Pnt pointB,
            ref (double tolerance,
            List<LaserTrack> tracks,
            Dictionary<(long, long, long), List<(int Index, bool isStart)>> endpointLookup) state)
        {
            if (!Equals(baseTrack?.EngravingStage, candidate?.EngravingStage)) return false;
            if (!ObjectProcessSnapshot.Same(
                baseTrack?.ProcessSnapshot, candidate?.ProcessSnapshot)) return false;
            if (!MarkOutputAttribution.SameSources(baseTrack, candidate)) return false;
            if (baseTrack?.AutoTextSources != null
                || candidate?.AutoTextSources != null)
            {
                if (baseTrack?.AutoTextSources == null || candidate?.AutoTextSources == null
                    || baseTrack.AutoTextSources.Count != candidate.AutoTextSources.Count
                    || baseTrack.AutoTextSources.Any(
                        text => !candidate.AutoTextSources.Contains(text)))
                    return false;
            }
            if ((baseTrack?.FillStyle ?? HatchStyle.None) != (candidate?.FillStyle ?? HatchStyle.None)
                || baseTrack?.Object25DHeightMm != candidate?.Object25DHeightMm
                || baseTrack?.FillPenIndex != candidate?.FillPenIndex
                || baseTrack?.PenIndex != candidate?.PenIndex
                || baseTrack?.FillStyle != candidate?.FillStyle
                || Math.Abs((baseTrack?.FillAngle ?? 0) - (candidate?.FillAngle ?? 0)) > 1e-9)
                return false;
            double maxStitchTol = CloseDistance(baseTrack!, candidate!, ref state);
            return pointA.SquareDistance(pointB) <= maxStitchTol * maxStitchTol;
        }

        /// <summary>
        /// Adds this track end to its cell's candidate list, creating the list when the cell is
        /// new.
        /// </summary>
        private static void AddEndpoint(int idx, bool isStart,
            ref (double tolerance,
            List<LaserTrack> tracks,
            Dictionary<(long, long, long), List<(int Index, bool isStart)>> endpointLookup) state)
        {
            var p = isStart ? state.tracks[idx].Points[0]
                : state.tracks[idx].Points[^1];
            var key = getNormKey(p, ref state);
            if (!state.endpointLookup.TryGetValue(key,
                out var candidates))
            {
                candidates = new List<(int, bool)>();
                state.endpointLookup[key] = candidates;
            }

            candidates.Add((idx, isStart));
        }

        /// <summary>
        /// Convert the source of an array that shares its cylinder projection,
        /// leaving the projection itself to the array.
        /// </summary>
        internal List<LaserTrack> ConvertSharedCylinderArraySourceTracks(
            ModifierBase2D array, Shape source)
        {
            // Throws unless the array owns the source's cylinder projection. The source is
            // converted without projecting its own cylinder, using the shared planar artwork, and
            // a failure throws. The result is then stamped, tagged and given its snapshot.
            if (!ArrayCylinderSource.SharesProjection(array, source))
                throw new InvalidOperationException(
                    "The array does not own this source's cylinder projection.");
            ValidateSurfaceMapping(source);
            if (!TryConvertCylinderTracks(
                    source, Trsf.Identity, out var tracks, projectOwnCylinder: false))
                throw new SurfaceMappingException(
                    "The shared cylinder source could not be converted.");
            tracks = Object25DTrackHeight.Stamp(source, tracks);
            TagAutoTextTracks(source, tracks);
            ObjectProcessSnapshot.Attach(source, tracks);
            return tracks!;
        }

        /// <summary>
        /// Maps old point indexes through the projection's index table and drops indexes out of
        /// range. For example, {0,3} with [0,4,9,12] gives {0,12}. A null set stays null.
        /// </summary>
        private static HashSet<int>? RemapCylinderIndices(
            HashSet<int>? original, int[] indices)
        {
            if (original is null) return null;
            var result = new HashSet<int>();
            foreach (var index in original)
                if (index >= 0 && index < indices.Length) result.Add(indices[index]);
            return result;
        }

        /// <summary>
        /// A composite hatch must keep shared-cylinder members together.
        /// Low-level group code can otherwise split at that plane boundary and
        /// restart direction, spacing and bidirectional parity per member.
        /// </summary>
        private static void ValidateCylinderCompositeFill(Shape source)
        {
            // Only filled composites are checked, and only their members, not the composite's own
            // model. The seen set is shared by the local functions to prevent revisits. Any member
            // with a non-empty cylinder projection throws.
            if (source is not (Group2D or MatrixArrayShape or RingArrayShape)
                || source is not IEngravable { Engraving: { HasEnabledFill: true } })
                return;
            var seen = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
            if (ContainsCylinderDescendant(source))
                throw new SurfaceMappingException(
                    "组合联合填充包含已投影的圆柱图案，不能按平面联合填充。请在圆柱子图案内" +
                    "设置填充，或将平面组合统一投影到圆柱。");

            bool ContainsCylinderMember(Shape? item)
            {
                if (item is null || !seen.Add(item)) return false;
                if (item is Shape2D shape2D && item is IEngravable
                    {
                        Engraving: { Enable3D: true, Model3D: CylinderModel }
                    }
                    && shape2D.TryGetCylinderProjection(out var projection, out _)
                    && !projection.IsEmpty)
                    return true;
                return ContainsCylinderDescendant(item);
            }

            bool ContainsArraySource(ModifierBase2D array, Shape? input)
            {
                // For an array that shares its source's projection, the source itself is not
                // counted; only its descendants are examined.
                if (!ArrayCylinderSource.SharesProjection(array, input))
                    return ContainsCylinderMember(input);
                return input is not null && seen.Add(input)
                    && ContainsCylinderDescendant(input);
            }

            bool ContainsCylinderDescendant(Shape item)
            {
                return item switch
                {
                    Group2D group => group.Children?.Exists(entry =>
                        ContainsCylinderMember(entry?.Shape)) == true,
                    MatrixArrayShape matrix =>
                        ContainsArraySource(matrix, matrix.SourceShape),
                    RingArrayShape ring =>
                        ContainsArraySource(ring, ring.SourceShape),
                    _ => false
                };
            }
        }

        /// <summary>
        /// Retain the caller's projection when a linked or non-linked array
        /// instance owns its cylinder with a shared source snapshot.  Only
        /// that cached source projection must be bypassed; array projection
        /// and fill-path wrapping remain normal.
        /// </summary>
        private bool TryConvertCylinderTracks(
            Shape source, Trsf transform, out List<LaserTrack>? tracks,
            bool projectOwnCylinder = true)
        {
            tracks = null;
            // The composite-fill check runs first and can throw even for shapes that are not
            // cylinder-projected.
            ValidateCylinderCompositeFill(source);
            if (source is not Shape2D cylinderShape
                || source is not IEngravable { Engraving: { Enable3D: true,
                    Model3D: CylinderModel } config })
                return false;

            CylinderProjection? cylinder = null;
            TopoDS_Shape? arrayPlanar = projectOwnCylinder
                ? null : ArrayCylinderSource.GetPlanarArtwork(cylinderShape);
            try
            {
                TopoDS_Shape? geometry = arrayPlanar;
                // The own projection supplies both the cylinder and the planar geometry, and
                // failure throws. Without it, the array's planar artwork is used.
                if (projectOwnCylinder
                    && !cylinderShape.TryGetCylinderProjection(out cylinder, out geometry))
                    throw new SurfaceMappingException(
                        "圆柱投影失败，不能生成平面加工轨迹。请检查半径和图案范围。");

                if (!(source is CodeBase code
                      && TryConvertCodeMarkingTracks(code, Trsf.Identity, out tracks,
                          geometry)))
                {
                    // Planar conversion order: code, unfilled group, arrays that are unfilled or
                    // share the projection, point-cloud images, then structured hatch or plain
                    // edges.
                    if (source is Group2D group && !config.HasEnabledFill)
                        tracks = DirectMarkingHelper._BuildGroupTracks(
                            group, Trsf.Identity, _SamplingDeflection, true);
                    else if (source is MatrixArrayShape or RingArrayShape
                        && (!config.HasEnabledFill
                            || ArrayCylinderSource.SharesProjection(source)))
                        tracks = DirectMarkingHelper.BuildTracks(
                            source, Trsf.Identity, _SamplingDeflection, true);
                    else if (source is ImageGeneratedShape image
                        && IsPointCloudShape(geometry))
                        tracks = ConvertImageVerticesToRowTracks(
                            geometry, Trsf.Identity, image);
                    else
                    {
                        if (!TryConvertStructuredHatchShape(
                                source, geometry!, Trsf.Identity, out tracks))
                            tracks = ConvertShapeToTracks(
                                geometry, Trsf.Identity);
                        TagAggregateOutputSources(source, tracks, true);
                    }
                }

                // Point clouds are projected point by point. Polylines are resampled with their
                // anchors and corners remapped. The transform is applied only when projecting the
                // shape's own cylinder.
                if (projectOwnCylinder)
                    foreach (var track in tracks!)
                    {
                        if (track?.Points == null || track.Points.Count == 0) continue;
                        if (track.IsPointCloud)
                        {
                            for (int i = 0; i < track.Points.Count; i++)
                                track.Points[i] = cylinder!.ProjectPoint(track.Points[i]);
                        }
                        else
                        {
                            track.Points = cylinder!.ProjectPolyline(
                                track.Points, out var sourceIndices, _SamplingDeflection);
                            track.AnchorIndices = RemapCylinderIndices(
                                track.AnchorIndices, sourceIndices);
                            track.CornerIndices = RemapCylinderIndices(
                                track.CornerIndices, sourceIndices);
                        }
                        for (int i = 0; i < track.Points.Count; i++)
                            track.Points[i] = track.Points[i].Transformed(transform);
                    }
                if (config.InputPortMask != 0)
                    tracks!.Insert(0, new LaserTrack
                    {
                        IsInputWait = true,
                        IsObjectPrerequisite = true,
                        InputMask = config.InputPortMask,
                        InputExpected = config.InputPortExpectedValue,
                        InputMessageEnabled = false,
                        InputMessage = ""
                    });
                ApplyStrictHatchStitchPolicy(source, tracks);
                return true;
            }
            finally
            {
                // Disposes only the planar artwork obtained from the array source.
                arrayPlanar?.Dispose();
            }
        }

        /// <summary>
        /// Does nothing inside an active stage conversion or for a legacy program. Otherwise the
        /// caller's conversion runs once per active stage inside that stage's scope.
        /// </summary>
        internal bool TryConvertOrderedProgram(
            Shape? source, Func<List<LaserTrack>?> convert,
            out List<LaserTrack>? tracks)
        {
            tracks = null;
            if (ObjectEngravingStageConversion.Current is not null
                || source is not IEngravable
                {
                    Engraving.OrderedProgram: { IsLegacy: false } program
                }) return false;

            tracks = new List<LaserTrack>();
            var inheritedProcess = ObjectMarkingParticipation.CurrentEffective;
            var dispositionId = Guid.NewGuid();
            // Preflight one stage's Text prefixes before materialization so
            // duplicated geometry observes the same base variable values.
            var autoTextValues = new Dictionary<(Text, string), PreparedAutoTextValue>();
            bool emittedGeometry = false;
            for (int stageIndex = 0;
                 stageIndex < program.ActiveStageCount; stageIndex++)
            {
                var stage = program.Stages[stageIndex];
                // Stages with zero repeats are skipped, including when an inherited override of
                // zero applies to all of them.
                int repeats = inheritedProcess?.CarvingCountOverride ?? stage.RepeatCount;
                if (repeats == 0) continue;
                var occurrence = new ObjectEngravingStageOccurrence(
                    dispositionId, source.Guid, stage.StageId, stageIndex, repeats);
                using var scope = new ObjectEngravingStageConversion(
                    source, stage, occurrence, autoTextValues);
                foreach (var track in convert() ?? new List<LaserTrack>())
                {
                    if (track == null) continue;
                    // Control records are kept only from the first stage that runs. For example,
                    // with stages [2, 0, 1], stage 0's controls are kept and stage 2's controls
                    // are dropped while its geometry is kept.
                    bool isControl = track.IsDelayOnly || track.IsInputWait
                        || track.IsOutputWrite;
                    bool suppressDuplicateControl = emittedGeometry && isControl;
                    if (!suppressDuplicateControl)
                    {
                        track.EngravingStage = occurrence;
                        tracks.Add(track);
                    }
                }
                emittedGeometry = true;
            }
            // When no stage runs, the participation control records are emitted under a
            // zero-repeat occurrence of the first stage.
            if (!emittedGeometry)
            {
                var first = program.Stages[0];
                var occurrence = new ObjectEngravingStageOccurrence(
                    dispositionId, source.Guid, first.StageId, 0, 0);
                foreach (var track in ObjectMarkingParticipation.ControlRecords(source))
                {
                    track.EngravingStage = occurrence;
                    tracks.Add(track);
                }
            }
            return true;
        }

        internal void TagAggregateOutputSources(
            Shape? shape, IList<LaserTrack>? tracks, bool nativeAggregate)
        {
            // Skips non-native Text, null input, and tracks without geometry.
            if (shape is null || (shape is Text && !nativeAggregate) || tracks is null) return;
            var outputs = tracks.Where(track => track != null
                && !track.IsInputWait && !track.IsOutputWrite && !track.IsDelayOnly
                && track.Points?.Count > 0).ToArray();
            if (outputs.Length == 0) return;

            // A text can enter an aggregate through a group, a container shape,
            // or an array. Reuse the same pre-clone graph collector as serial
            // advancement so every output names the Text object(s) it contains.
            var contributors = new HashSet<Text>(ReferenceEqualityComparer.Instance);
            // Contributing texts are filtered to those taking part in the current conversion.
            // Their sources are appended to exact sources already on a track, or replace them when
            // there are none.
            CollectContributingAutoTexts(
                shape, false, contributors, 0, new HashSet<Shape>(ReferenceEqualityComparer.Instance));
            contributors.RemoveWhere(
                text => !ObjectMarkingParticipation.ParticipatesInCurrentConversion(
                    shape, text));
            var outputCounts = AutoTextShapeTraversal.GetAdvanceCounts(shape, contributors);
            var outputSources = contributors.Select(
                text => new AutoTextOutputSource(
                    text, outputCounts,
                    AutoTextGeometryHistory.ForAggregate(
                        shape, text, nativeAggregate))).ToArray();
            foreach (var track in outputs)
                if (outputSources.Length > 0)
                    track.AutoTextOutputSources =
                        track.AutoTextOutputSources is { Count: > 0 } exact
                            ? exact.Concat(outputSources).ToArray()
                            : outputSources;

            if (!nativeAggregate) return;

            var engravings = new HashSet<EngravingConfig>(ReferenceEqualityComparer.Instance);
            // Native aggregates also record auto-rotate hatch configs that participate and are not
            // already attributed on the tracks. These overwrite any earlier aggregate hatch
            // sources.
            AutoRotateHatchShapeTraversal.CollectEnabledConfigs(shape, engravings);
            // `tracks` may be a caller-filtered selection, so first remove the
            // independently scheduled children from every leaf's own record.
            engravings.RemoveWhere(owner => !ObjectMarkingParticipation
                .ConfigParticipatesInCurrentConversion(shape, owner));
            var hatchSources = MarkOutputAttribution.CaptureTracks(outputs).HatchSources;
            engravings.ExceptWith(
                hatchSources.Select(source => source.Owner));
            var aggregateHatch = engravings.Select(
                AutoHatchOutputSource.ForAggregate).ToArray();
            foreach (var track in outputs)
                if (aggregateHatch.Length > 0)
                    track.AggregateAutoHatchOutputSources = aggregateHatch;
        }

        /// <summary>
        /// Convert a text while recording the native primitive behind each
        /// retained track.
        /// </summary>
        internal NativeTextCapture CaptureRotaryText(Text text)
        {
            using var geometryHistory = AutoTextGeometryHistory.BeginConversion(text);
            var shape = text.GetEngravingBRep();
            var primitives = new List<NativeTextCapture.Primitive>();
            // Records each native primitive together with its track while conversion runs. The
            // previous hook is restored in finally.
            var previous = _NativePrimitiveConverted;
            _NativePrimitiveConverted = (edge, track) =>
                primitives.Add(new NativeTextCapture.Primitive(edge, track));
            try
            {
                List<LaserTrack> tracks;
                if (text.IsPointCloudMode)
                {
                    // Keep only the vertices of a point-cloud text.
                    var cloud = new BRep_Builder();
                    var point = new TopoDS_Compound();
                    cloud.MakeCompound(point);
                    if (shape is not null && !shape.IsNull())
                    {
                        using var points = new TopExp_Explorer(
                            shape, TopAbs_ShapeEnum.VERTEX, TopAbs_ShapeEnum.EDGE);
                        while (points.More())
                        {
                            cloud.Add(point, points.Current());
                            points.Next();
                        }
                    }
                    shape = point;
                    tracks = ConvertVerticesToTracks(shape, Trsf.Identity);
                }
                else if (!TryConvertStructuredHatchShape(
                             text, shape!, Trsf.Identity, out tracks))
                {
                    // Scope any inner edge fallbacks to the final atomic text
                    // track and do not expose a mixed pre/post native outline.
                    primitives.Clear();
                    tracks = ConvertShapeToTracks(shape, Trsf.Identity);
                    // Plain edge conversion adds free vertices only when there are no edges, so
                    // here vertices alongside edges are added explicitly.
                    if (shape is not null && !shape.IsNull())
                    {
                        using var edges = new TopExp_Explorer(
                            shape, TopAbs_ShapeEnum.EDGE, TopAbs_ShapeEnum.SHAPE);
                        if (edges.More())
                            tracks.AddRange(ConvertVerticesToTracks(
                                shape, Trsf.Identity));
                    }
                }
                geometryHistory?.Complete(tracks.Count > 0);
                TagAggregateOutputSources(text, tracks, true);
                TagAutoTextTracks(text, tracks);
                ApplyStrictHatchStitchPolicy(text, tracks);
                ObjectProcessSnapshot.Attach(text, tracks);
                // Only primitives whose track is still in the final list are returned, matched by
                // reference.
                var retained = tracks.ToHashSet(
                    ReferenceEqualityComparer.Instance);
                return new NativeTextCapture(shape, primitives.Where(
                    primitive => retained.Contains(primitive.Track!)).ToList(),
                    text.GetPreparedMarkingText());
            }
            finally
            {
                _NativePrimitiveConverted = previous;
            }
        }

        /// <summary>
        /// Materialize a resolved spiral atomically. Each exposure pass
        /// follows its own ordered path and is kept separate from the others
        /// during stitching.
        /// </summary>
        private bool TryConvertSpiralPasses(
            Shape source, TopoDS_Shape native, Trsf toWorld, out List<LaserTrack>? result)
        {
            // Applies only to a resolved, non-dashed spiral with a compound BRep. Single-compound
            // layers are unwrapped repeatedly.
            result = null;
            if (source is not Spiral { AlgorithmVersion: > 0,
                DashedMode: false } spiral || native is null || native.IsNull()
                || native.ShapeType() != TopAbs_ShapeEnum.COMPOUND) return false;
            var root = GetDirectChildren(native);
            while (root.Count == 1 && root[0].ShapeType()
                == TopAbs_ShapeEnum.COMPOUND)
                root = GetDirectChildren(root[0]);
            // Requires exactly one wire, or two for a double spiral, and nothing besides wires and
            // edges. A loose edge that does not close rejects the whole spiral.
            if (root.Count(part => part.ShapeType() == TopAbs_ShapeEnum.WIRE)
                != (spiral.DoubleSpiral ? 2 : 1)
                || root.Any(part => part.ShapeType() is not
                    (TopAbs_ShapeEnum.WIRE or TopAbs_ShapeEnum.EDGE))) return false;
            var tracks = new List<LaserTrack>(root.Count);
            foreach (var part in root)
            {
                if (part.ShapeType() == TopAbs_ShapeEnum.WIRE)
                {
                    using var wire = part.ToWire();
                    var track = ConvertOrderedWire(wire, toWorld);
                    track.KeepTrackSeparate = true;
                    tracks.Add(track);
                    continue;
                }
                using var edge = part.ToEdge();
                var single = ProcessEdge(edge, toWorld);
                if (single?.IsClosed != true) return false;
                single.KeepTrackSeparate = true;
                tracks.Add(single);
            }
            result = tracks;
            return true;
        }

        /// <summary>
        /// Walks the wire in order and orients each edge by the explorer's current vertex. An edge
        /// that samples to fewer than two points or as closed throws.
        /// </summary>
        private LaserTrack ConvertOrderedWire(TopoDS_Wire wire, Trsf toWorld)
        {
            var track = new LaserTrack { AnchorIndices = new HashSet<int> { 0 } };
            using var explorer = new BRepTools_WireExplorer(wire);
            while (explorer.More())
            {
                using var edge = explorer.Current();
                using var vertex = explorer.CurrentVertex();
                var part = ProcessEdge(edge, toWorld);
                if (part?.Points == null || part.Points.Count < 2 || part.IsClosed)
                    throw new InvalidOperationException(
                        "无法生成连续轨迹，路径包含无效线段。");
                var startVertex = BRep_Tool.Pnt(vertex).Transformed(toWorld);
                // Orient each edge by the wire's current vertex.
                if (startVertex.SquareDistance(part.Points[^1])
                    < startVertex.SquareDistance(part.Points[0]))
                    part.Points.Reverse();
                // The shared start point is not repeated and an anchor marks each edge end. For
                // example, edges of 3 and 4 points give 6 points with anchors {0,2,5}.
                if (track.Points.Count == 0) track.Points.Add(startVertex);
                for (int i = 1; i < part.Points.Count; i++)
                    track.Points.Add(part.Points[i]);
                track.AnchorIndices.Add(track.Points.Count - 1);
                explorer.Next();
            }
            if (track.Points.Count < 2)
                throw new InvalidOperationException("无法生成连续轨迹，路径缺少有效线段。");
            track.PromoteDirectionChangingAnchorsToCorners(45);
            return track;
        }

        private bool TryConvertSurfaceGroupTracks(
            Shape source, Trsf outputTransform, out List<LaserTrack>? tracks)
        {
            tracks = null;
            // Applies to a Group2D with an enabled CustomBackingModel. Coat-mode mappings open
            // diagnostic and workspace scopes for the whole call.
            if (source is not Group2D group
                || group.Engraving is not { Enable3D: true }
                || group.Engraving.Model3D is not CustomBackingModel cb)
                return false;

            using var memory = cb.Mapping?.Mode == SurfaceMappingMode.Coat
                ? SurfaceMemoryTrace.Begin(
                    "ConvertSurfaceGroupTracks", null)
                : null;
            using var coatWork = cb.Mapping?.Mode == SurfaceMappingMode.Coat
                ? SurfaceCoatWorkspace.Begin() : null;

            var geometrySource = ObjectEngravingStageConversion.GeometrySource(group)
                as Group2D ?? group;
            var planarDrawing = geometrySource.GetSurfacePlanarDrawing();
            // Unfilled groups use group tracks. Filled groups build a flattened fill source, from
            // the chart-mapping source or a document-scope copy, with 3D off and the stage runtime
            // copied.
            if (!group.Engraving.HasEnabledFill)
                tracks = DirectMarkingHelper._BuildGroupTracks(
                    group, Trsf.Identity, _SamplingDeflection, true);
            else
            {
                var fillSource = cb.HasChartMapping
                    ? geometrySource.CreatePlanarSurfaceFillSource()
                    : (Group2D)Serializer.Deserialize<Shape>(
                        Serializer.Serialize(
                            geometrySource,
                            new SerializationContext(SerializationScope.Document)),
                        new SerializationContext(SerializationScope.Document));
                fillSource.Engraving.Enable3D = false;
                fillSource.Engraving.CopyOrderedStageRuntimeFrom(group.Engraving);
                if (DirectMarkingHelper.SupportsDirectMarking(fillSource))
                    tracks = DirectMarkingHelper.BuildTracks(
                        source, Trsf.Identity, _SamplingDeflection, false,
                        fillSource);
                else
                {
                    var hatchSource = cb.HasChartMapping
                        ? fillSource.GetBRep() : planarDrawing;
                    if (!TryConvertStructuredHatchShape(
                            source, hatchSource!, Trsf.Identity, out tracks, true))
                        tracks = ConvertShapeToTracks(hatchSource!, Trsf.Identity);
                    TagAggregateOutputSources(source, tracks, true);
                }
            }

            var toolTransform = group.Body?.GetTransformation() ?? Trsf.Identity;
            using var mapping = SurfaceMappingProjector.FromBinding(cb);
            using var coat = mapping.BeginCoatWork();
            var projected = new List<LaserTrack>();
            foreach (var track in tracks)
            {
                if (track?.Points == null || track.Points.Count == 0)
                {
                    projected.Add(track);
                    continue;
                }
                if (track.IsPointCloud)
                {
                    for (int i = 0; i < track.Points.Count; i++)
                    {
                        // Checks progress every 256 points. Points are projected in the tool frame
                        // and moved back, and a point off the surface throws.
                        if ((i & 255) == 0) mapping.CheckCoatWorkProgress(force: true);
                        if (!mapping.TryProject(
                                track.Points[i].Transformed(toolTransform),
                                out var mapped))
                            throw new SurfaceMappingException(
                                "群组图案超出所选曲面。");
                        track.Points[i] = mapped.Transformed(
                            toolTransform.Inverted());
                    }
                }
                else
                {
                    track.Points = mapping.ProjectPolyline(
                        track.Points, toolTransform, out var sourceIndices,
                        out var separatorIndices, _SamplingDeflection);
                    track.AnchorIndices = RemapCylinderIndices(
                        track.AnchorIndices, sourceIndices);
                    track.CornerIndices = RemapCylinderIndices(
                        track.CornerIndices, sourceIndices);
                    // Separators split a projected polyline into open pieces with anchors and
                    // corners rebased. For example, separator 10 on 25 points gives pieces [0,10)
                    // and [10,25).
                    if (separatorIndices.Length > 0)
                    {
                        int start = 0;
                        foreach (var end in separatorIndices.Append(
                                     track.Points.Count))
                        {
                            var piece = track.CloneParameters();
                            piece.Points = track.Points.GetRange(
                                start, end - start);
                            piece.IsClosed = false;
                            piece.AnchorIndices = track.AnchorIndices == null
                                ? null
                                : new HashSet<int>(track.AnchorIndices
                                    .Where(i => i >= start && i < end)
                                    .Select(i => i - start));
                            piece.CornerIndices = track.CornerIndices == null
                                ? null
                                : new HashSet<int>(track.CornerIndices
                                    .Where(i => i >= start && i < end)
                                    .Select(i => i - start));
                            for (int i = 0; i < piece.Points.Count; i++)
                                piece.Points[i] = piece.Points[i]
                                    .Transformed(outputTransform);
                            projected.Add(piece);
                            start = end;
                        }
                        continue;
                    }
                }
                for (int i = 0; i < track.Points.Count; i++)
                {
                    // Without chart mapping, points are lifted 0.015 along Z before the output
                    // transform. Split pieces skip this lift.
                    if (!cb.HasChartMapping)
                        track.Points[i] = track.Points[i]
                            .Translated(new Vec(0, 0, 0.015));
                    track.Points[i] = track.Points[i]
                        .Transformed(outputTransform);
                }
                projected.Add(track);
            }
            tracks = projected;
            if (group.Engraving.InputPortMask != 0)
                tracks.Insert(0, new LaserTrack
                {
                    IsInputWait = true,
                    IsObjectPrerequisite = true,
                    InputMask = group.Engraving.InputPortMask,
                    InputExpected = group.Engraving.InputPortExpectedValue
                });
            ApplyStrictHatchStitchPolicy(source, tracks);
            // A final forced progress check runs after the gate and stitch policy.
            mapping.CheckCoatWorkProgress(force: true);
            return true;
        }
    }
}
