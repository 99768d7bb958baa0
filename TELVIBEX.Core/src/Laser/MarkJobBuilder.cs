/*
 * Converts a list of bodies into TELVIBEXPenGroup marking groups. Disabled layer output is
 * filtered out first and the speed limits are sanitized. Bodies are then either sorted into
 * ascending pen buckets or kept in document order and split wherever the pen changes. Each body is
 * converted to tracks after its auto text is prepared once per build, and consecutive tracks are
 * cut into runs that share a resolved pen, process snapshot and engraving stage. Each run becomes
 * one group whose parameters come from ExtractParamsForGroup. Helpers decide whether prebuilt
 * groups may be reused, build groups straight from existing tracks, and turn delays into integer
 * microseconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Laser
{
    /// <summary>
    /// 马克任务构建器：将几何对象转换为按笔号分组的激光轨迹
    /// </summary>
    public static class MarkJobBuilder
    {
        /// <summary>
        /// Plane separation callbacks return engraving stages directly. Preserve
        /// that document order through grouping so every callback maps to exactly
        /// one physical laser track.
        /// </summary>
        public static bool PreserveBodyOrderForExternalMarkingEntries() => true;

        /// <summary>
        /// Auto-text value and object-side auto-rotate hatch retains explicitly
        /// template-instance-local state. Per-punch ordering changes occurrences
        /// and must rebuild the round.
        /// </summary>
        public static bool ShouldReusePrebuiltGroupsForRound(
            bool prebuiltGroupsAvailable,
            bool continuousAtClick,
            bool continuousAtRun,
            bool hasDynamicAutoText,
            bool hasAutoRotateHatch = false)
        {
            // Without prebuilt groups there is nothing to reuse, whatever the other flags say.
            if (!prebuiltGroupsAvailable)
            {
                return false;
            }

            // Reuse is refused only when per-run state (dynamic auto text or auto-rotate hatch)
            // meets a continuous run. For example, dynamic text with continuousAtRun false still
            // returns true, and no dynamic state with continuousAtRun true also returns true.
            return !((hasDynamicAutoText || hasAutoRotateHatch) && continuousAtRun);
        }

        /// <summary>
        /// Classifies auto-text user state rather than merely the presence of an
        /// AutoTextRunner. Configuration values, RecordNo advancement, and user
        /// overrides share the same template UID. Keep the stable API as the kind
        /// predicate while also exposing the complete per-run classification.
        /// </summary>
        public static bool HasDynamicAutoText(IReadOnlyList<Body>? bodies)
        {
            // A config counts as dynamic if its kind is anything other than Static, or if it uses
            // the current user name or records marking text. Only a Static config with both flags
            // off is excluded.
            return HasAutoTextConfiguration(bodies, static config =>
                config.Kind != AutoTextKind.Static
                || config.UseCurrentUserName
                || config.RecordMarkingText);
        }

        /// <summary>
        /// Auto-rotate hatch can vary per physical punch even when the same
        /// prepared configuration is reused. Reuse is therefore valid only when
        /// that per-run rotation remains disabled.
        /// </summary>
        public static bool HasAutoRotateHatch(IReadOnlyList<Body>? bodies)
        {
            // A null or empty list has no hatch to rotate, so it returns false.
            if (bodies == null || bodies.Count == 0) return false;

            foreach (Body? body in bodies)
            {
                Shape? shape = body?.Shape;
                // Either traversal reporting an enabled auto-rotate config is enough, and the
                // method returns at the first such body. A null body passes a null shape to both
                // helpers.
                if (!AutoRotateHatchShapeTraversal.HasEnabledConfig(shape) &&
                    !ObjectEngravingStageConversion.HasAutoRotateHatch(shape))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches the kind exactly and ignores the user-name and record flags that
        /// HasDynamicAutoText also considers.
        /// </summary>
        public static bool HasAutoTextKind(IReadOnlyList<Body>? bodies, AutoTextKind kind)
        {
            return HasAutoTextConfiguration(bodies, config => config.Kind == kind);
        }

        /// <summary>
        /// Shared predicate walk used by HasDynamicAutoText and HasAutoTextKind.
        /// </summary>
        public static bool HasAutoTextConfiguration(
            IReadOnlyList<Body>? bodies,
            Func<AutoTextConfig, bool> matches)
        {
            // A null list reports no auto text. An empty list reaches Any and also yields false.
            if (bodies == null) return false;

            // Goes body → enabled texts → effective configs, skips null configs, and stops at the
            // first config the predicate accepts. A null body passes a null shape to the
            // traversal.
            return bodies.Any(body => AutoTextShapeTraversal.GetEnabledTexts(body?.Shape)
                .Any(text => text.GetEffectiveAutoTextConfigs()
                    .Any(config => config != null && matches(config))));
        }

        /// <summary>
        /// 为物体准备自动文本（每次马克前推进 RecordMarkingText 的记录号）
        /// </summary>
        public static void PrepareBodyAutoText(Body body)
        {
            // Uses a fresh reference-equality set, so deduplication covers only this one call. Two
            // calls each advance the same config, and two distinct config instances with equal
            // values are both prepared.
            PrepareBodyAutoText(
                body,
                new HashSet<AutoTextConfig>(ReferenceEqualityComparer.Instance));
        }

        /// <summary>
        /// Prepares configs once per physical run. Nested Text instances may be
        /// explicitly configured independently, so config uniqueness is required.
        /// </summary>
        internal static void PrepareBodyAutoText(
            Body body,
            ISet<AutoTextConfig> preparedConfigs,
            AutoTextMarkingState? autoTextState = null)
        {
            // The body's shape serves as both the traversal source and the root that owns render
            // state.
            PrepareShapeAutoText(body?.Shape, body?.Shape, preparedConfigs, autoTextState);
        }

        /// <summary>
        /// Prepares every participating enabled Text under source. A null preparedConfigs set means
        /// each config is prepared every time it is met.
        /// </summary>
        internal static void PrepareShapeAutoText(
            Shape? source,
            Shape? root,
            ISet<AutoTextConfig> preparedConfigs,
            AutoTextMarkingState? autoTextState)
        {
            // With no enabled texts the method returns before the root is invalidated, so the
            // render state stays untouched.
            var texts = AutoTextShapeTraversal.GetEnabledTexts(source);
            if (texts.Count == 0) return;
            foreach (var text in texts)
            {
                // An ancestor-level ignore skips auto generation but must not
                // freeze the sequence state for visible children.
                if (!ObjectMarkingParticipation.Participates(root ?? source, text)) continue;

                // Effective configs may include nulls. A list made only of nulls counts as
                // unconfigured.
                IReadOnlyList<AutoTextConfig> configs = text.GetEffectiveAutoTextConfigs();
                if (configs.Count == 0 || !configs.Any(config => config != null))
                {
                    // A participating Text without any usable config aborts the whole build rather
                    // than marking unprepared text.
                    throw new InvalidOperationException(
                        Tr.T("MarkJob_Error_NoAutoTextConfig"));
                }

                // Null entries are skipped here, but the full list, nulls included, is still
                // passed to EvaluateMany below.
                foreach (AutoTextConfig config in configs)
                {
                    if (config == null) continue;

                    // The capture runs for every config, even one already prepared earlier in this
                    // build, because it happens before the Add check.
                    autoTextState?.CaptureBeforePreparation(config, text, root ?? source);
                    // One physical punch advances each synchronized auto-text
                    // record at most once, even when noncontiguous pen ranges
                    // produce several object groups.
                    if (preparedConfigs == null || preparedConfigs.Add(config))
                    {
                        // Add returns false for a config already in the set, so PrepareForMarking
                        // runs at most once per config per set. This holds even when the config is
                        // reached from bodies in different pen groups.
                        AutoTextEngine.PrepareForMarking(config);
                    }
                }

                // A link or every addend can be empty, but combined output
                // cannot. Validate only that combined preparation result so an
                // auto-generated date/serial cannot pair with an empty input.
                if (string.IsNullOrWhiteSpace(AutoTextEngine.EvaluateMany(configs)))
                {
                    // The check runs after preparation, so it sees the advanced values.
                    throw new InvalidOperationException(Tr.T("MarkJob_AutoTextNoContent"));
                }

                // An outer Text may contain unchanged Parent/Sequential inputs,
                // but its composed value changed. Notify the root that captured
                // this source rather than the immediate wrapper.
                text.NotifyAutoTextRuntimeChanged();
            }

            // The root owns render geometry even when the changed Text is its
            // direct body or a nested child one or more levels below the root.
            Shape? renderRoot = root ?? source;
            // Invalidation happens once after the loop and reaches the root even when some texts
            // were skipped because they did not participate.
            renderRoot?.InvalidateAutoTextRuntimeState();
        }

        /// <summary>
        /// Historical text-only advancement. Numeric serials belong to the same
        /// physical-run semantics and therefore advance after completion too.
        /// </summary>
        public static void AdvanceBodiesAutoText(IReadOnlyList<Body>? bodies)
        {
            // A null list does nothing. A null body records a null shape.
            if (bodies == null) return;
            // A fresh state means only the shapes recorded just below are advanced.
            var state = new AutoTextMarkingState();
            foreach (Body? body in bodies) state.RecordMarkedShape(body?.Shape);
            // Advancement runs once, after every body has been recorded, so shared records are not
            // advanced per body.
            state.AdvanceAfterSuccessfulMark();
        }

        /// <summary>
        /// 将 Body 列表按笔号分组，转换为 TELVIBEXPenGroup 组
        /// 每组包含笔号和转换后的激光线段，完全基于笔表 3 参数
        /// </summary>
        public static List<TELVIBEXPenGroup> BuildPenGroups(
            IReadOnlyList<Body> bodies,
            PenConfigCollection penCollection,
            LaserPhysicalType currentLaserType,
            double maxSpeedMmPerS = double.PositiveInfinity,
            double minSpeedMmPerS = 0.0,
            bool preserveBodyOrder = false,
            bool reversePath = false,
            AutoTextMarkingState? autoTextState = null,
            bool prepareAutoText = true,
            AutoRotateHatchMarkingState? autoRotateHatchState = null,
            bool respectLayerOutput = true)
        {
            // Forwards with generateJump and strictValidation left at their defaults (true) and
            // collects no statistics.
            return BuildPenGroupsCore(
                bodies,
                penCollection,
                currentLaserType,
                maxSpeedMmPerS,
                minSpeedMmPerS,
                preserveBodyOrder,
                reversePath,
                autoTextState,
                prepareAutoText,
                autoRotateHatchState,
                respectLayerOutput);
        }

        /// <summary>
        /// Diagnostic mark-output entry point. Identical grouping, but also
        /// returns the exact per-round track/pen/speed/frequency composition.
        /// The statistics are derived immediately after construction, before any
        /// caller can mutate the grouped output.
        /// generateJump: each group carries the jump speed and delay settings of its pen or
        /// object; false leaves them unset, so the controller's own jump settings apply.
        /// strictValidation: a group speed outside the min/max range aborts the build; false
        /// clamps it into the range instead. preparedAnimationGeometry: the bodies hold geometry
        /// already prepared for the animation (a restored private copy), so their auto text is not
        /// prepared again.
        /// </summary>
        public static List<TELVIBEXPenGroup> BuildPenGroups(
            IReadOnlyList<Body> bodies,
            PenConfigCollection penCollection,
            LaserPhysicalType currentLaserType,
            out MarkBuildStatistics statistics,
            double maxSpeedMmPerS = double.PositiveInfinity,
            double minSpeedMmPerS = 0.0,
            bool preserveBodyOrder = false,
            bool reversePath = false,
            AutoTextMarkingState? autoTextState = null,
            bool prepareAutoText = true,
            AutoRotateHatchMarkingState? autoRotateHatchState = null,
            bool respectLayerOutput = true,
            bool generateJump = true,
            bool strictValidation = true,
            bool preparedAnimationGeometry = false)
        {
            // Animation geometry that is already prepared forces auto-text preparation off, even
            // when the caller asked for it.
            List<TELVIBEXPenGroup> groups = BuildPenGroupsCore(
                bodies,
                penCollection,
                currentLaserType,
                maxSpeedMmPerS,
                minSpeedMmPerS,
                preserveBodyOrder,
                reversePath,
                autoTextState,
                prepareAutoText && !preparedAnimationGeometry,
                autoRotateHatchState,
                respectLayerOutput,
                generateJump,
                strictValidation);
            // Collected from the fresh list before it is returned, so later edits by the caller do
            // not change the statistics.
            statistics = MarkBuildStatistics.Collect(groups);
            return groups;
        }

        /// <summary>
        /// Shared builder behind both BuildPenGroups overloads. It normalizes inputs, chooses
        /// ordered or pen-sorted grouping, and reverses the result if requested.
        /// </summary>
        private static List<TELVIBEXPenGroup> BuildPenGroupsCore(
            IReadOnlyList<Body> bodies,
            PenConfigCollection penCollection,
            LaserPhysicalType currentLaserType,
            double maxSpeedMmPerS,
            double minSpeedMmPerS,
            bool preserveBodyOrder,
            bool reversePath,
            AutoTextMarkingState? autoTextState,
            bool prepareAutoText,
            AutoRotateHatchMarkingState? autoRotateHatchState,
            bool respectLayerOutput,
            bool generateJump = true,
            bool strictValidation = true)
        {
            // The filter runs before the empty check, so a list whose layers are all disabled
            // returns an empty result below.
            if (respectLayerOutput)
            {
                // Visual drafting layers may intentionally remain visible while
                // their output is disabled. This is the single impact point for
                // native, Lightburn, legacy, gravure, multi-plate, and mixed jobs:
                // no disabled body reaches marking tracks or group-tiling helpers.
                bodies = LayerOutputPolicy.Filter(bodies);
            }

            // Returns an empty list, never null, so callers can iterate without a check.
            if (bodies == null || bodies.Count == 0) return new List<TELVIBEXPenGroup>();

            // Speed and timing fields are physical device commands. Direct
            // TELVIBEXEcsMarker callers may not pass through the engine preflight,
            // so sanitize policy-independent values here too. A finite positive
            // ceiling is a caller-requested policy, not a default.
            if (!(maxSpeedMmPerS > 0.0) || double.IsNaN(maxSpeedMmPerS))
            {
                // A zero, negative or NaN ceiling becomes unbounded. The !(x > 0) form already
                // rejects NaN. For example, a ceiling of 0 turns into +∞.
                maxSpeedMmPerS = double.PositiveInfinity;
            }

            if (minSpeedMmPerS < 0.0 || double.IsNaN(minSpeedMmPerS))
            {
                // A negative or NaN floor becomes 0.
                minSpeedMmPerS = 0.0;
            }

            // An inverted range such as min 500 and max 100 cannot be satisfied. Both limits are
            // dropped to the 0..∞ range, so no speed is rejected or clamped.
            if (minSpeedMmPerS > maxSpeedMmPerS)
            {
                double legacyMaximum = double.PositiveInfinity;
                minSpeedMmPerS = 0.0;
                maxSpeedMmPerS = legacyMaximum;
            }

            // Body reads happen on the settings UI thread, while the resulting
            // group is consumed later by the run pipeline. A versioned snapshot
            // scope makes all conversion/geometry/track reads around this
            // synchronous construction use one immutable value set. Disabled
            // layers are already excluded by LayerOutputPolicy above. Detached
            // work inherits this ambient cancellation scope instead of keeping
            // a UI cancellation token reachable from retained tracks.
            using var snapshotScope = new LayerIoSnapshotScope(bodies);
            // Ordered mode is forced on when the snapshot scope reports enabled layer I/O or any
            // body holds an engraving-stage program, whatever the caller passed.
            preserveBodyOrder |= snapshotScope.HasEnabled
                || bodies.Any(body => ObjectEngravingStageConversion.ContainsProgram(body?.Shape));
            // Bodies are reversed only in ordered mode. In pen-sorted mode the reversal is applied
            // to the finished groups at the end instead.
            IReadOnlyList<Body> orderedBodies = preserveBodyOrder && reversePath
                ? bodies.Reverse().ToList()
                : bodies;
            // The converter and the prepared-config set are shared by every group in this build.
            // That sharing is what limits auto-text advancement to once per config per build.
            var groups = new List<TELVIBEXPenGroup>();
            var converter = new SketchConverter();
            var preparedAutoText = new HashSet<AutoTextConfig>(ReferenceEqualityComparer.Instance);
            if (preserveBodyOrder)
            {
                // Plane/layer callbacks have no meaningful inter-object idle
                // penalty, but their emitted entries must remain sequential.
                // Preserve each body's entries and segment order; only split
                // when its explicit pen number changes.
                List<Body>? currentBodies = null;
                // The initial 0 is never compared, because the first non-null body always opens a
                // new run while currentBodies is null.
                int currentPen = 0;
                void FlushCurrentGroup()
                {
                    // Skips the flush before the first run and when no non-null body was seen.
                    if (currentBodies == null || currentBodies.Count == 0) return;
                    groups.AddRange(BuildPenGroupsForBodies(
                        currentBodies,
                        currentPen,
                        penCollection,
                        currentLaserType,
                        converter,
                        maxSpeedMmPerS,
                        minSpeedMmPerS,
                        preparedAutoText,
                        autoTextState,
                        prepareAutoText,
                        autoRotateHatchState,
                        generateJump,
                        strictValidation));
                }

                foreach (Body body in orderedBodies)
                {
                    if (body == null) continue;
                    // Splits only at pen changes. Pens 1,1,2,1 give three runs [1,1], [2], [1],
                    // whereas pen-sorted mode would merge both pen-1 parts.
                    if (currentBodies == null || body.PenNumber != currentPen)
                    {
                        FlushCurrentGroup();
                        currentPen = body.PenNumber;
                        currentBodies = new List<Body>();
                    }
                    currentBodies.Add(body);
                }
                // Emits the last open run, which the loop itself never flushes.
                FlushCurrentGroup();
            }
            else
            {
                // GroupBy keeps first-appearance order inside each pen and OrderBy sorts the pens.
                // Bodies with pens 3,1,3 give group 1, then group 3 with both of its bodies in
                // their original order.
                var byPen = orderedBodies
                    .Where(b => b != null)
                    .GroupBy(b => b.PenNumber)
                    .OrderBy(g => g.Key);

                foreach (var penGroup in byPen)
                {
                    var groupBodies = penGroup.ToList();
                    groups.AddRange(BuildPenGroupsForBodies(
                        groupBodies,
                        penGroup.Key,
                        penCollection,
                        currentLaserType,
                        converter,
                        maxSpeedMmPerS,
                        minSpeedMmPerS,
                        preparedAutoText,
                        autoTextState,
                        prepareAutoText,
                        autoRotateHatchState,
                        generateJump,
                        strictValidation));
                }
            }
            // In ordered mode the bodies were already reversed, so the groups are not reversed
            // again.
            if (reversePath && !preserveBodyOrder) ReversePenGroups(groups);
            return groups;
        }

        /// <summary>
        /// Reverses the whole job: the group order, the track order within each group, and the
        /// point order within each track.
        /// </summary>
        private static void ReversePenGroups(List<TELVIBEXPenGroup> groups)
        {
            // A null or empty list has nothing to reverse.
            if (groups == null || groups.Count == 0) return;
            foreach (TELVIBEXPenGroup group in groups)
            {
                if (group?.Tracks == null) continue;
                foreach (LaserTrack track in group.Tracks)
                {
                    // Every track is scanned before anything changes. If any track waits on input
                    // or writes output, the method returns and leaves the whole list unreversed.
                    if (track is { IsInputWait: true } or { IsOutputWrite: true })
                    {
                        return;
                    }
                }
            }

            // Only reached when no I/O track exists. List.Reverse changes the list in place.
            groups.Reverse();
            foreach (TELVIBEXPenGroup group in groups)
            {
                // Null or empty track lists are skipped, but their group still moves position.
                if (group?.Tracks == null || group.Tracks.Count == 0) continue;
                group.Tracks.Reverse();
                foreach (LaserTrack track in group.Tracks)
                {
                    ReverseTrack(track);
                }
            }
        }

        /// <summary>
        /// Reverses one track's points and keeps its direction flag consistent.
        /// </summary>
        private static void ReverseTrack(LaserTrack? track)
        {
            // A track without points is left unchanged, including its IsReversed flag.
            if (track?.Points == null || track.Points.Count == 0) return;

            track.ReversePointOrder();
            // Only open tracks toggle IsReversed. A closed track just gets its point order
            // reversed and its flag kept.
            if (!track.IsClosed)
            {
                track.IsReversed = !track.IsReversed;
            }
        }

        /// <summary>
        /// Converts one pen bucket of bodies into groups. Runs may continue across body boundaries,
        /// so consecutive bodies that share pen, process and stage merge into a single group.
        /// </summary>
        private static List<TELVIBEXPenGroup> BuildPenGroupsForBodies(
            IReadOnlyList<Body> groupBodies,
            int bodyPenIdx,
            PenConfigCollection? penCollection,
            LaserPhysicalType currentLaserType,
            SketchConverter converter,
            double maxSpeedMmPerS,
            double minSpeedMmPerS,
            ISet<AutoTextConfig> preparedAutoText,
            AutoTextMarkingState? autoTextState,
            bool prepareAutoText,
            AutoRotateHatchMarkingState? autoRotateHatchState,
            bool generateJump = true,
            bool strictValidation = true)
        {
            // An empty or null bucket yields an empty list.
            var result = new List<TELVIBEXPenGroup>();
            if (groupBodies == null || groupBodies.Count == 0) return result;

            // int.MinValue is only a placeholder. runPen is read only after the first track of a
            // run has set it.
            int runPen = int.MinValue;
            // runBody is the body that opened the run, so a run spanning several bodies takes its
            // object parameters from the first of them.
            Body? runBody = null;
            ObjectProcessSnapshot? runProcess = null;
            ObjectEngravingStageOccurrence? runStage = null;
            var runTracks = new List<LaserTrack>();

            // Turns the accumulated run into one group and starts a new run.
            void FlushRun()
            {
                // Called unconditionally after the loop, so an empty run must produce nothing.
                if (runTracks.Count == 0) return;

                // A null collection, or a pen missing from it, gives a null pen.
                // ExtractParamsForGroup then falls back to the object's own engraving settings.
                PenConfig? pen = penCollection?.GetPen(runPen);
                // Parameters are applied to the tracks before the group values are extracted.
                // processCaptured is true because every track here came from this build's
                // conversion.
                LaserTrackParameterApplier.Apply(runTracks, runBody, pen, runProcess);
                (double power, double speed, double freqHz, TELVIBEXMarkingConfig? markingCfg) =
                    ExtractParamsForGroup(
                        runBody,
                        pen,
                        currentLaserType,
                        runProcess,
                        processCaptured: true);

                // An out-of-range speed aborts the whole build with an error that names the pen.
                // No group is added for that run. Without strict validation it is clamped below.
                if (strictValidation && (speed > maxSpeedMmPerS || speed < minSpeedMmPerS))
                {
                    throw new InvalidOperationException(
                        string.Format(
                            Tr.T("MW_PenSpeedOutOfRange"),
                            runPen,
                            speed,
                            minSpeedMmPerS,
                            maxSpeedMmPerS));
                }
                // For example, with min 10, max 2000 and speed 3000, the group speed becomes 2000.
                // In strict mode the check above has already guaranteed the range, so the clamp
                // changes nothing.
                double clampedSpeed = Math.Max(
                    minSpeedMmPerS,
                    Math.Min(maxSpeedMmPerS, speed));
                // A track's own speed goes before the group's, so the clamp reaches the tracks too
                // (tracks with 0 keep 0).
                if (!strictValidation)
                    foreach (LaserTrack track in runTracks)
                        if (track != null && track.MarkSpeed > 0)
                            track.MarkSpeed = Math.Max(minSpeedMmPerS, Math.Min(maxSpeedMmPerS, track.MarkSpeed));
                // Tracks holds the runTracks list itself, not a copy, which is why a new list is
                // created after this.
                result.Add(new TELVIBEXPenGroup
                {
                    Label = Tr.F("MarkJob_PenLabel", runPen),
                    SourcePenNumber = runPen,
                    PowerPercent = power,
                    SpeedMmPerS = clampedSpeed,
                    FrequencyHz = freqHz,
                    PulseWidthUs   = markingCfg?.PulseWidthUs,
                    ContinuousWave = markingCfg?.ContinuousWaveMode,
                    LaserOnDelayUs    = markingCfg?.LaserOnDelayUs,
                    LaserOnLagUs      = markingCfg?.LaserOnLagUs,
                    EndWaitUs         = markingCfg?.EndWaitUs,
                    JumpSpeedMmPerS   = markingCfg?.JumpSpeedMmPerS,
                    JumpBaseUs        = markingCfg?.JumpBaseUs,
                    JumpDistanceFactor = markingCfg?.JumpDistanceFactor,
                    MinJumpDelayUs    = markingCfg?.MinJumpDelayUs,
                    MaxJumpDelayUs    = markingCfg?.MaxJumpDelayUs,
                    MaxJumpDistanceMm = markingCfg?.MaxJumpDistanceMm,
                    VectorPointMode   = markingCfg?.VectorPointMode,
                    PulsesPerDot      = markingCfg?.PulsesPerDot,
                    MarkStepMm        = markingCfg?.MarkStepMm,
                    PointTimeMs       = markingCfg?.PointTimeMs,
                    JitterEnabled     = markingCfg?.JitterEnabled,
                    JitterDiameterMm  = markingCfg?.JitterDiameterMm,
                    JitterSpacingMm   = markingCfg?.JitterSpacingMm,
                    Tracks = runTracks,
                    EngravingStage = runStage
                });
                // The jump fields are cleared after construction, so the group carries no jump
                // timing and the controller's own settings apply.
                if (!generateJump)
                {
                    // The group just added is the last element of the result list.
                    TELVIBEXPenGroup added = result[result.Count - 1];
                    added.JumpSpeedMmPerS = null;
                    added.JumpBaseUs = null;
                    added.JumpDistanceFactor = null;
                    added.MinJumpDelayUs = null;
                    added.MaxJumpDelayUs = null;
                    added.MaxJumpDistanceMm = null;
                }
                // A new list is needed instead of Clear, because Clear would empty the group that
                // was just added.
                runTracks = new List<LaserTrack>();
            }

            // Bodies here are never null, because both callers drop nulls before grouping.
            foreach (Body? body in groupBodies)
            {
                // Cancellation is checked once per body, between conversions.
                CoreContext.DetachedGeometryCancellation.ThrowIfCancellationRequested();
                if (prepareAutoText)
                {
                    // Preparation runs before conversion so the converted geometry carries the
                    // advanced auto-text values.
                    PrepareBodyAutoText(body, preparedAutoText, autoTextState);
                }

                // The set of used Text shapes is only collected when there is a state to record it
                // into.
                var usedTextShapes = autoTextState == null
                    ? null
                    : new HashSet<Text>(ReferenceEqualityComparer.Instance);
                // Participation filtering removes tracks from ignored shapes before pens are
                // resolved.
                List<LaserTrack> bodyTracks;
                try
                {
                    bodyTracks = ObjectMarkingParticipation.FilterTracks(
                        converter.ConvertBodyToTracks(body, usedTextShapes));
                }
                catch (OperationCanceledException) when (
                    CoreContext.DetachedGeometryCancellation.IsCancellationRequested)
                {
                    // Rethrows without logging only when the ambient cancellation was actually
                    // requested. Any other cancellation falls through to the logging handler
                    // below.
                    throw;
                }
                catch (Exception ex)
                {
                    // Logs a body snapshot with the exception, then rethrows, so one failing body
                    // aborts the whole build.
                    TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                        "Mark.BodyConversionException",
                        "Body-to-track conversion threw an exception.",
                        TELVIBEX.Core.Diagnostics.MarkGeometryDiagnostics.CaptureBody(body, null, true),
                        ex);
                    throw;
                }

                // A body with no tracks and no participating artwork is skipped entirely,
                // including the auto-text and hatch state recording below.
                if (bodyTracks.Count == 0 &&
                    !ObjectMarkingParticipation.HasParticipatingArtwork(body.Shape))
                {
                    // The program reached its ignored shape. No pen, jump,
                    // contour, Buildin operation, or IO tail may be synthesized.
                    TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                        "Mark.ObjectZeroCarvings",
                        "Object engraving is explicitly disabled.",
                        null);
                    // The open run is left untouched, so the tracks of neighbouring bodies can
                    // still join it.
                    continue;
                }
                // Stitching needs at least two tracks. 0.01 is the gap tolerance handed to
                // StitchAdjacentTracks.
                if (bodyTracks.Count > 1)
                {
                    // Stitch a closed outer contour to an adjoining inner
                    // contour across the bounded text gap. Open tracks with
                    // disparate endpoints remain separate.
                    bodyTracks = SketchConverter.StitchAdjacentTracks(bodyTracks, 0.01);
                }

                // Empty tracks means no drawable primitive was found. This is
                // only logged, not replaced by fallback geometry.
                if (bodyTracks.Count == 0)
                {
                    // The body is logged but still passes through the loop below, recording output
                    // sources with an empty track list.
                    TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                        "Mark.BodyUnrecognized",
                        "Body produced no marking tracks and was skipped.",
                        TELVIBEX.Core.Diagnostics.MarkGeometryDiagnostics.CaptureBody(body, bodyTracks, true));
                }
                else if (body.Shape is PathCurve)
                {
                    // Only affects the diagnostic flag. An exception here is swallowed so that
                    // logging cannot abort marking.
                    bool supportsDirectMarking = false;
                    try { supportsDirectMarking = DirectMarkingHelper.SupportsDirectMarking(body.Shape); }
                    catch { /* diagnostic side effect must never affect marking */ }

                    TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                        "Mark.PathCurveRecognized",
                        "PathCurve produced marking tracks.",
                        TELVIBEX.Core.Diagnostics.MarkGeometryDiagnostics.CaptureBody(
                            body,
                            bodyTracks,
                            !supportsDirectMarking));
                }

                // One generated object's disconnected border is an ordered run
                // within a pen group. No cross-object tiling is inferred.
                object objectKey = new object();
                // Stays false when every track is null or belongs to a disabled pen.
                bool hadVisibleTrack = false;
                // Collects only the tracks that made it into runs, for the output-source records
                // below.
                var visibleBodyTracks = new List<LaserTrack>();
                foreach (LaserTrack track in bodyTracks)
                {
                    // Null tracks are skipped and take no part in run splitting.
                    if (track == null) continue;
                    // A track can name its own pen, which may differ from the body's pen, so one
                    // body can contribute to several groups.
                    int trackPen = ResolveTrackPenIndex(track, bodyPenIdx);
                    PenConfig? trackPenConfig = penCollection?.GetPen(trackPen);
                    // Only a pen that is found and explicitly disabled drops the track. A pen
                    // missing from the collection counts as enabled.
                    if (trackPenConfig != null && !trackPenConfig.IsEnabled) continue;
                    bool stageChanged =
                        !ObjectProcessSnapshot.Same(track.ProcessSnapshot, runProcess);
                    // A change of pen, process snapshot or engraving stage closes the current run.
                    // For example, pens 2,2,5,2 give three groups.
                    if (runTracks.Count > 0 && (trackPen != runPen ||
                        stageChanged ||
                        !Equals(runStage, track.EngravingStage)))
                    {
                        FlushRun();
                    }
                    // The first track of a run fixes the run's pen, body, process and stage that
                    // later tracks are compared against.
                    if (runTracks.Count == 0)
                    {
                        runPen = trackPen;
                        runBody = body;
                        runProcess = track.ProcessSnapshot;
                        runStage = track.EngravingStage;
                    }
                    // Every track of this body gets the same fresh key, so tiling can tell this
                    // object's tracks from another's.
                    track.TilingObjectKey = objectKey;
                    runTracks.Add(track);
                    visibleBodyTracks.Add(track);
                    hadVisibleTrack = true;
                }
                // Logged only when conversion produced tracks and all of them were on disabled
                // pens.
                if (bodyTracks.Count > 0 && !hadVisibleTrack)
                {
                    TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                        "Mark.BodyTracksFiltered",
                        "Body produced tracks, but all tracks were filtered by disabled pens.",
                        TELVIBEX.Core.Diagnostics.MarkGeometryDiagnostics.CaptureBody(body, bodyTracks, false));
                }
                // Text usage is recorded only for a body that actually output something and whose
                // conversion used at least one Text.
                if (hadVisibleTrack && usedTextShapes is { Count: > 0 })
                {
                    autoTextState?.RecordMarkedShape(body.Shape, usedTextShapes);
                }

                if (hadVisibleTrack)
                {
                    // Hatch state is recorded only for a body that actually output tracks.
                    autoRotateHatchState?.RecordMarkedShape(body.Shape);
                }

                // Output sources are recorded for every body that got this far, even when no track
                // was visible, together with both the full and the visible track lists.
                autoTextState?.RecordOutputSources(
                    body.Shape,
                    usedTextShapes,
                    bodyTracks,
                    visibleBodyTracks);
                // Same recording for auto-rotate hatch, without the Text set.
                autoRotateHatchState?.RecordOutputSources(
                    body.Shape,
                    bodyTracks,
                    visibleBodyTracks);
            }

            // Emits the last run, which may span the final bodies of the bucket.
            FlushRun();

            // One group per run, in body and track order.
            return result;
        }

        /// <summary>
        /// Resolves the pen in priority order: fill pen, then track pen, then body pen. For
        /// example, FillStyle None, PenIndex -1 and body pen 4 resolve to 4, while a hatch track
        /// with FillPenIndex 7 resolves to 7.
        /// </summary>
        private static int ResolveTrackPenIndex(LaserTrack track, int bodyPenIndex)
        {
            // A null track falls back to the body pen.
            if (track == null) return bodyPenIndex;
            if (track.FillStyle != HatchStyle.None &&
                track.FillPenIndex >= 0)
            {
                // The fill pen applies only to hatch tracks that set a non-negative fill index.
                return track.FillPenIndex;
            }

            // A negative track pen means the track names no pen of its own.
            return track.PenIndex >= 0 ? track.PenIndex : bodyPenIndex;
        }
        /// <summary>
        /// 【核心】从激光轨迹列表构建一个 TELVIBEXPenGroup，
        /// 完全基于笔表参数（与 BuildPenGroups 同路径）
        /// </summary>
        public static TELVIBEXPenGroup BuildGroupFromTracks(
            List<LaserTrack> tracks,
            Body? sourceBody,
            PenConfig? pen,
            LaserPhysicalType currentLaserType,
            string? label,
            double? powerOverride = null,
            double? speedOverride = null,
            double? freqKHzOverride = null,
            double? pulseWidthUsOverride = null)
        {
            // Snapshots are captured before filtering so every track, ignored or not, carries a
            // process source.
            ObjectProcessSnapshot.EnsureCaptured(sourceBody?.Shape, tracks);
            // Filtering may empty the list, in which case the empty branch below applies.
            tracks = ObjectMarkingParticipation.FilterTracks(tracks);
            // An empty list returns a group with only label, pen and tracks, and no laser
            // parameters.
            if (tracks?.Count == 0)
            {
                // A group with no tracks, so every laser parameter on it is left unset.
                return new TELVIBEXPenGroup { Label = label, SourcePenNumber = pen?.Index, Tracks = tracks };
            }

            // The first non-null track defines the stage and the process snapshot the whole group
            // must share.
            LaserTrack? firstStaged = tracks?.FirstOrDefault(track => track != null);
            ObjectProcessSnapshot? processSnapshot = firstStaged?.ProcessSnapshot;
            ObjectEngravingStageOccurrence? stage = firstStaged?.EngravingStage;
            // Mixed stages cannot share one group. BuildGroupsFromTracks splits them instead.
            if (tracks != null && tracks.Any(track => track != null &&
                !Equals(track.EngravingStage, stage)))
            {
                throw new InvalidOperationException(
                    "Different engraving stages require BuildGroupsFromTracks.");
            }
            // Mixed process snapshots are rejected for the same reason.
            if (tracks != null && tracks.Any(t =>
                t != null && !ObjectProcessSnapshot.Same(t.ProcessSnapshot, processSnapshot)))
            {
                throw new InvalidOperationException(
                    "Different explicit process sources require BuildGroupsFromTracks.");
            }

            // Applies parameters to the tracks before the group values are extracted, matching the
            // order used in BuildPenGroupsForBodies.
            LaserTrackParameterApplier.Apply(tracks, sourceBody, pen, processSnapshot);
            (double power, double speed, double freqHz, TELVIBEXMarkingConfig? markingCfg) =
                ExtractParamsForGroup(
                    sourceBody,
                    pen,
                    currentLaserType,
                    processSnapshot,
                    firstStaged?.ProcessSnapshotCaptured == true);

            // UI 覆写（对象管理器按 PenIndex 查找可能失败，用自己保存的值覆盖）
            if (powerOverride.HasValue)  power = powerOverride.Value;
            // The speed override is not checked against any limit here.
            if (speedOverride.HasValue)  speed = speedOverride.Value;
            // The override is given in kHz, so 20 kHz becomes 20000 Hz.
            if (freqKHzOverride.HasValue) freqHz = freqKHzOverride.Value * 1000.0;
            // Pushes the overridden speed into tracks that carry their own positive speed, since a
            // track speed goes before the group's. Tracks with 0 keep 0.
            if (tracks != null && speedOverride.HasValue)
                foreach (LaserTrack track in tracks)
                    if (track != null && track.MarkSpeed > 0)
                        track.MarkSpeed = speed;

            // The pulse-width override goes before the pen or object value. Tracks holds the same
            // list reference.
            return new TELVIBEXPenGroup
            {
                Label          = label,
                SourcePenNumber = pen?.Index,
                PowerPercent   = power,
                SpeedMmPerS    = speed,
                FrequencyHz    = freqHz,
                PulseWidthUs   = pulseWidthUsOverride ?? markingCfg?.PulseWidthUs,
                ContinuousWave = markingCfg?.ContinuousWaveMode,
                LaserOnDelayUs    = markingCfg?.LaserOnDelayUs,
                LaserOnLagUs      = markingCfg?.LaserOnLagUs,
                EndWaitUs         = markingCfg?.EndWaitUs,
                JumpSpeedMmPerS   = markingCfg?.JumpSpeedMmPerS,
                JumpBaseUs        = markingCfg?.JumpBaseUs,
                JumpDistanceFactor = markingCfg?.JumpDistanceFactor,
                MinJumpDelayUs    = markingCfg?.MinJumpDelayUs,
                MaxJumpDelayUs    = markingCfg?.MaxJumpDelayUs,
                MaxJumpDistanceMm = markingCfg?.MaxJumpDistanceMm,
                VectorPointMode   = markingCfg?.VectorPointMode,
                PulsesPerDot      = markingCfg?.PulsesPerDot,
                MarkStepMm        = markingCfg?.MarkStepMm,
                PointTimeMs       = markingCfg?.PointTimeMs,
                JitterEnabled     = markingCfg?.JitterEnabled,
                JitterDiameterMm  = markingCfg?.JitterDiameterMm,
                JitterSpacingMm   = markingCfg?.JitterSpacingMm,
                Tracks = tracks,
                EngravingStage = stage
            };
        }

        /// <summary>
        /// Splits tracks into consecutive runs of equal process snapshot and engraving stage, and
        /// builds one group per run with the same pen and overrides. Unlike
        /// BuildPenGroupsForBodies, it never splits by pen.
        /// </summary>
        public static List<TELVIBEXPenGroup> BuildGroupsFromTracks(
            List<LaserTrack> tracks,
            Body? sourceBody,
            PenConfig? pen,
            LaserPhysicalType currentLaserType,
            string? label,
            double? powerOverride = null,
            double? speedOverride = null,
            double? freqKHzOverride = null,
            double? pulseWidthUsOverride = null)
        {
            var groups = new List<TELVIBEXPenGroup>();
            // Null or empty input returns an empty list.
            if (tracks == null || tracks.Count == 0) return groups;
            // The same capture and filter are repeated inside BuildGroupFromTracks for each run.
            ObjectProcessSnapshot.EnsureCaptured(sourceBody?.Shape, tracks);
            tracks = ObjectMarkingParticipation.FilterTracks(tracks);

            // Collects consecutive tracks that share one process snapshot and one engraving stage.
            var run = new List<LaserTrack>();
            void Flush()
            {
                if (run.Count == 0) return;
                // Each run holds a single stage and snapshot, so BuildGroupFromTracks cannot hit
                // its mixed-source exceptions.
                groups.Add(BuildGroupFromTracks(
                    run, sourceBody, pen, currentLaserType, label,
                    powerOverride, speedOverride, freqKHzOverride,
                    pulseWidthUsOverride));
                // A new list, because the group just built keeps a reference to the old one.
                run = new List<LaserTrack>();
            }

            // Holds the process snapshot and stage of the run in progress, set by its first track.
            ObjectProcessSnapshot? runSnapshot = null;
            ObjectEngravingStageOccurrence? runStage = null;
            foreach (var track in tracks)
            {
                if (track == null) continue;
                // Tracks A,A,B,A give three groups, because only neighbouring tracks are merged.
                if (run.Count > 0 && (!ObjectProcessSnapshot.Same(runSnapshot,
                    track.ProcessSnapshot) || !Equals(runStage,
                    track.EngravingStage)))
                {
                    Flush();
                }
                // The first track of a run sets what later tracks are compared against.
                if (run.Count == 0)
                {
                    runSnapshot = track.ProcessSnapshot;
                    runStage = track.EngravingStage;
                }
                run.Add(track);
            }
            // Flushes the final run.
            Flush();
            return groups;
        }

        /// <summary>
        /// 从物体和笔表中提取组参数。支持两种物体类型：
        /// - Text / Shape（有 Engraving，来自 TELVIBEXRenderExtractor 旧路径）
        /// - Curve / Mesh 等（无 Engraving，来自 BuildPenGroups 新路径）
        /// 无论哪种，都用笔表 3 参数覆盖。
        /// </summary>
        public static (double power, double speedMmS, double freqHz, TELVIBEXMarkingConfig? markingConfig)
            ExtractParamsForGroup(
                Body? firstBody,
                PenConfig? pen,
                LaserPhysicalType currentLaserType,
                ObjectProcessSnapshot? processSnapshot = null,
                bool processCaptured = false)
        {
            // Restoring is requested only when the tracks were not captured and no snapshot is
            // given. Otherwise the snapshot supplies the values.
            ObjectProcessParameters resolved = ObjectProcessParameterResolver.Resolve(
                firstBody?.Shape,
                pen,
                currentLaserType,
                restoreIfUncaptured: !processCaptured && processSnapshot == null);
            // Snapshot values override the freshly resolved ones.
            if (processSnapshot != null)
            {
                // Existing snapshots predate CurveTimes completeness. Preserve
                // object-level start/end CurveTimes while taking every process
                // value from the versioned immutable snapshot.
                resolved = processSnapshot.Apply(resolved);
            }

            // When a pen is known, the jump limits, jitter, point mode and mark step come from the
            // pen. The timing comes from the resolved parameters.
            if (pen != null)
            {
                // A signed start delay is split in two. A positive value becomes the laser-on
                // delay and a negative value becomes the lag.
                var normalizedTiming = NormalizeLaserOnTimingUs(
                    resolved.StartDelayUs);
                int ldUs = normalizedTiming.LaserOnDelayUs;
                int llUs = normalizedTiming.LaserOnLagUs;

                // Zero or negative pen limits map to null, which means the group leaves that
                // setting unset.
                var cfg = new TELVIBEXMarkingConfig
                {
                    PulseWidthUs   = resolved.GroupPulseWidthUs,
                    LaserOnDelayUs = ldUs,
                    LaserOnLagUs   = llUs,
                    EndWaitUs      = ClampTransmitDelayUs(resolved.HatchDelayUs),
                    JumpSpeedMmPerS   = resolved.JumpSpeed > 0 ? resolved.JumpSpeed : null,
                    JumpBaseUs        = (int)RoundDelayMicroseconds(resolved.JumpDelayUs),
                    JumpDistanceFactor = pen.JumpDistanceDelay > 0 ? pen.JumpDistanceDelay : null,
                    MinJumpDelayUs    = pen.MinJumpDelay > 0 ? pen.MinJumpDelay : null,
                    MaxJumpDelayUs    = pen.MaxJumpDelay > 0 ? pen.MaxJumpDelay : null,
                    MaxJumpDistanceMm = pen.MaxJumpDistance > 0 ? pen.MaxJumpDistance : null,
                    PointTimeMs       = resolved.GroupPointTimeMs,
                    JitterEnabled     = pen.JitterEnabled,
                    JitterDiameterMm  = pen.JitterDiameter > 0 ? pen.JitterDiameter : null,
                    JitterSpacingMm   = pen.JitterSpacing > 0 ? pen.JitterSpacing : null,
                };
                // Point mode and pulse count are copied as they are, without the >0 check the
                // other pen fields use.
                cfg.VectorPointMode = pen.VectorPointMode;
                cfg.PulsesPerDot    = pen.PointPulseCount;
                cfg.MarkStepMm      = pen.MarkStepMm > 0 ? pen.MarkStepMm : null;

                // Preserve the pen-level continuous-wave flag. Only evaluate
                // it for pulse-based laser types; other types leave it unset.
                bool isPulseBased =
                    currentLaserType == LaserPhysicalType.Yag ||
                    currentLaserType == LaserPhysicalType.Uv;
                // The flag is never false. It is true only for Yag or Uv with the pen's Cw flag
                // set, and null otherwise.
                cfg.ContinuousWaveMode = (isPulseBased && pen.Cw) ? true : (bool?)null;

                // Power, speed and frequency always come from the resolved parameters, never
                // straight from the pen.
                return (resolved.PowerPercent, resolved.Speed, resolved.FrequencyHz, cfg);
            }

            // PenConfig 为空时，尝试从物体本身读取（旧路径，来自 TELVIBEXRenderExtractor）
            EngravingConfig? engraving = (firstBody?.Shape as IEngravable)?.Engraving;
            // Without a pen, the object's own engraving settings are used. With only a snapshot,
            // the engraving-derived fields are null.
            if (engraving != null || processSnapshot != null)
            {
                var normalizedTiming = NormalizeLaserOnTimingUs(
                    resolved.StartDelayUs);
                int ldUs = normalizedTiming.LaserOnDelayUs;
                int llUs = normalizedTiming.LaserOnLagUs;
                var cfg = new TELVIBEXMarkingConfig
                {
                    PulseWidthUs      = resolved.GroupPulseWidthUs,
                    LaserOnDelayUs    = ldUs,
                    LaserOnLagUs      = llUs,
                    EndWaitUs         = ClampTransmitDelayUs(resolved.HatchDelayUs),
                    JumpSpeedMmPerS   = resolved.JumpSpeed > 0 ? resolved.JumpSpeed : null,
                    JumpBaseUs        = (int)RoundDelayMicroseconds(resolved.JumpDelayUs),
                    JumpDistanceFactor = engraving?.JumpDistanceDelay > 0 ? engraving.JumpDistanceDelay : null,
                    MinJumpDelayUs    = engraving?.MinJumpDelay > 0 ? engraving.MinJumpDelay : null,
                    MaxJumpDelayUs    = engraving?.MaxJumpDelay > 0 ? engraving.MaxJumpDelay : null,
                    MaxJumpDistanceMm = engraving?.MaxJumpDistance > 0 ? engraving.MaxJumpDistance : null,
                    VectorPointMode   = engraving?.VectorPointMode,
                    PulsesPerDot      = engraving?.PointPulseCount,
                    MarkStepMm        = engraving?.MarkStepMm > 0 ? engraving.MarkStepMm : null,
                    PointTimeMs       = resolved.GroupPointTimeMs,
                    JitterEnabled     = engraving?.JitterEnabled,
                    JitterDiameterMm  = engraving?.JitterDiameter > 0 ? engraving.JitterDiameter : null,
                    JitterSpacingMm   = engraving?.JitterSpacing > 0 ? engraving.JitterSpacing : null,
                };
                // No ContinuousWaveMode is set on this path.
                return (resolved.PowerPercent, resolved.Speed, resolved.FrequencyHz, cfg);
            }

            // Neither a pen, engraving settings nor a snapshot: the group gets its base values but
            // every marking-config field stays null.
            return (resolved.PowerPercent, resolved.Speed, resolved.FrequencyHz, null);
        }

        /// <summary>
        /// Splits a signed start delay into a non-negative delay and a non-negative lag, at most
        /// one of them non-zero.
        /// </summary>
        public static (int LaserOnDelayUs, int LaserOnLagUs) NormalizeLaserOnTimingUs(
            double valueUs)
        {
            // Non-finite input becomes 0 and out-of-range input saturates to the int limits.
            int signedDelayUs = ToIntDelayUs(valueUs);
            // For example, 50 gives (50, 0).
            if (signedDelayUs >= 0)
            {
                return (signedDelayUs, 0);
            }

            // For example, -30 gives (0, 30). int.MinValue maps to int.MaxValue, because negating
            // it would overflow.
            return (
                0,
                signedDelayUs == int.MinValue ? int.MaxValue : -signedDelayUs);
        }

        /// <summary>
        /// Turns a delay into a non-negative integer number of microseconds.
        /// </summary>
        public static int ClampTransmitDelayUs(double valueUs)
        {
            int transmitDelayUs = ToIntDelayUs(valueUs);
            // Negative values, NaN and infinity all end up as 0.
            return transmitDelayUs > 0 ? transmitDelayUs : 0;
        }

        /// <summary>
        /// Rounds non-negative finite delays to whole microseconds, with halves rounded away from
        /// zero.
        /// </summary>
        public static double RoundDelayMicroseconds(double valueUs)
        {
            // Negative and non-finite values are returned unchanged.
            if (!double.IsFinite(valueUs) || valueUs < 0.0)
            {
                return valueUs;
            }
            // For example, 12.5 becomes 13 and 12.4 becomes 12.
            return Math.Round(valueUs, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Converts a double delay to int microseconds with saturation.
        /// </summary>
        private static int ToIntDelayUs(double valueUs)
        {
            // Non-finite input maps to 0 rather than to a saturated limit.
            if (double.IsNaN(valueUs) || double.IsInfinity(valueUs)) return 0;
            // Saturates before the cast so the int conversion cannot overflow.
            if (valueUs >= int.MaxValue) return int.MaxValue;
            if (valueUs <= int.MinValue) return int.MinValue;
            // Positive values round half away from zero (2.5 → 3). Negative values come back
            // unchanged and the cast truncates toward zero (-2.7 → -2).
            return (int)RoundDelayMicroseconds(valueUs);
        }
    }
}
