/*
 * Converts pen groups of laser tracks, given as millimetre points, into a flat sequence of V3
 * points (DAC X/Y, a hold in 48 MHz cycles, beam on/off and power) and hands them to an
 * IV3PointSink, which is either a list or a gated streaming channel. ConvertGroupsCore is the hub.
 * It may first build normal-track bodies in parallel, and then walks groups, tracks and passes
 * strictly in order. For each one it emits jumps, one-time prologues (MO delay, first-pulse
 * suppression, warmup), dot or vector-point sequences, or the geometry body clipped to a laser-on
 * window. Bodies are sampled once per hardware frame (or every few frames in dense mode) along
 * straight segments, a jittered path or an acceleration-limited motion plan. The last DAC
 * position, a first-pass flag and a fractional frame-floor phase carry from track to track, and
 * the phase is read from and written back to the sink; every point added goes through
 * AddPointWithSplit, which tiles long holds and enforces the total budget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Occt;

namespace TELVIBEX.Laser.Protocol.V3
{
    /// <summary>
    /// XD2D内部路径集合 → V3字节流转换器
    /// </summary>
    internal static class V3TrackConverter
    {
        /// <summary>
        /// Largest hold a single V3 point can carry. AddPointWithSplit cuts longer holds into tiles
        /// of this size, and the delay-only work estimate uses the same ceiling division, so the
        /// estimate and the emitted count agree.
        /// </summary>
        private const int MaxHold = ushort.MaxValue;
        /// <summary>
        /// ComputeJumpDelay returns zero for any jump shorter than this distance, whatever the base
        /// delay and the distance factor.
        /// </summary>
        internal const double MinJumpDelayDistanceMm = 0.02;
        /// <summary>
        /// Hard ceiling on any computed jump delay, 30 ms. It is also the upper clamp when a group
        /// gives no maximum or a non-positive one.
        /// </summary>
        internal const double MaxJumpDelayUs = 30_000.0;

        /// <summary>
        /// Thrown by AddPointWithSplit, both body builders, the acceleration-limited planner and
        /// jitter sampling when a per-track or total point cap would be passed. The message is a
        /// localized format filled with the cap and the count that was reached.
        /// </summary>
        public sealed class V3PointBudgetExceededException : Exception
        {
            public V3PointBudgetExceededException(string message) : base(message) { }
        }

        /// <summary>The streaming producer met a job the connected board model cannot run.</summary>
        public sealed class V3StreamingUnsupportedException : Exception
        {
            public V3StreamingUnsupportedException(string message, Exception innerException)
                : base(message, innerException) { }
        }

        // One hardware frame floor: 500 cycles at 48 MHz.
        private const uint FrameFloorCycles = 500u;
        /// <summary>
        /// 500 / 48,000,000 s, about 10.42 µs. Multiplied by a speed it gives the distance covered
        /// in one frame, e.g. 1000 mm/s × FrameFloorSec ≈ 0.0104 mm per emitted point.
        /// </summary>
        private const double FrameFloorSec = 1.0416666666666666e-05;

        /// <summary>
        /// Read by ResolveTwoFrameDenseVectorModeForCurrentProtocol. Only the exact strings "1" and
        /// "0" change the outcome.
        /// </summary>
        internal const string TwoFrameDenseVectorEnvironmentVariable = "TELVIBEX_V3_TWO_FRAME_DENSE";
        /// <summary>
        /// A dense span is used only when a step of this length takes at least two frames at the
        /// segment speed; ResolveDenseVectorFrameSpan derives the span from it.
        /// </summary>
        internal const double TwoFrameDenseVectorMaximumStepMm = 0.105;
        /// <summary>
        /// Upper bound on frames merged into one emitted dense-vector point, so a very slow speed
        /// still gives a span of 4.
        /// </summary>
        internal const int DenseVectorMaximumFrameSpan = 4;
        /// <summary>
        /// With the default false, dense mode turns on only when the environment override is
        /// exactly "1".
        /// </summary>
        internal const bool TwoFrameDenseVectorBuildDefault = false;
        internal const string TwoFrameDenseVectorBuildFlavorMarker = "TELVIBEX_DENSE_TWO_FRAME_STANDARD_DEFAULT_OFF";

        // Average frame-floor hold in cycles. Defaults to 499.5 and can be
        // overridden (490..501) through an environment variable.
        public static double FrameFloorAvgCycles =
            double.TryParse(Environment.GetEnvironmentVariable("TELVIBEX_FLOOR_AVG"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var floorAvg) && floorAvg >= 490.0 && floorAvg <= 501.0
                ? floorAvg
                : 499.5;

        // Bounded UV/YAG warmup emission.
        public static readonly double UvWarmupPowerPercent = EnvOrDefault("TELVIBEX_UV_WARMUP_PWR", 3, 0, 50);
        /// <summary>
        /// Each warmup value falls back to its default when the variable is missing, unparsable or
        /// outside its inclusive range. For example, TELVIBEX_UV_WARMUP_MS=500 is above 200, so UV
        /// warmup stays at 5 ms. A zero emit time switches warmup off in ConvertGroupsCore.
        /// </summary>
        public static readonly double UvWarmupEmitMs = EnvOrDefault("TELVIBEX_UV_WARMUP_MS", 5, 0, 200);
        public static readonly double YagWarmupPowerPercent = EnvOrDefault("TELVIBEX_YAG_WARMUP_PWR", 12, 0, 50);
        public static readonly double YagWarmupEmitMs = EnvOrDefault("TELVIBEX_YAG_WARMUP_MS", 20, 0, 200);

        /// <summary>Warmup is emitted only for a small mark bounded by 100 mm / 5000 points.</summary>
        public const double WarmupSmallMarkMaxLenMm = 100.0;
        /// <summary>
        /// ConvertGroupsCore checks both limits over marking tracks only, with lengths and point
        /// counts multiplied by passes. Crossing either one disables warmup for the whole job. The
        /// 100 mm value is also reused as the percent divisor in
        /// BuildAccelerationLimitedMotionPlan.
        /// </summary>
        public const int WarmupSmallMarkMaxPts = 5000;

        /// <summary>
        /// Along-path acceleration limit for the acceleration-limited plan. There it is scaled by
        /// the track's turn-response factor, clamped to 0.25–4×.
        /// </summary>
        internal const double GalvoTangentialAccelerationMmPerS2 = 12_000_000.0;
        /// <summary>
        /// Centripetal limit. The planner caps the speed through a point of curvature κ at
        /// sqrt(limit / κ).
        /// </summary>
        internal const double MelviTomalAccelerationMmPerS2 = 8_000_000.0;
        /// <summary>
        /// Lengths, times and speeds at or below this count as zero in motion planning, point
        /// compaction and the frame-span floor.
        /// </summary>
        private const double MotionEpsilon = 1e-12;
        /// <summary>
        /// Floor for the vector-point subdivision step and for the planner's sub-segment length, so
        /// a zero step or zero speed cannot give unbounded subdivision.
        /// </summary>
        private const double MinStepMm = 0.001;
        /// <summary>
        /// Vector-point mode cuts a segment into at most this many steps; a longer segment just
        /// gets coarser steps instead of failing.
        /// </summary>
        private const int MaxDotsPerSegment = 500000;
        /// <summary>
        /// Per-track cap for jitter sampling and for jitter input size.
        /// </summary>
        private const int MaxDotsPerTrack = 20000000;
        /// <summary>
        /// MaxTotalPoints chooses between this cap and the streaming one, depending on whether the
        /// executor streams.
        /// </summary>
        private const int LegacyMaxTotalPoints = 20000000;
        private const int StreamingMaxTotalPoints = 200000000;

        /// <summary>
        /// Public switch passed by ConvertGroups and ConvertStreaming as the parallel request. When
        /// false, ConvertGroupsCore never builds the body cache.
        /// </summary>
        public static bool ParallelConvert = true;

        /// <summary>Estimated median-geometry point count before using the parallel precompute path.</summary>
        internal const int ParallelMinEstimatedPoints = 32768;

        /// <summary>
        /// Process-wide semaphore that every conversion shares, sized like
        /// GetParallelPrecomputeDegree (8 processors → 4 slots). Concurrent sessions together
        /// therefore build at most that many bodies at once. It is skipped when the caller supplies
        /// a processor-count override.
        /// </summary>
        private static readonly SemaphoreSlim ParallelPrecomputeGate =
            new SemaphoreSlim(Math.Max(1, Math.Min(4, Environment.ProcessorCount - 1)));

        /// <summary>
        /// When true, body and plan points go through AxisShaper error feedback instead of a plain
        /// rounding cast. The builders read it once per body, so a change takes effect on the next
        /// body.
        /// </summary>
        public static bool NoiseShapeGalvoQuant = true;

        /// <summary>
        /// Minimum change, in DAC counts, between successive continuous values for an axis to count
        /// as moving; only a moving axis carries its rounding error forward.
        /// </summary>
        private const double MoveEps = 0.5;
        /// <summary>
        /// Centre of the 16-bit DAC range. Uncalibrated shaped conversion maps 0 mm here, and
        /// ConvertGroupsCore starts from this position.
        /// </summary>
        private const double DacCenterD = 32768d;

        /// <summary>
        /// Returns the request unchanged. When jitter is requested it first validates diameter and
        /// spacing through BuildJitterSamplingPlan with zero length, so bad jitter parameters throw
        /// here, before any estimate or sampling.
        /// </summary>
        private static bool ResolveJitterActive(bool requested, double diameterMm, double spacingMm)
        {
            if (!requested)
                return false;
            BuildJitterSamplingPlan(diameterMm, spacingMm, 0.0, MaxDotsPerTrack);
            return true;
        }

        /// <summary>
        /// "1" forces the mode on and "0" forces it off. Null or any other string follows
        /// buildDefault. The comparison is ordinal, so "true" or " 1" are not recognised.
        /// </summary>
        internal static bool ResolveTwoFrameDenseVectorMode(string? overrideValue, bool buildDefault)
        {
            return string.Equals(overrideValue, "1", StringComparison.Ordinal) ||
                   (buildDefault && !string.Equals(overrideValue, "0", StringComparison.Ordinal));
        }

        internal static bool ResolveTwoFrameDenseVectorModeForCurrentProtocol()
        {
            return ResolveTwoFrameDenseVectorMode(
                Environment.GetEnvironmentVariable(TwoFrameDenseVectorEnvironmentVariable),
                TwoFrameDenseVectorBuildDefault);
        }

        /// <summary>
        /// Returns how many frames one emitted point may span so that a step stays within 0.105 mm.
        /// At 2000 mm/s a frame covers ≈0.0208 mm, giving 5.04 frames, floored to 5 and capped at
        /// 4. At 5000 mm/s: 2.016 → 2. At 6000 mm/s: 1.68 &lt; 2 → 1. A non-finite or non-positive
        /// speed gives 1.
        /// </summary>
        internal static int ResolveDenseVectorFrameSpan(double speedMmPerSecond)
        {
            if (!double.IsFinite(speedMmPerSecond) || !(speedMmPerSecond > 0.0))
                return 1;
            double framesPerStep = TwoFrameDenseVectorMaximumStepMm / (speedMmPerSecond * FrameFloorSec);
            if (!double.IsFinite(framesPerStep) || framesPerStep < 2.0)
                return 1;
            // The epsilon keeps a ratio that should be exactly 3 but computes as 2.9999999 from
            // flooring to 2.
            int span = (int)Math.Floor(framesPerStep + MotionEpsilon);
            return Math.Min(DenseVectorMaximumFrameSpan, span);
        }

        internal static bool IsTwoFrameDenseVectorSpeedEligible(double speedMmPerSecond)
        {
            return ResolveDenseVectorFrameSpan(speedMmPerSecond) >= 2;
        }

        /// <summary>
        /// A track whose geometry must be sampled every frame gets one frame; jittered tracks pass
        /// true here. A session without dense mode also always gets one frame.
        /// </summary>
        private static int ResolveVectorFrameSpan(V3SessionParams sessionParams,
            double speedMmPerSecond, bool geometryRequiresOneFrame)
        {
            if (!sessionParams.TwoFrameDenseVectorMode || geometryRequiresOneFrame)
                return 1;
            return ResolveDenseVectorFrameSpan(speedMmPerSecond);
        }

        /// <summary>
        /// Parses with invariant culture and float style, so "0.5" works in any locale. Both range
        /// ends are inclusive.
        /// </summary>
        private static double EnvOrDefault(string name, double def, double min, double max)
        {
            if (double.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var value) && value >= min && value <= max)
                return value;
            return def;
        }

        /// <summary>
        /// Read at every budget check: 20,000,000 points for list conversion, 200,000,000 when the
        /// executor converts by streaming.
        /// </summary>
        private static int MaxTotalPoints =>
            V3SessionExecutor.StreamingConvert ? StreamingMaxTotalPoints : LegacyMaxTotalPoints;

        // Cap each session's provider threads and leave one core for the
        // ordered drain.
        internal static int GetParallelPrecomputeDegree(int processorCount)
        {
            // Leaves one core for the ordered serial drain and never goes over four: 8 processors
            // → 4, 3 → 2, 2 or fewer → 1.
            return Math.Max(1, Math.Min(4, processorCount - 1));
        }

        internal static bool ShouldUseParallelPrecompute(
            bool requested,
            int processorCount,
            int trackCount,
            long estimatedPointWork)
        {
            // All four conditions must hold. Sixteen processors with two tracks of 20,000
            // estimated points each (40,000 ≥ 32,768) go parallel. A single large track does not,
            // because the work is shared out by track.
            const int minParallelWork = ParallelMinEstimatedPoints;
            return requested &&
                   processorCount >= 4 &&
                   trackCount > 1 &&
                   estimatedPointWork >= minParallelWork;
        }

        /// <summary>Normal geometry track eligible for precompute (no IO, not delay-only, has points).</summary>
        private static bool IsNormalInterpTrack(LaserTrack track,
            TELVIBEXPenGroup? group, V3SessionParams sessionParams)
        {
            // Only tracks that pass this reach the body branch of ConvertGroupsCore, so only they
            // are placed in the parallel cache. Dot mode and marking vector-point tracks use their
            // own generators.
            if (track == null)
                return false;
            if (track.IsInputWait || track.IsOutputWrite)
                return false;
            if (track.IsDelayOnly)
                return false;
            if (track.Points == null || track.Points.Count == 0)
                return false;
            // Dot-mode vector tracks intentionally own per-dot timing.
            if (track.IsDotMode)
                return false;
            if (ResolveVectorPointMode(track, group, sessionParams) && track.MarkSpeed > 0)
                return false;
            return true;
        }

        private static bool IsFillScanTrack(LaserTrack track)
        {
            // Any hatch style other than NoFill counts as a fill scan. That turns off jitter and
            // keeps the session-level vector-point flag from applying.
            return track != null && track.FillStyle != TELVIBEX.Core.Shapes.HatchStyle.NoFill;
        }

        private static bool ResolveVectorPointMode(LaserTrack track,
            TELVIBEXPenGroup? group, V3SessionParams sessionParams)
        {
            // A group's explicit VectorPointMode wins, even for fill tracks. Only when the group
            // leaves it null does the session flag apply, and then never to fill scans.
            return group?.VectorPointMode ?? (sessionParams.VectorPointMode && !IsFillScanTrack(track));
        }

        /// <summary>
        /// Conservative upper-bound work estimate (track points + tail fixed points).
        /// For delay-only tracks, returns the same inner-chunk count as execution.
        /// </summary>
        private static long EstimateTrackPointWork(LaserTrack track, TELVIBEXPenGroup? group,
            V3SessionParams sessionParams)
        {
            // Work estimate used by EstimateExceedsStreamingThreshold. IO tracks and tracks
            // without points count zero.
            if (track == null)
                return 0L;

            if (track.IsInputWait || track.IsOutputWrite)
                return 0L;

            if (track.IsDelayOnly)
            {
                // Same split-tile count as AddPointWithSplit.
                long totalCycles = Math.Max(1L,
                    (long)TELVIBEX.Core.Laser.Usb.ILaserProtocol.MsToCycles(track.DelayMs));
                // Ceiling division by the tile size, as AddPointWithSplit does it: 200,000 cycles
                // → (200,000 + 65,534) / 65,535 = 4 tiles. A zero delay still counts one tile.
                return (totalCycles + MaxHold - 1L) / MaxHold;
            }

            var pts = track.Points;
            if (pts == null || pts.Count == 0)
                return 0L;

            int passes = Math.Max(1, track.Passes);
            bool isFillScan = IsFillScanTrack(track);
            bool vectorPointMode = ResolveVectorPointMode(track, group, sessionParams);

            // Dot-mode vector: bounded by GenerateDotModePoints
            if (track.IsDotMode || (vectorPointMode && track.MarkSpeed > 0 && !isFillScan))
                return Math.Max(1L, (long)pts.Count * passes * 4L);

            // Normal vector / fill: geometry + writer-side DAC tiling + tail
            long bodyWork = EstimateNormalTrackBodyWork(
                track, group, sessionParams);
            // Adds eight points per pass for the fixed points around the body, saturating at
            // long.MaxValue instead of overflowing: a body of 1000 over 3 passes → 3024.
            long perPass = bodyWork > long.MaxValue - 8L ? long.MaxValue : bodyWork + 8L;
            if (passes > 1 && perPass > long.MaxValue / passes)
                return long.MaxValue;
            return Math.Max(1L, perPass * passes);
        }

        private static long EstimateNormalTrackBodyWork(LaserTrack track, TELVIBEXPenGroup? group, V3SessionParams sessionParams)
        {
            // Uses the same compacted source as BuildNormalTrackBody (duplicates dropped, closing
            // point added), so the estimate sees the geometry the builder will walk.
            var points = PrepareNormalTrackSource(
                track, out var sourceAnchorIndices, out var sourceCornerIndices);
            if (points == null || points.Count == 0)
                return 0L;
            bool isFillScan = IsFillScanTrack(track);
            bool vectorPointMode = ResolveVectorPointMode(track, group, sessionParams);

            // Source arc length only. Motion generation may split long interpolation
            // segments into many short commands, so using source.Count alone can
            // under-estimate dense vectors and incorrectly skip the parallel path.
            double sourceArcLengthMm = 0.0;
            for (int i = 1; i < points.Count; i++)
            {
                double dist = Distance(points[i - 1], points[i]);
                sourceArcLengthMm += dist;
            }

            // Speed resolution follows BuildNormalTrackBody. A marking track (MarkSpeed > 0) uses
            // its own speed. A travel track uses JumpSpeed, then the group jump speed, then 5000
            // mm/s. The estimate replaces a non-positive result with 1000 or 5000 instead of
            // throwing.
            double speed = group != null && group.SpeedMmPerS > 0
                ? group.SpeedMmPerS
                : 1000.0;
            double jumpSpeed = group?.JumpSpeedMmPerS ?? 5000.0;

            bool markSegment = track.MarkSpeed > 0;
            double segSpeed = markSegment
                ? (track.MarkSpeed > 0 ? track.MarkSpeed : speed)
                : (track.JumpSpeed > 0 ? track.JumpSpeed : jumpSpeed);
            if (!(segSpeed > 0))
                segSpeed = markSegment ? 1000.0 : 5000.0;
            if (!double.IsFinite(segSpeed))
                throw new ArgumentOutOfRangeException("speed",
                    "Track speed must be finite.");

            double jitterD = group?.JitterDiameterMm ?? sessionParams.JitterDiameterMm;
            double jitterS = group?.JitterSpacingMm ?? sessionParams.JitterSpacingMm;
            // Jitter is considered only for marking tracks that are neither dot, vector-point nor
            // fill scans; the group's JitterEnabled wins over the session's. Invalid jitter
            // parameters throw here.
            bool jitterOn = ResolveJitterActive(
                markSegment && !track.IsDotMode && !vectorPointMode && !isFillScan
                    && (group?.JitterEnabled ?? sessionParams.JitterEnabled),
                jitterD, jitterS);
            int frameSpan = markSegment
                ? ResolveVectorFrameSpan(sessionParams, segSpeed, jitterOn)
                : 1;
            double frameSec = FrameFloorSec * frameSpan;
            // Distance between emitted points: 1000 mm/s over one frame ≈ 0.0104 mm; with a span
            // of 4 ≈ 0.0417 mm.
            double emitStep = segSpeed * frameSec;

            double workingLengthMm = sourceArcLengthMm;
            if (jitterOn)
            {
                BuildJitterSamplingPlan(jitterD, jitterS, sourceArcLengthMm);
                // Jitter caps the emitted step at an eighth of the spacing per frame
                // and lengthens the path by the circular sweep.
                emitStep = Math.Min(emitStep, jitterS * frameSpan / 8.0);
                // Each spacing length adds one circle of circumference π·d. With d = 0.5 and s =
                // 0.2 the ratio is 1 + 7.85 = 8.85. The added diameter accounts for the circle's
                // reach at the ends.
                double arcRatio = 1.0 + Math.PI * jitterD / jitterS;
                workingLengthMm = sourceArcLengthMm * arcRatio + jitterD;
            }

            // With turn compensation the estimate runs the full motion plan. It counts the frames
            // of the planned duration plus one point for each required vertex, and never fewer
            // than the source points.
            if (markSegment && track.EnableHighSpeedTurnCompensation &&
                !jitterOn && points.Count > 1)
            {
                var trackMotionPlan = BuildAccelerationLimitedMotionPlan(
                    track, points, sourceAnchorIndices, sourceCornerIndices, segSpeed);
                double durationSeconds = trackMotionPlan.Times[^1];
                double requiredFrames = Math.Ceiling(durationSeconds / frameSec);
                long requiredCornerFrames = 0L;
                for (int point = 1; point < trackMotionPlan.Required.Length; point++)
                    if (trackMotionPlan.Required[point]) requiredCornerFrames++;
                if (!double.IsFinite(requiredFrames) || requiredFrames >= long.MaxValue - requiredCornerFrames)
                    return long.MaxValue;
                return Math.Max(points.Count, Math.Max(1L, (long)requiredFrames + requiredCornerFrames));
            }

            // The 9.22e18 bound is the long range. Anything non-finite or at least that large
            // reports long.MaxValue instead of casting.
            if (!double.IsFinite(workingLengthMm) || workingLengthMm >= 9.223372036854776e18)
                return long.MaxValue;
            double denominator = Math.Max(emitStep, MotionEpsilon);
            // Plain path: ceil(length / step), never fewer than the source points. For example, 10
            // mm at ≈0.0104 mm per point gives about 960.
            double estimate = Math.Ceiling(workingLengthMm / denominator);
            if (!double.IsFinite(estimate) || estimate >= 9.223372036854776e18)
                return long.MaxValue;
            return Math.Max(
                points.Count == 1 ? 1L : points.Count,
                Math.Max(1L, (long)estimate));
        }

        /// <summary>
        /// Advances a fractional cycle accumulator and returns its integer part, so frame holds
        /// average FrameFloorAvgCycles × span. With 499.5 and span 1: phase 0 → 499.5 → hold 499,
        /// phase 0.5; then 1000 → hold 500, phase 0. Span 2 adds 999 at once.
        /// </summary>
        private static uint ResolveFrameFloorHold(ref double frameFloorPhase, int frameSpan)
        {
            // A phase that is NaN, negative or ≥ 1 restarts at 0, so a bad value carried through
            // the sink cannot skew later holds.
            if (!double.IsFinite(frameFloorPhase) ||
                frameFloorPhase < 0.0 ||
                frameFloorPhase >= 1.0)
                frameFloorPhase = 0.0;
            frameFloorPhase += FrameFloorAvgCycles * Math.Max(1, frameSpan);
            uint hold = (uint)frameFloorPhase;
            frameFloorPhase -= hold;
            return hold;
        }

        /// <summary>
        /// Builds one pass of pure geometry as DAC points with holds, corner flags and frame spans.
        /// It reads only the track, group, session values and kernel, and writes no shared state.
        /// That is what lets ConvertGroupsCore build it on worker threads and cache it. Laser
        /// windows, jumps and delays are added afterwards by the caller.
        /// </summary>
        private static PrecomputedTrackBody BuildNormalTrackBody(
            LaserTrack track, TELVIBEXPenGroup group,
            V3SessionParams sessionParams, double fieldSizeMm,
            in TELVIBEX.Core.Laser.Calibration.TELVIBEXGalvoCalibrator.Compiled calibKernel)
        {
            bool markSegment = track.MarkSpeed > 0;
            bool isFillScan = IsFillScanTrack(track);
            bool vectorPointMode = ResolveVectorPointMode(track, group, sessionParams);
            bool dotMode = track.IsDotMode;
            var sourcePoints = PrepareNormalTrackSource(
                track, out var sourceAnchorIndices, out var sourceCornerIndices);

            bool jitterOn = ResolveJitterActive(
                markSegment && !dotMode && !vectorPointMode && !isFillScan
                    && (group.JitterEnabled ?? sessionParams.JitterEnabled),
                group.JitterDiameterMm ?? sessionParams.JitterDiameterMm,
                group.JitterSpacingMm ?? sessionParams.JitterSpacingMm);
            if (jitterOn)
            {
                sourcePoints = ApplyJitter(
                    sourcePoints,
                    group.JitterDiameterMm ?? sessionParams.JitterDiameterMm,
                    group.JitterSpacingMm ?? sessionParams.JitterSpacingMm);
                // Jittering replaces the points, so the original anchor and corner indices no
                // longer fit. Clearing them, together with jittered: true in
                // ResolveSourceVertexEmissionFlags, leaves every jittered vertex ordinary.
                sourceAnchorIndices = null;
                sourceCornerIndices = null;
            }

            double baseSpeed = group.SpeedMmPerS > 0 ? group.SpeedMmPerS : 1000.0;
            double jumpSpeedBase = group.JumpSpeedMmPerS ?? 5000.0;
            double segSpeed = track.MarkSpeed > 0
                              ? (track.MarkSpeed > 0 ? track.MarkSpeed : baseSpeed)
                              : (track.JumpSpeed > 0 ? track.JumpSpeed : jumpSpeedBase);
            // Unlike the estimator, the builder rejects a zero, negative or non-finite speed.
            if (!double.IsFinite(segSpeed) || !(segSpeed > 0))
                throw new ArgumentOutOfRangeException("speed",
                    "Track speed must be finite and greater than zero.");
            int frameSpan = markSegment
                ? ResolveVectorFrameSpan(sessionParams, segSpeed, jitterOn)
                : 1;
            // frameHold is the nominal hold for the span, e.g. 1000 cycles for span 2. It is only
            // the threshold for frame-timed points; their real hold is drawn later from the phase
            // accumulator.
            uint frameHold = (uint)(FrameFloorCycles * frameSpan);
            double frameSec = FrameFloorSec * frameSpan;
            double emitStepBase = segSpeed * frameSec;
            if (jitterOn)
            {
                emitStepBase = Math.Min(
                    emitStepBase,
                    (group.JitterSpacingMm ?? sessionParams.JitterSpacingMm) * frameSpan / 8.0);
            }
            if (!double.IsFinite(emitStepBase) || !(emitStepBase > 0.0))
                throw new ArgumentOutOfRangeException("emitStepMm",
                    "Track emission step must be finite and greater than zero.");

            var calib = sessionParams.Calibration;
            bool hasLegacyCal = calib != null;

            double totalLegacyMm = 0;
            for (int i = 1; i < sourcePoints.Count; i++)
                totalLegacyMm += Distance(sourcePoints[i - 1], sourcePoints[i]);

            if (markSegment && track.EnableHighSpeedTurnCompensation &&
                !jitterOn && sourcePoints.Count > 1)
            {
                // Turn compensation takes a separate route: time-sampled output from the motion
                // plan instead of fixed-distance stepping. Jittered and single-point tracks never
                // take it.
                return BuildAccelerationLimitedTrackBody(
                    track, sourcePoints, sourceAnchorIndices, sourceCornerIndices,
                    segSpeed, fieldSizeMm, hasLegacyCal, frameSpan,
                    in calibKernel);
            }

            // DAC hold per emitted step (must use emitted segSpeed).
            uint holdCyclesBase = (uint)(emitStepBase / segSpeed * 48_000_000);
            bool holdFixed = holdCyclesBase <= frameHold;
            if (holdFixed)
                holdCyclesBase = frameHold;
            // A non-zero FrameFloorSpan marks a point as frame-timed. ConvertGroupsCore then
            // ignores HoldCycles and resolves the hold from the phase. The span is at most 4 here,
            // so the checked cast fits.
            byte frameFloorSpanBase = holdFixed
                ? checked((byte)frameSpan)
                : (byte)0;

            // Initial list capacity from the path length over the step, plus one slot per source
            // point and a margin, clamped to 4..20,000,000.
            int capBase = emitStepBase > MotionEpsilon
                ? (int)(totalLegacyMm / emitStepBase) + sourcePoints.Count + 4
                : sourcePoints.Count + 4;
            if (capBase < 4)
                capBase = 4;
            if (capBase > 20000000)
                capBase = 20000000;

            var outPts = new List<(ushort X, ushort Y, uint HoldCycles, bool IsCorner, byte FrameFloorSpan)>(capBase);
            bool noiseShape = NoiseShapeGalvoQuant;
            var shaperX = default(AxisShaper);
            var shaperY = default(AxisShaper);
            // Distance covered since the last emitted point. It carries across segments so the
            // emission grid stays evenly spaced along the whole polyline, not restarted at every
            // vertex.
            double residualMm = 0d;

            for (int segI = 1; segI < sourcePoints.Count; segI++)
            {
                var a = sourcePoints[segI - 1];
                var b = sourcePoints[segI];
                double dist = Distance(a, b);
                if (dist < MotionEpsilon)
                    continue;
                bool isLast = segI == sourcePoints.Count - 1;

                // The first sample lies one step past the last emission. With step 0.01, residual
                // 0 and a 0.025 mm segment, samples fall at 0.01 and 0.02, leaving residual 0.005.
                // The next segment then starts sampling at 0.005.
                double pos = emitStepBase - residualMm;
                int emitCount = 0;
                // A sample within 1e-9 mm of the segment end is not emitted here. The residual
                // then equals a full step, so it lands at position 0 of the next segment, or the
                // vertex emission takes its place.
                while (pos < dist - 1e-9)
                {
                    double t = pos / dist;
                    double curMmX = a.X + (b.X - a.X) * t;
                    double curMmY = a.Y + (b.Y - a.Y) * t;

                    ushort dacX, dacY;
                    if (!noiseShape)
                    {
                        (dacX, dacY) = hasLegacyCal
                            ? ToDacCal(curMmX, curMmY, in calibKernel)
                            : ToDacLinear(curMmX, curMmY, fieldSizeMm);
                    }
                    else
                    {
                        (dacX, dacY) = ToDacShaped(curMmX, curMmY, hasLegacyCal, in calibKernel,
                            fieldSizeMm, ref shaperX, ref shaperY);
                    }
                    outPts.Add((dacX, dacY, holdCyclesBase, false, frameFloorSpanBase));
                    // Per-track cap of 20,000,000 body points, checked after every append so
                    // oversized geometry fails early.
                    if (outPts.Count > 20000000)
                        throw new V3PointBudgetExceededException(
                            string.Format(Tr.T("Laser_PointBudgetTrackFmt"), 20000000, outPts.Count));
                    pos += emitStepBase;
                    emitCount++;
                }
                residualMm = residualMm + dist - emitCount * emitStepBase;

                ResolveSourceVertexEmissionFlags(
                    track, sourcePoints, sourceAnchorIndices, sourceCornerIndices, segI, jitterOn,
                    out bool sourceCorner, out bool preserveGeometryVertex);
                // The last segment and kept vertices get a point at the exact end. Its hold is the
                // travel time of the leftover distance: 0.005 mm at 1000 mm/s → 240 cycles, raised
                // to the frame floor. The residual then resets, so the grid restarts at the
                // vertex.
                if (isLast || preserveGeometryVertex)
                {
                    uint holdE = (uint)(residualMm / segSpeed * 48_000_000);
                    bool localFixed = holdE <= frameHold;
                    if (localFixed)
                        holdE = frameHold;
                    ushort ex, ey;
                    if (!noiseShape)
                    {
                        (ex, ey) = hasLegacyCal
                            ? ToDacCal(b.X, b.Y, in calibKernel)
                            : ToDacLinear(b.X, b.Y, fieldSizeMm);
                    }
                    else
                    {
                        (ex, ey) = ToDacShaped(b.X, b.Y, hasLegacyCal, in calibKernel,
                            fieldSizeMm, ref shaperX, ref shaperY);
                    }
                    outPts.Add((ex, ey, holdE, sourceCorner,
                        localFixed ? checked((byte)frameSpan) : (byte)0));
                    residualMm = 0d;
                }
            }

            // A single-point track has no segments, so it becomes one point with a fixed 500-cycle
            // hold. That point is not frame-timed and bypasses noise shaping.
            if (outPts.Count == 0 && sourcePoints.Count == 1)
            {
                var (px, py) = hasLegacyCal
                    ? ToDacCal(sourcePoints[0].X, sourcePoints[0].Y, in calibKernel)
                    : ToDacLinear(sourcePoints[0].X, sourcePoints[0].Y, fieldSizeMm);
                outPts.Add((px, py, FrameFloorCycles, false, 0));
            }

            return new PrecomputedTrackBody(outPts);
        }

        /// <summary>
        /// Densifies the source into sub-segments no longer than one frame of travel. It caps each
        /// interior speed by curvature and stops at delay corners. A forward and backward
        /// acceleration sweep then gives speed limits, and integrating those gives cumulative
        /// arrival times. Both the turn-compensated estimate and BuildAccelerationLimitedTrackBody
        /// rely on the result.
        /// </summary>
        private static AccelerationLimitedMotionPlan BuildAccelerationLimitedMotionPlan(
            LaserTrack track,
            IReadOnlyList<Pnt> sourcePoints,
            HashSet<int>? sourceAnchorIndices,
            HashSet<int>? sourceCornerIndices,
            double cruiseSpeedMmPerS)
        {
            // The response percent is divided by 100 (the value of WarmupSmallMarkMaxLenMm) and
            // clamped to 0.25–4. So 100 % gives the base accelerations, 200 % doubles them, and 10
            // % is raised to 0.25. A non-finite percent counts as 100.
            double responsePercent = track.HighSpeedTurnResponsePercent;
            if (!double.IsFinite(responsePercent))
                responsePercent = WarmupSmallMarkMaxLenMm;
            double sharedResponseScale = Math.Clamp(
                responsePercent / WarmupSmallMarkMaxLenMm, 0.25, 4.0);
            double tangentialAccelerationMmPerS2 =
                GalvoTangentialAccelerationMmPerS2 * sharedResponseScale;
            double normalAccelerationMmPerS2 =
                MelviTomalAccelerationMmPerS2 * sharedResponseScale;
            // Sub-segment length is one frame of travel at cruise speed, at least 0.001 mm. At
            // 2000 mm/s that is ≈0.0208 mm, so a 1 mm segment gets 48 sub-samples.
            double maximumSegmentMm = Math.Max(
                MinStepMm, cruiseSpeedMmPerS * FrameFloorSec);
            var synthetic = new List<Pnt>(Math.Max(4, sourcePoints.Count * 2));
            var sourceIndices = new List<int>(Math.Max(4, sourcePoints.Count * 2));
            synthetic.Add(sourcePoints[0]);
            sourceIndices.Add(0);
            for (int source = 1; source < sourcePoints.Count; source++)
            {
                var a = sourcePoints[source - 1];
                var b = sourcePoints[source];
                double dist = Distance(a, b);
                if (dist < MotionEpsilon)
                    continue;
                // Every non-degenerate source segment gets at least two samples. Only the sample
                // at its end records the source index; interior samples record -1. The count is
                // checked against the 20,000,000 cap before any allocation.
                double subsamples = Math.Ceiling(dist / maximumSegmentMm);
                if (!double.IsFinite(subsamples) || subsamples > 20000000 ||
                    synthetic.Count + Math.Max(2.0, subsamples) > 20000000)
                    throw new V3PointBudgetExceededException(
                        string.Format(Tr.T("Laser_PointBudgetTrackFmt"), 20000000, subsamples));
                int count = Math.Max(2, (int)subsamples);
                for (int sample = 1; sample <= count; sample++)
                {
                    double t = sample / (double)count;
                    synthetic.Add(new Pnt(a.X + (b.X - a.X) * t,
                        a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t));
                    sourceIndices.Add(sample == count ? source : -1);
                }
            }

            int n = synthetic.Count;
            var indicesArray = sourceIndices.ToArray();
            var speeds = new double[n];
            var backward = new double[n];
            var times = new double[n];
            var required = new bool[n];
            var corners = new bool[n];
            for (int i = 0; i < n; i++)
                speeds[i] = cruiseSpeedMmPerS;
            // The path starts and ends at rest.
            speeds[0] = 0.0;
            speeds[n - 1] = 0.0;

            // Curvature comes from the circle through three consecutive samples, 2|AB×BC| /
            // (|AB|·|BC|·|AC|) = 1/R. A radius of 1 mm with the base 8,000,000 mm/s² limit gives a
            // cap of sqrt(8e6) ≈ 2828 mm/s. Collinear or coincident samples keep cruise speed.
            for (int i = 1; i < n - 1; i++)
            {
                var a = synthetic[i - 1];
                var b = synthetic[i];
                var c = synthetic[i + 1];
                double abx = b.X - a.X, aby = b.Y - a.Y;
                double bcx = c.X - b.X, bcy = c.Y - b.Y;
                double acx = c.X - a.X, acy = c.Y - a.Y;
                double ab = Math.Sqrt(abx * abx + aby * aby);
                double bc = Math.Sqrt(bcx * bcx + bcy * bcy);
                double ac = Math.Sqrt(acx * acx + acy * acy);
                double denominator = ab * bc * ac;
                if (denominator <= MotionEpsilon)
                    continue;
                double curvature = 2.0 * Math.Abs(abx * bcy - aby * bcx) / denominator;
                if (curvature > MotionEpsilon && double.IsFinite(curvature))
                    speeds[i] = Math.Min(speeds[i],
                        Math.Sqrt(normalAccelerationMmPerS2 / curvature));
            }
            // Only sub-samples that end a source segment carry flags; -1 and the start index 0 are
            // skipped. Delay corners are forced to zero speed. Final and kept vertices become
            // required samples, which the track body emits exactly.
            for (int source = 1; source < n; source++)
            {
                int sourceIndex = indicesArray[source];
                if (sourceIndex <= 0) continue;
                ResolveSourceVertexEmissionFlags(
                    track, sourcePoints, sourceAnchorIndices, sourceCornerIndices,
                    sourceIndex, jittered: false,
                    out bool delayCorner, out bool preserveVertex);
                bool finalVertex = sourceIndex == sourcePoints.Count - 1;
                required[source] = finalVertex || preserveVertex;
                corners[source] = delayCorner;
                if (delayCorner)
                    speeds[source] = 0.0;
            }
            // Two rounds of a forward sweep (acceleration from rest) and a backward sweep
            // (deceleration to rest) over the same array. Each uses v = sqrt(v_prev² + 2·a·Δs) and
            // never rises above the curvature and corner limits. For example, from rest over 0.01
            // mm at 12,000,000 mm/s²: sqrt(240,000) ≈ 490 mm/s.
            Array.Copy(speeds, backward, n);
            for (int pass = 0; pass < 2; pass++)
            {
                backward[0] = 0.0;
                for (int i = 1; i < n; i++)
                {
                    double distance = Distance(synthetic[i - 1], synthetic[i]);
                    double speed = Math.Sqrt(backward[i - 1] * backward[i - 1] +
                        2.0 * tangentialAccelerationMmPerS2 * distance);
                    backward[i] = Math.Min(speeds[i], speed);
                }
                backward[n - 1] = 0.0;
                for (int i = n - 2; i >= 0; i--)
                {
                    double distance = Distance(synthetic[i], synthetic[i + 1]);
                    double speed = Math.Sqrt(backward[i + 1] * backward[i + 1] +
                        2.0 * tangentialAccelerationMmPerS2 * distance);
                    backward[i] = Math.Min(backward[i], speed);
                }
            }

            // Constant acceleration over a sub-segment gives Δt = 2Δs / (v_start + v_end). When
            // both ends are zero, as between two stops, the step uses a triangular-profile peak of
            // min(cruise, sqrt(a·Δs)) instead, so time stays finite.
            for (int i = 1; i < n; i++)
            {
                double distance = Distance(synthetic[i - 1], synthetic[i]);
                double averageSpeed = backward[i - 1] + backward[i];
                if (!(averageSpeed > MotionEpsilon))
                {
                    double peak = Math.Min(cruiseSpeedMmPerS,
                        Math.Sqrt(tangentialAccelerationMmPerS2 * distance));
                    averageSpeed = Math.Max(MotionEpsilon, peak);
                }
                times[i] = times[i - 1] + 2.0 * distance / averageSpeed;
            }

            return new AccelerationLimitedMotionPlan(
                synthetic, indicesArray, backward, times, required, corners);
        }

        /// <summary>
        /// Samples the motion plan in time. It emits a point at every frame boundary and at every
        /// required vertex, each holding the time since the previous emission. Frame-short holds
        /// are merged in groups of up to frameSpan into one frame-timed point. The same per-track
        /// cap and noise shaping apply as in the distance-stepped builder.
        /// </summary>
        private static PrecomputedTrackBody BuildAccelerationLimitedTrackBody(
            LaserTrack track,
            IReadOnlyList<Pnt> sourcePoints,
            HashSet<int>? sourceAnchorIndices,
            HashSet<int>? sourceCornerIndices,
            double cruiseSpeedMmPerS,
            double fieldSizeMm,
            bool hasCalibration,
            int frameSpan,
            in TELVIBEX.Core.Laser.Calibration.TELVIBEXGalvoCalibrator.Compiled kernel)
        {
            var plan = BuildAccelerationLimitedMotionPlan(
                track, sourcePoints, sourceAnchorIndices, sourceCornerIndices,
                cruiseSpeedMmPerS);
            int n = plan.Points.Count;
            if (n < 2)
                return new PrecomputedTrackBody(
                    new List<(ushort, ushort, uint, bool, byte)>());
            double durationSeconds = plan.Times[n - 1];
            int requiredCornerCount = 0;
            for (int point = 1; point < n; point++)
                if (plan.Required[point]) requiredCornerCount++;
            // The publish estimate divides frames by the span and adds one per required vertex. It
            // is checked against the 20,000,000 cap before the list is allocated.
            frameSpan = Math.Max(1, frameSpan);
            double frameSec = FrameFloorSec;
            double estimatedFrames = Math.Ceiling(durationSeconds / frameSec);
            double estimatedPublished = frameSpan == 1
                ? estimatedFrames + requiredCornerCount
                : Math.Ceiling(estimatedFrames / frameSpan) + requiredCornerCount;
            if (!double.IsFinite(estimatedFrames) ||
                !double.IsFinite(estimatedPublished) ||
                estimatedPublished > 20000000)
                throw new V3PointBudgetExceededException(
                    string.Format(Tr.T("Laser_PointBudgetTrackFmt"),
                        20000000, estimatedPublished));
            int initialCapacity = (int)Math.Min(20000000, estimatedPublished + 2);
            initialCapacity = Math.Max(4, initialCapacity);
            var output = new List<(ushort X, ushort Y, uint HoldCycles, bool IsCorner, byte FrameFloorSpan)>(initialCapacity);
            bool noiseShape = NoiseShapeGalvoQuant;
            var shaperX = default(AxisShaper);
            var shaperY = default(AxisShaper);
            // Cursor over required samples. Index 0 is the start, which the walk never emits, so
            // the search starts at 1.
            int nextRequiredPoint = 1;
            while (nextRequiredPoint < n && !plan.Required[nextRequiredPoint])
                nextRequiredPoint++;
            int segmentIndex = 1;
            double emittedSeconds = 0.0;
            double nextFrameSeconds = frameSec;
            byte pendingFrameFloorSpan = 0;
            ushort pendingX = 0, pendingY = 0; bool pendingCorner = false;

            void AppendOutput(ushort x, ushort y, uint rawHold, bool isCorner, byte frameFloorSpan)
            {
                output.Add((x, y, rawHold, isCorner, frameFloorSpan));
                if (output.Count > 20000000)
                    throw new V3PointBudgetExceededException(
                        string.Format(Tr.T("Laser_PointBudgetTrackFmt"), 20000000, output.Count));
            }

            // Writes the merged frame-floor run as one point at the last pending position, with a
            // hold of 500 × the run length and that run length as its span. The corner flag is set
            // if any merged sample was a corner.
            void FlushPendingFrameFloor()
            {
                if (pendingFrameFloorSpan == 0) return;
                AppendOutput(
                    pendingX, pendingY,
                    FrameFloorCycles * pendingFrameFloorSpan, pendingCorner,
                    pendingFrameFloorSpan);
                pendingFrameFloorSpan = 0;
                pendingCorner = false;
            }

            // Each step goes to the nearest of the next frame boundary, the next required sample
            // and the end. So required vertices are hit exactly, even between frame boundaries.
            while (emittedSeconds < durationSeconds - MotionEpsilon)
            {
                double nextRequiredSeconds = nextRequiredPoint < n
                    ? plan.Times[nextRequiredPoint]
                    : double.PositiveInfinity;
                double nextSeconds = Math.Min(durationSeconds,
                    Math.Min(nextFrameSeconds, nextRequiredSeconds));
                // A step of zero length, where events coincide with the current time, only
                // advances the cursors that are due. This prevents an infinite loop without
                // emitting anything.
                if (nextSeconds <= emittedSeconds + MotionEpsilon)
                {
                    if (nextRequiredPoint < n && nextRequiredSeconds <= emittedSeconds + MotionEpsilon)
                    {
                        nextRequiredPoint++;
                        while (nextRequiredPoint < n && !plan.Required[nextRequiredPoint])
                            nextRequiredPoint++;
                    }
                    if (nextFrameSeconds <= emittedSeconds + MotionEpsilon)
                        nextFrameSeconds += frameSec;
                    continue;
                }

                bool sample = nextRequiredPoint < n &&
                    Math.Abs(nextSeconds - nextRequiredSeconds) <= MotionEpsilon;
                Pnt mm;
                bool isCorner = false;
                if (sample)
                {
                    mm = plan.Points[nextRequiredPoint];
                    isCorner = plan.Corners[nextRequiredPoint];
                }
                else
                    mm = EvaluateAccelerationLimitedMotionPlan(plan, nextSeconds, ref segmentIndex);

                ushort dacX, dacY;
                if (!noiseShape)
                {
                    (dacX, dacY) = hasCalibration
                        ? ToDacCal(mm.X, mm.Y, in kernel)
                        : ToDacLinear(mm.X, mm.Y, fieldSizeMm);
                }
                else
                {
                    (dacX, dacY) = ToDacShaped(
                        mm.X, mm.Y, hasCalibration, in kernel, fieldSizeMm,
                        ref shaperX, ref shaperY);
                }
                double holdSeconds = nextSeconds - emittedSeconds;
                // Holds of 500 cycles or less count as frame floors and are queued. With frameSpan
                // 2, two such steps in a row become one point with a 1000-cycle hold and span 2. A
                // required sample flushes the queue at once so the vertex is not merged away.
                uint hold = SaturateUInt(holdSeconds * 48_000_000.0);
                bool frameFloor = hold <= FrameFloorCycles;
                if (frameFloor) hold = FrameFloorCycles;
                if (frameFloor)
                {
                    pendingFrameFloorSpan++;
                    pendingX = dacX;
                    pendingY = dacY;
                    pendingCorner |= isCorner;
                    if (sample || pendingFrameFloorSpan >= frameSpan)
                        FlushPendingFrameFloor();
                }
                else
                {
                    // A longer hold first flushes any queued frames, so output order follows time.
                    FlushPendingFrameFloor();
                    AppendOutput(dacX, dacY, hold, isCorner, 0);
                }
                emittedSeconds = nextSeconds;
                if (nextFrameSeconds <= nextSeconds + MotionEpsilon)
                    nextFrameSeconds += frameSec;
                if (sample)
                {
                    nextRequiredPoint++;
                    while (nextRequiredPoint < n && !plan.Required[nextRequiredPoint])
                        nextRequiredPoint++;
                }
            }
            FlushPendingFrameFloor();
            return new PrecomputedTrackBody(output);
        }

        /// <summary>
        /// Position at a time inside the plan. It interpolates along the sub-segment with constant
        /// acceleration: s = v0·t + ½·a·t², as a fraction of its length. Zero-length or
        /// zero-duration sub-segments return their end point.
        /// </summary>
        private static Pnt EvaluateAccelerationLimitedMotionPlan(
            AccelerationLimitedMotionPlan plan, double timeSec, ref int segmentIndex)
        {
            // The cursor only moves forward, so callers must ask for increasing times. The
            // track-body loop does so, which keeps the lookup linear over the whole walk.
            while (segmentIndex < plan.Times.Length - 1 &&
                   plan.Times[segmentIndex] < timeSec - MotionEpsilon)
                segmentIndex++;
            segmentIndex = Math.Clamp(
                segmentIndex, 1, plan.Times.Length - 1);

            int start = segmentIndex - 1;
            double t0 = plan.Times[start];
            double t1 = plan.Times[segmentIndex];
            double duration = t1 - t0;
            var a = plan.Points[start];
            var b = plan.Points[segmentIndex];
            double length = Distance(a, b);
            if (!(duration > MotionEpsilon) || !(length > MotionEpsilon))
                return b;

            double t = Math.Clamp(timeSec - t0, 0.0, duration);
            double speed0 = plan.Speeds[start];
            double acceleration = (plan.Speeds[segmentIndex] - speed0) / duration;
            double distance = (speed0 * t + 0.5 * acceleration * t * t);
            double alpha = Math.Clamp(distance / length, 0.0, 1.0);
            return new Pnt(
                a.X + (b.X - a.X) * alpha,
                a.Y + (b.Y - a.Y) * alpha,
                a.Z + (b.Z - a.Z) * alpha);
        }

        /// <summary>
        /// Decides whether a source vertex gets a corner delay and whether it must be emitted
        /// exactly. Delay corners are always kept. On a closed track whose seam turn angle can be
        /// found, the last vertex is judged as the seam instead of as an ordinary vertex. Jittered
        /// input yields false for both.
        /// </summary>
        private static void ResolveSourceVertexEmissionFlags(
            LaserTrack track,
            IReadOnlyList<Pnt> sourcePoints,
            HashSet<int>? sourceAnchorIndices,
            HashSet<int>? sourceCornerIndices,
            int sourceIndex,
            bool jittered,
            out bool isDelayCorner,
            out bool preserveGeometryVertex)
        {
            bool isClosedSeamVertex = sourceIndex == sourcePoints.Count - 1;
            bool isClosedSeam = !jittered && isClosedSeamVertex && track.IsClosed &&
                CornerDetection.TryGetClosedSeamTurnAngleRadians(sourcePoints, out _);
            isDelayCorner = !jittered && (isClosedSeam
                ? CornerDetection.IsClosedSeamCorner(sourceCornerIndices, sourcePoints, 45.0)
                : CornerDetection.IsCorner(sourceCornerIndices, sourcePoints, sourceIndex, 45.0));
            preserveGeometryVertex = !jittered && (isDelayCorner || (isClosedSeam
                ? CornerDetection.ShouldPreserveClosedSeam(sourceAnchorIndices, sourcePoints)
                : CornerDetection.ShouldPreserveGeometryVertex(
                    sourceAnchorIndices, sourcePoints, sourceIndex)));
        }

        /// <summary>
        /// Returns the track's points untouched unless there are consecutive duplicates (closer
        /// than 1e-12 mm) or a closed track that does not end on its start. Otherwise it builds a
        /// compact copy, adds the closing point and remaps the anchor and corner sets to compact
        /// indices.
        /// </summary>
        private static IReadOnlyList<Pnt>? PrepareNormalTrackSource(LaserTrack track,
            out HashSet<int>? anchorIndices, out HashSet<int>? cornerIndices)
        {
            anchorIndices = track?.AnchorIndices;
            cornerIndices = track?.CornerIndices;
            var original = track?.Points;
            if (original == null || original.Count == 0)
                return original;

            bool interiorDuplicates = false;
            for (int i = 1; i < original.Count; i++)
            {
                if (Distance(original[i - 1], original[i]) < MotionEpsilon)
                {
                    interiorDuplicates = true;
                    break;
                }
            }
            bool requiresClosure = track!.IsClosed && original.Count > 1 &&
                Distance(original[^1], original[0]) >= MotionEpsilon;
            if (!interiorDuplicates && !requiresClosure)
                return original;

            var compact = new List<Pnt>(original.Count + (requiresClosure ? 1 : 0));
            var remappedAnchors = anchorIndices != null ? new HashSet<int>() : null;
            var remappedCorners = cornerIndices != null ? new HashSet<int>() : null;
            int compactIndex = -1;
            for (int i = 0; i < original.Count; i++)
            {
                var pt = original[i];
                // A dropped duplicate maps onto the kept point before it. Points [A, A, B] with
                // anchors {1} become [A, B] with anchors {0}.
                if (compact.Count == 0 ||
                    Distance(compact[^1], pt) >= MotionEpsilon)
                {
                    compact.Add(pt);
                    compactIndex++;
                }
                if (compactIndex >= 0 && anchorIndices?.Contains(i) == true)
                    remappedAnchors?.Add(compactIndex);
                if (compactIndex >= 0 && cornerIndices?.Contains(i) == true)
                    remappedCorners?.Add(compactIndex);
            }
            // The closing point repeats the first point, so a closed path ends where it began; no
            // anchor or corner index is added for it.
            if (track.IsClosed && compact.Count > 1 &&
                Distance(compact[^1], compact[0]) >= MotionEpsilon)
                compact.Add(compact[0]);
            anchorIndices = remappedAnchors;
            cornerIndices = remappedCorners;
            return compact;
        }

        /// <summary>
        /// Uses the raw track indices, so the index must refer to an uncompacted point list.
        /// </summary>
        internal static bool IsGeometryAnchor(LaserTrack track, IReadOnlyList<Pnt> points, int index)
        {
            return track != null &&
                   CornerDetection.ShouldPreserveGeometryVertex(
                       track.AnchorIndices, points, index);
        }

        internal static bool IsDelayCorner(LaserTrack track, IReadOnlyList<Pnt> points, int index)
        {
            return track != null && CornerDetection.IsCorner(track.CornerIndices, points, index, 45.0);
        }

        /// <summary>
        /// Calibrated mapping. The result of the compiled calibrator is cast straight to ushort
        /// without noise shaping.
        /// </summary>
        private static (ushort X, ushort Y) ToDacCal(double xMm, double yMm,
            in TELVIBEX.Core.Laser.Calibration.TELVIBEXGalvoCalibrator.Compiled kernel)
        {
            var (dx, dy) = TELVIBEX.Core.Laser.Calibration.TELVIBEXGalvoCalibrator.Apply(xMm, yMm, in kernel);
            return ((ushort)dx, (ushort)dy);
        }

        private static (ushort X, ushort Y) ToDacLinear(double xMm, double yMm, double fieldSizeMm)
            => (ILaserProtocol.MmToDac(xMm, fieldSizeMm),
                ILaserProtocol.MmToDac(yMm, fieldSizeMm));

        /// <summary>
        /// Finds the continuous DAC value, calibrated through ApplyRaw or linear around centre
        /// 32768. Each axis shaper then rounds it with error carry. Linear example: x = field/2
        /// gives 32768 + 32767.5 = 65535.5, which rounds to 65536 and is clamped to 65535.
        /// </summary>
        private static (ushort X, ushort Y) ToDacShaped(
            double xMm, double yMm, bool hasCal,
            in TELVIBEX.Core.Laser.Calibration.TELVIBEXGalvoCalibrator.Compiled kernel,
            double fieldSizeMm, ref AxisShaper sx, ref AxisShaper sy)
        {
            double contX, contY;
            if (hasCal)
            {
                var raw = TELVIBEX.Core.Laser.Calibration.TELVIBEXGalvoCalibrator.ApplyRaw(xMm, yMm, in kernel);
                contX = raw.Item1;
                contY = raw.Item2;
            }
            else
            {
                contX = DacCenterD + xMm * 65535.0 / fieldSizeMm;
                contY = DacCenterD + yMm * 65535.0 / fieldSizeMm;
            }
            return (sx.Next(contX), sy.Next(contY));
        }
        /// <summary>
        /// Convenience overload that drops the group end indices.
        /// </summary>
        public static List<ILaserProtocol.V3Point> ConvertGroups(
            List<TELVIBEXPenGroup> groups,
            double fieldSizeMm,
            V3SessionParams sessionParams,
            double defaultMarkStepMm = 0.01,
            double defaultJumpStepMm = 0.1)
            => ConvertGroups(
                groups, fieldSizeMm, sessionParams, out _,
                defaultMarkStepMm, defaultJumpStepMm);

        // ======= 二进制填充 =======
        public static List<ILaserProtocol.V3Point> ConvertGroups(
            List<TELVIBEXPenGroup> groups,
            double fieldSizeMm,
            V3SessionParams sessionParams,
            out int[] groupEndIndices,
            double defaultMarkStepMm = 0.01,
            double defaultJumpStepMm = 0.1,
            int initialCapacity = 0)
        {
            // Collects everything into a list. Group end indices come from the sink's OnGroupEnd
            // records, and ParallelConvert decides whether the parallel precompute is tried.
            var sink = new ListPointSink(initialCapacity);
            ConvertGroupsCore(groups, fieldSizeMm, sessionParams, sink,
                ParallelConvert, defaultMarkStepMm, defaultJumpStepMm);
            groupEndIndices = sink.GroupEndIndices;
            return sink.List;
        }

        /// <summary>
        /// Streaming producer: converts the groups with ConvertGroupsCore straight into the
        /// executor's channel (ChannelPointSink: point chunks, group boundaries, IO ops, End).
        /// Before each chunk it stops on cancel, safety stop or a published producer failure,
        /// waits out a pause, and asks for the chunk's safety time (that request may refuse the
        /// job). The session values given here override those of sessionParams; the field size
        /// falls back to the point-trace field size. markingFlowControl false leaves the safe
        /// refill boundaries out of the stream. The per-group registers, MOPA pulses, visible
        /// point base, trace path and modulation scale are the executor's and are not used here.
        /// With segments (segmented rotary) the groups are taken from them, segment by segment.
        /// </summary>
        internal static void ConvertStreaming(
            System.Collections.Concurrent.BlockingCollection<V3StreamMsg> channel,
            List<TELVIBEXPenGroup> groups,
            Func<bool> isCancelRequested,
            CancellationToken ct,
            Action<CancellationToken> waitWhilePaused,
            Func<int, int> requestSafetyMs,
            uint pwmPeriod,
            byte laserType,
            uint qPulseCycles,
            uint flags,
            uint[] groupPwmPeriods,
            uint[] groupQPulseCycles,
            System.Diagnostics.Stopwatch swStartLatency,
            V3StreamingProducerState producerState,
            V3FiberSessionConfig? fiberConfiguration,
            ushort[]? groupMopaPulseParameters,
            long groupVisiblePointBase = 0L,
            string? pointTracePath = null,
            double pointTraceFieldSizeMm = 0.0,
            int modAmplitudeScale = 0,
            bool markingFlowControl = true,
            Func<bool>? isSafetyStopRequested = null,
            V3SessionParams? sessionParams = null,
            double fieldSizeMm = 0.0,
            IReadOnlyList<SegmentedRotaryMarkSegment>? segments = null)
        {
            // V3SessionParams is a struct, so p is a local copy. The overrides below do not reach
            // the caller's value.
            var p = sessionParams ?? V3SessionParams.Default;
            p.PwmPeriod = pwmPeriod;
            p.LaserType = laserType;
            p.QPulseCycles = qPulseCycles;
            p.Flags = flags;
            p.FiberConfiguration = fiberConfiguration;
            // Field size falls back to the point-trace field size. If neither is positive,
            // conversion throws before anything is written to the channel.
            double field = fieldSizeMm > 0 ? fieldSizeMm : pointTraceFieldSizeMm;
            if (!(field > 0))
                throw new ArgumentOutOfRangeException(nameof(fieldSizeMm), "Streaming conversion needs the field size.");
            long t0 = swStartLatency?.ElapsedMilliseconds ?? 0;
            var sink = new ChannelPointSink(channel, ct);
            // The gate runs before each 1024-point chunk. A cancel, a stop request or a failure
            // published by the consumer aborts with OperationCanceledException. Otherwise it
            // blocks during a pause and then asks for the chunk's safety time, and that request
            // may itself throw to refuse the job.
            var gated = new StreamingGateSink(sink, markingFlowControl, () =>
            {
                ct.ThrowIfCancellationRequested();
                if (isCancelRequested?.Invoke() == true || isSafetyStopRequested?.Invoke() == true)
                    throw new OperationCanceledException("Streaming conversion stopped.");
                var failure = producerState?.ReadFailure();
                if (failure != null)
                    throw new OperationCanceledException("Streaming conversion stopped after a published failure.", failure);
                waitWhilePaused?.Invoke(ct);
                requestSafetyMs?.Invoke(StreamingGateSink.ChunkPoints * V3Protocol.BytesPerPoint);
            });
            if (segments == null)
            {
                ConvertGroupsCore(groups, field, p, gated, ParallelConvert);
            }
            else
            {
                // Segmented rotary: each segment is converted on its own (as its echo is) and
                // followed by its boundary, which carries the move after it. Group indices run on
                // across segments, in the order of the flattened groups.
                int groupOffset = 0;
                // Each segment's groups go through ConvertGroupsCore on their own, and all of them
                // share the gated sink, so the phase and the gating continue from one to the next.
                // Groups without tracks are dropped before conversion and are not counted in the
                // offset.
                for (int si = 0; si < segments.Count; si++)
                {
                    var seg = segments[si];
                    var segGroups = (seg?.Groups ?? new List<TELVIBEXPenGroup>())
                        .FindAll(g => g?.Tracks != null);
                    if (segGroups.Count > 0)
                        ConvertGroupsCore(segGroups, field, p, gated, ParallelConvert,
                            groupIndexOffset: groupOffset);
                    groupOffset += segGroups.Count;
                    // Every segment gets its boundary, even one with no groups, so the consumer
                    // sees one boundary per segment with its move and label.
                    sink.AddSegmentBoundary(si, seg?.MoveAfterDegrees ?? 0.0, seg?.Label);
                }
            }
            // Completing the sink marks the channel's end of data; it is reached only if
            // conversion did not throw.
            sink.Complete();
            if (swStartLatency != null)
                V3SessionExecutor.ExecutorLog($"[V3Stream] producer done: {sink.TotalCount} points, " +
                    $"{swStartLatency.ElapsedMilliseconds - t0} ms (at {swStartLatency.ElapsedMilliseconds} ms)");
        }

        /// <summary>
        /// Default safety time for a payload: 500 cycles (one frame floor at 48 MHz) per point
        /// it holds plus 500 ms, as the executor's drain estimate counts.
        /// </summary>
        internal static int ComputeDefaultSafetyMs(int byteCount)
        {
            // Default safety time: points × 500 / 48,000 ms, rounded up, plus 500 ms. For 1024
            // points: 1024 × 500 / 48,000 = 10.67 → 11 → 511 ms. Fewer bytes than one point still
            // count as one point.
            long pointCount = Math.Max(1, byteCount / Math.Max(1, V3Protocol.BytesPerPoint));
            return (int)Math.Min(int.MaxValue, Math.Ceiling(pointCount * (double)FrameFloorCycles / 48_000.0) + 500.0);
        }

        /// <summary>Runs the gate before every chunk of points that goes into the inner sink.</summary>
        private sealed class StreamingGateSink : IV3PointSink
        {
            /// <summary>
            /// Points per gated chunk. The safety request for a chunk covers this many points'
            /// bytes.
            /// </summary>
            internal const int ChunkPoints = 1024;
            private readonly IV3PointSink _inner;
            private readonly bool _safeRefillBoundaries;
            private readonly Action _gate;

            internal StreamingGateSink(IV3PointSink inner, bool safeRefillBoundaries, Action gate)
            {
                _inner = inner;
                _safeRefillBoundaries = safeRefillBoundaries;
                _gate = gate;
            }

            public int Count => _inner.Count;
            /// <summary>
            /// Passes the phase straight through, so ConvertGroupsCore reads and stores it on the
            /// inner sink.
            /// </summary>
            public double FrameFloorPhase { get => _inner.FrameFloorPhase; set => _inner.FrameFloorPhase = value; }

            public void Add(in ILaserProtocol.V3Point p)
            {
                // The gate runs before the point that makes the inner count a multiple of 1024:
                // the first point, then every 1024th. It counts on the inner sink's running total,
                // including points from earlier ConvertGroupsCore calls.
                if (_inner.Count % ChunkPoints == 0) _gate();
                _inner.Add(in p);
            }

            public void OnGroupEnd(int groupIndex) => _inner.OnGroupEnd(groupIndex);
            public void OnIoOp(in V3IoOp op) => _inner.OnIoOp(in op);

            public void OnSafeRefillBoundary(ushort x, ushort y)
            {
                // With marking flow control off, refill boundaries are dropped here instead of
                // being passed to the channel.
                if (_safeRefillBoundaries) _inner.OnSafeRefillBoundary(x, y);
            }
        }

        /// <summary>
        /// True when cheap point-work estimate exceeds threshold (streaming path).
        /// </summary>
        internal static bool EstimateExceedsStreamingThreshold(
            List<TELVIBEXPenGroup> groups,
            V3SessionParams sessionParams,
            int threshold,
            out int estimatedPointCount)
        {
            // Sums per-track estimates, but caps each addition at what is left before threshold +
            // 1, so huge tracks cannot overflow. Threshold 1000 with tracks of 600 and 600: the
            // second adds min(600, 401), the total reaches 1001 > 1000, and it returns true with a
            // count of 1001.
            long cap = (long)Math.Max(0, threshold) + 1L;
            long total = 0L;
            if (groups != null)
            {
                foreach (var group in groups)
                {
                    if (group?.Tracks == null) continue;
                    foreach (var track in group.Tracks)
                    {
                        var remaining = cap - total;
                        if (remaining <= 0L)
                        {
                            estimatedPointCount = (int)Math.Min(cap, int.MaxValue);
                            return true;
                        }
                        var trackWork = EstimateTrackPointWork(
                            track, group, sessionParams);
                        // Pre-check cap: stop the per-track sum from overflowing on pathological geometry.
                        total += Math.Min(Math.Max(0L, trackWork), remaining);
                        if (total > threshold)
                        {
                            estimatedPointCount = (int)Math.Min(cap, int.MaxValue);
                            return true;
                        }
                    }
                }
            }
            estimatedPointCount = (int)Math.Min(total, int.MaxValue);
            return false;
        }

        /// <summary>Append compiled points into the provided sink (List or stream spooler).</summary>
        internal static void ConvertGroupsCore(
            List<TELVIBEXPenGroup> groups,
            double fieldSizeMm,
            V3SessionParams sessionParams,
            IV3PointSink points,
            bool parallel,
            double defaultMarkStepMm = 0.01,
            double defaultJumpStepMm = 0.1,
            int? parallelProcessorCountOverride = null,
            int groupIndexOffset = 0)
        {
            // Parallel precompute for large normal-mark tracks (bit-identical to serial).
            List<(int gi, int ti, TELVIBEXPenGroup group, LaserTrack track)>? flatTasks = null;
            // Becomes false when a processor-count override is given; that override also keeps
            // workers off the process-wide semaphore.
            bool parallelUsedGlobalGate = true;
            const byte UvLaserType = 2;
            const byte YagLaserType = 4;

            // Output starts from the DAC centre. The first jump's travel time and jump delay are
            // measured from there.
            ushort lastX = 32768, lastY = 32768;
            bool firstTrackPass = true;
            // The phase continues from the sink, so frame holds keep their 499/500 alternation
            // across calls that share one sink, such as rotary segments.
            double frameFloorPhase = points.FrameFloorPhase;
            var legacyCal = sessionParams.Calibration;
            // The calibration is compiled once and passed by reference to every worker and
            // generator. With no calibration the default kernel is never read, because the DAC
            // mapping checks the calibration instead.
            var calibKernel = legacyCal == null ? default :
                TELVIBEX.Core.Laser.Calibration.TELVIBEXGalvoCalibrator.Compile(legacyCal);

            PrecomputedTrackBody[][]? bodyCache = null;
            bool useParallel = false;
            if (parallel && groups != null)
            {
                flatTasks = new List<(int, int, TELVIBEXPenGroup, LaserTrack)>();
                bodyCache = new PrecomputedTrackBody[groups.Count][];
                long estimatedWork = 0;

                for (int gi = 0; gi < groups.Count; gi++)
                {
                    var group = groups[gi];
                    if (group?.Tracks == null) continue;
                    // A slot for every track. Slots of non-normal tracks keep a default body with
                    // null Points, which the serial loop treats as not cached.
                    bodyCache[gi] = new PrecomputedTrackBody[group.Tracks.Count];
                    for (int ti = 0; ti < group.Tracks.Count; ti++)
                    {
                        var track = group.Tracks[ti];
                        if (!IsNormalInterpTrack(track, group, sessionParams))
                            continue;
                        flatTasks.Add((gi, ti, group, track));
                        // Adds the same estimate used for the streaming threshold, saturating at
                        // long.MaxValue.
                        long trackWork = EstimateNormalTrackBodyWork(
                            track, group, sessionParams);
                        estimatedWork = estimatedWork > long.MaxValue - trackWork
                            ? long.MaxValue
                            : estimatedWork + trackWork;
                    }
                }

                int processorCount = parallelProcessorCountOverride
                    ?? Environment.ProcessorCount;
                useParallel = ShouldUseParallelPrecompute(
                    requested: true,
                    processorCount: processorCount,
                    trackCount: flatTasks.Count,
                    estimatedPointWork: estimatedWork);

                if (useParallel)
                {
                    try
                    {
                        int parallelDegree = GetParallelPrecomputeDegree(processorCount);
                        parallelUsedGlobalGate = !parallelProcessorCountOverride.HasValue;
                        var parallelOptions = new ParallelOptions
                        {
                            MaxDegreeOfParallelism = parallelDegree
                        };
                        // Each worker writes only its own [group][track] slot. Bodies depend on
                        // nothing emitted earlier, so the cached result is the one the serial loop
                        // would build.
                        Parallel.For(0, flatTasks.Count, parallelOptions, taskIndex =>
                        {
                            var flat = flatTasks[taskIndex];
                            int gi = flat.gi;
                            int ti = flat.ti;
                            var group = flat.group;
                            var track = flat.track;
                            if (parallelUsedGlobalGate)
                                ParallelPrecomputeGate.Wait();
                            try
                            {
                                bodyCache[gi][ti] = BuildNormalTrackBody(
                                    track, group, sessionParams, fieldSizeMm, in calibKernel);
                            }
                            finally
                            {
                                if (parallelUsedGlobalGate)
                                    ParallelPrecomputeGate.Release();
                            }
                        });
                    }
                    catch (AggregateException ax)
                    {
                        // The first inner exception is rethrown unwrapped. A point-budget failure
                        // on a worker therefore reaches the caller as
                        // V3PointBudgetExceededException, the same as in serial conversion.
                        var flat = ax.Flatten();
                        throw flat.InnerExceptions.Count > 0
                            ? flat.InnerExceptions[0]
                            : ax;
                    }
                }
            }

            // Warmup emission is only allowed when the whole job is a small mark.
            bool warmupEligible = true;
            {
                // Only UV (2) and YAG (4) laser types have a warmup time. For other types
                // eligibility is never evaluated, but warmup is never emitted for them anyway.
                double warmupMs = sessionParams.LaserType switch
                {
                    UvLaserType => UvWarmupEmitMs,
                    YagLaserType => YagWarmupEmitMs,
                    _ => 0.0
                };
                if (warmupMs > 0
                    && (sessionParams.LaserType == UvLaserType
                        || sessionParams.LaserType == YagLaserType)
                    && groups != null)
                {
                    double totalLen = 0.0;
                    long totalPts = 0;
                    foreach (var g in groups)
                    {
                        if (g?.Tracks == null) continue;
                        foreach (var t in g.Tracks)
                        {
                            if (t == null) continue;
                            if (t.IsDelayOnly || t.IsInputWait || t.IsOutputWrite)
                                continue;
                            // Travel-only, delay, IO and empty tracks are excluded. Counts and
                            // lengths are multiplied by passes, and the scan stops at the first
                            // crossing of 100 mm or 5000 points.
                            if (t.MarkSpeed <= 0) continue; // travel-only excluded
                            var pts = t.Points; if (pts == null || pts.Count == 0) continue;
                            int passes = Math.Max(1, t.Passes);
                            totalPts += (long)pts.Count * passes;
                            double bb = 0.0;
                            for (int i = 1; i < pts.Count; i++)
                            {
                                double dx = pts[i].X - pts[i - 1].X;
                                double dy = pts[i].Y - pts[i - 1].Y;
                                bb += Math.Sqrt(dx * dx + dy * dy);
                            }
                            totalLen += bb * passes;
                            if (totalLen > WarmupSmallMarkMaxLenMm || totalPts > WarmupSmallMarkMaxPts)
                            { warmupEligible = false; break; }
                        }
                        if (!warmupEligible) break;
                    }
                }
            }

            int groupIndex = -1;
            foreach (var group in groups)
            {
                groupIndex++;
                if (group?.Tracks == null) continue;

                // Group power in percent goes through the optional mapping table and becomes the
                // byte sent with lit points.
                byte power = ApplyPowerLut(group.PowerPercent,
                                            sessionParams.PowerMappingLut);
                double speed = group.SpeedMmPerS > 0 ? group.SpeedMmPerS : 1000.0;
                double jumpSpeed = group.JumpSpeedMmPerS ?? 5000.0;
                double markStep = group.MarkStepMm ?? defaultMarkStepMm;
                // Jump-delay parameters: the distance factor is µs per mm (0 by default), the
                // minimum defaults to 0, the maximum to 30,000 µs, and a maximum distance of 0
                // means no distance cap.
                double jumpKFactor = group.JumpDistanceFactor ?? 0.0;
                double jumpMinUs = group.MinJumpDelayUs ?? 0.0;
                double jumpMaxUs = group.MaxJumpDelayUs ?? MaxJumpDelayUs;
                double jumpMaxMm = group.MaxJumpDistanceMm ?? 0.0;
                // Group laser-on delay and lag, when set, replace the per-track on delay and
                // supply the close compensation used to split the opening into a delay or an
                // advance.
                double? laserOnMaintenanceUs = group.LaserOnDelayUs is int maintenanceOnUs
                    ? maintenanceOnUs : default(double?);
                double? laserOffMaintenanceUs = group.LaserOnLagUs is int maintenanceOffUs
                    ? maintenanceOffUs : default(double?);
                int pulsesPerDot = Math.Max(1, group.PulsesPerDot ?? 1);

                int trackIndex = -1;
                foreach (var track in group.Tracks)
                {
                    trackIndex++;
                    if (track == null) continue;
                    // The total budget is checked before each track. AddPointWithSplit also checks
                    // before each point, so a long track can still fail partway through.
                    if (points.Count > MaxTotalPoints)
                        throw new V3PointBudgetExceededException(
                            string.Format(Tr.T("Laser_PointBudgetFmt"), MaxTotalPoints, points.Count));

                    if (track.IsInputWait || track.IsOutputWrite)
                    {
                        // IO waits and writes go to the sink as operations, not points, and do not
                        // move the position.
                        points.OnIoOp(V3IoOp.FromTrack(track));
                        continue;
                    }

                    // Delay-only track: dark hold at the current position;
                    // long waits are split inside AddPointWithSplit.
                    if (track.IsDelayOnly)
                    {
                        // A dark hold at the current position; delays over 65,535 cycles become
                        // several tiles.
                        uint delayCycles = TELVIBEX.Core.Laser.Usb.ILaserProtocol
                            .MsToCycles(track.DelayMs);
                        AddPointWithSplit(points, lastX, lastY,
                            delayCycles, laserEn: false, power: 0);
                        continue;
                    }

                    var pts = track.Points;
                    if (pts == null || pts.Count == 0) continue;

                    bool vectorPointMode = ResolveVectorPointMode(track, group, sessionParams);
                    bool dotMode     = track.IsDotMode;

                    // ====== Values frozen for the track's lifetime ======
                    double jumpBase = group.JumpBaseUs ?? track.JumpDelay;
                    // The group's on-delay override wins over the track's on delay.
                    double laserOnDly = laserOnMaintenanceUs ?? (track.LaserOnDelay);
                    // The sign of LaserOffDelay picks the behaviour: +50 µs gives a 50 µs lit
                    // dwell after the body, −50 µs closes the beam 50 µs before the body ends.
                    // Non-finite means 0. Dot and vector-point generators get the signed value as
                    // their close delay.
                    double laserOffAdvance = double.IsFinite(track.LaserOffDelay)
                        ? track.LaserOffDelay
                        : 0.0;
                    // A positive laser-off delay is a beam-on dwell at the end;
                    // a negative one closes the beam early.
                    double laserOffDwell = laserOffAdvance > 0.0 ? laserOffAdvance : 0.0;
                    double closeDelay = laserOffAdvance < 0.0 ? -laserOffAdvance : 0.0;
                    // Corner (poly) delay uses the magnitude, so −30 and +30 both add 30 µs at
                    // corners.
                    double markPolyDelay = DelayMagnitudeUs(track.PolyDelay);
                    double markEndDelay = Math.Max(0.0, track.MarkDelay);
                    double laserOffApply = laserOffMaintenanceUs ?? 0.0;
                    int effPasses    = Math.Max(1, track.Passes);
                    bool trackMarkSegment = track.MarkSpeed > 0;
                    // The first raw track point is the jump target for the pre-scan and body
                    // jumps. The compacted body starts at the same position.
                    var snapPtsParent = pts[0];
                    for (int pass = 0; pass < effPasses; pass++)
                    {
                        // Before each marking pass, the sink is told the current DAC position is a
                        // point where the stream may be refilled.
                        if (trackMarkSegment)
                            points.OnSafeRefillBoundary(lastX, lastY);
                        // Stage power ramp: increment per pass and clamp.
                        byte outerPower = power;
                        // The ramp needs more than one pass and a non-zero increment. Start 20 %,
                        // increment 10 %, group 50 %: passes 0–4 get 20, 30, 40, 50 and 50 %,
                        // because the value is clamped between 0 and the group power.
                        if (sessionParams.EnablePowerRamp && effPasses > 1
                            && Math.Abs(sessionParams.PowerIncrementPercent) > 1e-9)
                        {
                            double pAdj = sessionParams.StartPowerPercent
                                          + pass * sessionParams.PowerIncrementPercent;
                            if (pAdj < 0) pAdj = 0;
                            if (pAdj > group.PowerPercent) pAdj = group.PowerPercent;
                            outerPower = ApplyPowerLut(pAdj, sessionParams.PowerMappingLut);
                        }

                        // ---- Pre-scan MO delay ----
                        if (firstTrackPass && sessionParams.MoDelayUs > 0)
                        {
                            // The MO prologue runs once per job, before the first pass of the
                            // first track that has points. It jumps dark to that track's first
                            // point, then holds dark for the MO delay.
                            var fm = snapPtsParent;
                            var (fdx, fdy) = ConvertMmToDac(fm.X, fm.Y, fieldSizeMm, legacyCal, in calibKernel);
                            double dist = DacToMmDistance(lastX, lastY, fdx, fdy, fieldSizeMm);
                            double actualJumpDelay = ComputeJumpDelay(
                                jumpBase, jumpKFactor, dist, jumpMinUs, jumpMaxUs, jumpMaxMm);
                            uint travelPreCy = TravelCycles(dist, jumpSpeed);
                            // Jump hold: 480 cycles (10 µs at 48 MHz), plus travel time at jump
                            // speed, plus the distance-based jump delay.
                            uint jumpPreTotal = 480u + travelPreCy
                                + ILaserProtocol.UsToCycles(actualJumpDelay);
                            AddPointWithSplit(points, fdx, fdy, jumpPreTotal, false, 0);
                            lastX = fdx; lastY = fdy;
                            uint moCycles = ILaserProtocol.UsToCycles(sessionParams.MoDelayUs);
                            AddPointWithSplit(points, lastX, lastY, moCycles, false, 0);
                        }

                        // ---- First pulse suppression ----
                        if (firstTrackPass && trackMarkSegment
                            && sessionParams.FirstPulseSuppressionUs > 0)
                        {
                            // Suppression also runs only on the first pass of the job, and only
                            // for a marking track. It is a dark hold first. UV and YAG follow it
                            // with three short lit pulses separated by two dark gaps, then a dark
                            // guard.
                            uint firstPulseCycles = ILaserProtocol.UsToCycles(
                                sessionParams.FirstPulseSuppressionUs);
                            AddPointWithSplit(points, lastX, lastY,
                                firstPulseCycles, laserEn: false, power: 0);
                            if (sessionParams.LaserType == UvLaserType
                                || sessionParams.LaserType == YagLaserType)
                            {
                                // Pulse power is the mapped value of 4 %, but never below the byte
                                // 5.
                                byte stroke = (byte)Math.Max(5,
                                    (int)ApplyPowerLut(4.0, sessionParams.PowerMappingLut));
                                // Each pulse and gap lasts one PWM period, clamped to 1..65,535
                                // cycles so it fits a single point.
                                ushort amHalfPeriod = (ushort)Math.Max(1u,
                                    Math.Min(sessionParams.PwmPeriod, 65535u));

                                for (int pulse = 0; pulse < 3; pulse++)
                                {
                                    AddPointWithSplit(points, lastX, lastY,
                                        amHalfPeriod, laserEn: true, stroke);
                                    if (pulse < 2)
                                        AddPointWithSplit(points, lastX, lastY,
                                            amHalfPeriod, laserEn: false, 0);
                                }
                                AppendDarkGuard(points, lastX, lastY);
                            }
                        }

                        // ---- UV/YAG warmup for small marks ----
                        bool vUvRepeat = sessionParams.LaserType == UvLaserType;
                        bool vYagRepeat = sessionParams.LaserType == YagLaserType;
                        // Warmup is emitted once per job on the first marking pass. It needs a UV
                        // or YAG laser, an eligible small job and a positive emit time, and is a
                        // lit hold at the mapped warmup power (at least byte 1), followed by a
                        // dark guard.
                        double warmupEmitMs = vUvRepeat ? UvWarmupEmitMs : YagWarmupEmitMs;
                        double warmupPowerPct = vUvRepeat ? UvWarmupPowerPercent : YagWarmupPowerPercent;
                        if (firstTrackPass && trackMarkSegment && (vUvRepeat || vYagRepeat)
                            && warmupEligible && warmupEmitMs > 0)
                        {
                            byte warmupPower = (byte)Math.Max(1,
                                (int)ApplyPowerLut(warmupPowerPct, sessionParams.PowerMappingLut));
                            // Milliseconds times 1000 gives microseconds for the cycle conversion,
                            // e.g. 5 ms → 240,000 cycles, emitted as four tiles.
                            uint warmupCycles = ILaserProtocol.UsToCycles(warmupEmitMs * 1000.0);
                            AddPointWithSplit(points, lastX, lastY, warmupCycles, laserEn: true, warmupPower);
                            AppendDarkGuard(points, lastX, lastY);
                        }

                        // The on delay minus the close compensation becomes either a dark delay at
                        // the start of the laser window or a lit advance before motion. On 200 µs
                        // with 50 µs applied gives a 150 µs delay; on 50 µs with 200 µs applied
                        // gives a 150 µs advance.
                        double laserOpenDelay = laserOnDly - laserOffApply;
                        if (laserOpenDelay < 0) laserOpenDelay = 0;
                        double laserOpenAdvance = laserOffApply - laserOnDly;
                        if (laserOpenAdvance < 0) laserOpenAdvance = 0;

                        // ---- Dot mode ----
                        if (dotMode)
                        {
                            // Dot-mode timing uses the group point time, or the session point time
                            // when the group has none; zero or less falls back to the track's dot
                            // duration.
                            double pointTimeMs = group.PointTimeMs ?? sessionParams.PointTimeMs;
                            GenerateDotModePoints(
                                points, track, fieldSizeMm, sessionParams,
                                outerPower,
                                laserOpenDelay, laserOpenAdvance,
                                pointTimeMs,
                                laserOffAdvance,
                                markEndDelay,
                                jumpBase, jumpKFactor,
                                jumpMinUs, jumpMaxUs, jumpMaxMm,
                                jumpSpeed, in calibKernel,
                                ref lastX, ref lastY);
                            firstTrackPass = false;
                            continue;
                        }

                        // ---- Vector-point mode ----
                        if (vectorPointMode && trackMarkSegment)
                        {
                            // Vector-point pulse period comes from the group frequency clamped to
                            // the session PWM range; a non-positive frequency keeps the session
                            // period.
                            uint tilePeriod = FreqToClampedPeriod(
                                group.FrequencyHz, sessionParams.MinPwmKHz, sessionParams.MaxPwmKHz,
                                sessionParams.PwmPeriod);
                            double pointTimeMs = group.PointTimeMs ?? sessionParams.PointTimeMs;
                            GenerateVectorPointPoints(
                                points, track, fieldSizeMm, outerPower, pulsesPerDot,
                                tilePeriod,
                                jumpBase, laserOpenDelay, laserOpenAdvance,
                                laserOffAdvance, markEndDelay, jumpKFactor, jumpMinUs, jumpMaxUs, jumpMaxMm,
                                markStep, jumpSpeed,
                                pointTimeMs,
                                sessionParams, in calibKernel,
                                ref lastX, ref lastY);
                            firstTrackPass = false;
                            continue;
                        }

                        // ---- Normal vector body ----
                        // Parallel path uses cached body when available (identical sequence).
                        var preBody = useParallel
                                      && bodyCache is not null
                                      && groupIndex >= 0 && groupIndex < bodyCache.Length
                                      && bodyCache[groupIndex] != null
                                      && trackIndex >= 0 && trackIndex < bodyCache[groupIndex].Length
                                      && bodyCache[groupIndex][trackIndex].Points != null
                            ? bodyCache[groupIndex][trackIndex]
                            : BuildNormalTrackBody(
                                track, group, sessionParams, fieldSizeMm, in calibKernel);
                        var bodyPts = preBody.Points;
                        if (bodyPts == null || bodyPts.Count == 0)
                            continue;

                        // Total body duration, resolved on a copy of the phase cursor.
                        double phasePreview = frameFloorPhase;
                        // Total body time is computed first, on a copy of the phase, so the laser
                        // window can be placed. The real pass below then advances the real phase
                        // through exactly the same holds.
                        ulong totalBodyCycles = 0;
                        for (int bi = 0; bi < bodyPts.Count; bi++)
                        {
                            uint previewHold = bodyPts[bi].FrameFloorSpan > 0
                                ? ResolveFrameFloorHold(ref phasePreview, bodyPts[bi].FrameFloorSpan)
                                : bodyPts[bi].HoldCycles;
                            totalBodyCycles += previewHold;
                        }
                        // Laser window within the body's cycle timeline. Body 10,000 cycles, open
                        // delay 100 µs (4800 cycles) and close lead 20 µs (960 cycles) give lit
                        // time from 4800 to 9040. Both ends are clamped to the body length.
                        ulong oyStartCy = Math.Min(totalBodyCycles,
                            (ulong)UsToCyclesNonNegative(laserOpenDelay));
                        ulong closeLeadCy = Math.Min(totalBodyCycles,
                            (ulong)UsToCyclesNonNegative(closeDelay));
                        ulong oyEndCy = totalBodyCycles - closeLeadCy;

                        // Every pass first jumps to the track start, with the same 480 + travel +
                        // jump-delay hold as other jumps; a later pass starting where it ended has
                        // zero travel.
                        var sp = snapPtsParent;
                        var (mX, mY) = ConvertMmToDac(
                            sp.X, sp.Y, fieldSizeMm, legacyCal, in calibKernel);
                        double mDist = DacToMmDistance(lastX, lastY, mX, mY, fieldSizeMm);
                        double mJumpDelay = ComputeJumpDelay(
                            jumpBase, jumpKFactor, mDist, jumpMinUs, jumpMaxUs, jumpMaxMm);
                        uint travelMo = TravelCycles(mDist, jumpSpeed);
                        uint crossMoHold = 480u + travelMo
                            + ILaserProtocol.UsToCycles(mJumpDelay);
                        AddPointWithSplit(points, mX, mY, crossMoHold, false, 0);
                        lastX = mX; lastY = mY;

                        // The open advance lights the beam at the start point before any motion,
                        // so marking begins before the mirrors move.
                        if (trackMarkSegment && laserOpenAdvance > 0)
                        {
                            AddPointWithSplit(points, mX, mY,
                                UsToCyclesNonNegative(laserOpenAdvance), true, outerPower);
                        }

                        ulong segStartOffsetCycles = 0;
                        for (int bi = 0; bi < bodyPts.Count; bi++)
                        {
                            var bp = bodyPts[bi];
                            ushort tX = bp.X, tY = bp.Y;
                            uint rawHold = bp.HoldCycles;
                            // Frame-timed body points take their hold from the phase accumulator;
                            // others use their precomputed travel time.
                            if (bp.FrameFloorSpan > 0)
                                rawHold = ResolveFrameFloorHold(ref frameFloorPhase, bp.FrameFloorSpan);
                            ulong segEndCycles = segStartOffsetCycles + rawHold;
                            bool isLastBp = bi == bodyPts.Count - 1;
                            uint trailingDwell = 0;
                            bool trailingDwellLaserOn = false;
                            // A positive laser-off delay becomes a dwell at the last body point.
                            // It is lit only if the laser window is non-empty.
                            if (trackMarkSegment && isLastBp && laserOffDwell > 0)
                            {
                                trailingDwell = UsToCyclesNonNegative(laserOffDwell);
                                trailingDwellLaserOn = oyStartCy < oyEndCy &&
                                                       oyStartCy < totalBodyCycles;
                            }

                            // Corners add the poly delay to any dwell at that point. The dwell is
                            // lit if the corner's end time falls inside the window, or if it is
                            // the last point and the window runs to the end.
                            if (trackMarkSegment && bp.IsCorner && markPolyDelay > 0)
                            {
                                trailingDwell = SaturatingAdd(trailingDwell,
                                    UsToCyclesNonNegative(markPolyDelay));
                                bool cornerInsideLaserWindow = segEndCycles >= oyStartCy &&
                                    (segEndCycles < oyEndCy || (isLastBp && oyEndCy == totalBodyCycles));
                                trailingDwellLaserOn |= cornerInsideLaserWindow;
                            }

                            EmitMovementWithLaserWindow(
                                points, startX: lastX, startY: lastY,
                                endX: tX, endY: tY,
                                movementCycles: rawHold, segmentStartCycles: segStartOffsetCycles,
                                laserOnStartCycles: trackMarkSegment ? oyStartCy : 0,
                                laserOnEndCycles: trackMarkSegment ? oyEndCy : 0,
                                power: outerPower,
                                trailingDwellCycles: trailingDwell, trailingDwellLaserOn: trailingDwellLaserOn);
                            // When the window closes exactly at this point's end and the body
                            // continues, a dark guard is appended. That gives the beam a full
                            // frame off before the next movement.
                            if (trackMarkSegment && oyEndCy == segEndCycles && oyEndCy < totalBodyCycles)
                                AppendDarkGuard(points, tX, tY);

                            segStartOffsetCycles = segEndCycles;
                            lastX = tX; lastY = tY;
                        }

                        // Every body pass ends with a dark hold of at least 500 cycles, longer if
                        // the mark delay asks for more.
                        AppendMarkEndDelay(points, lastX, lastY, markEndDelay);
                        firstTrackPass = false;
                    }
                }
                // Group end indices are offset for segmented rotary jobs. The checked sum throws
                // on int overflow instead of wrapping.
                points.OnGroupEnd(checked(groupIndex + groupIndexOffset));
            }
            // The phase is stored back so the next call on this sink continues where this one
            // ended.
            points.FrameFloorPhase = frameFloorPhase;
        }

        /// <summary>
        /// Vector-point mode marks the path as evenly spaced dots. Each dot is a dark jump with its
        /// travel and jump delay, a lit hold, and a dark guard between dots. The first point takes
        /// the open delay inside its jump hold and an optional lit open advance. A negative close
        /// delay shortens the final lit hold, and a positive one adds a lit hold at the end.
        /// </summary>
        private static void GenerateVectorPointPoints(
            IV3PointSink points, LaserTrack track, double fieldSizeMm,
            byte power, int pulsesPerDot, uint pwmPeriod,
            double jumpDelayUs, double openDelayUs, double openAdvanceUs, double closeDelayUs, double markDelayUs,
            double jumpDistFactor,
            double minJumpDelayUs, double maxJumpDelayUs, double maxJumpDistMm,
            double stepMm, double jumpSpeedMmPerS,
            double pointTimeMs,
            V3SessionParams sessionParams,
            in TELVIBEX.Core.Laser.Calibration.TELVIBEXGalvoCalibrator.Compiled kernel,
            ref ushort lastX, ref ushort lastY)
        {
            // Beam-on time per point: override, else PWM period × pulses per dot (at least 480 cycles).
            uint halfPeriodClocks;
            // A positive point time is used directly: 0.05 ms → 2400 cycles. One that is too small
            // for a single cycle becomes 480.
            if (pointTimeMs > 0)
            {
                // Direct point time override from UI (ms → cycles at 48 MHz).
                halfPeriodClocks = SaturateUInt(pointTimeMs * 48_000.0);
                if (halfPeriodClocks == 0) halfPeriodClocks = 480u;
            }
            else
            {
                // Without a point time, the lit time is period × pulses per dot, e.g. 2400 × 3 →
                // 7200, but never below 480 cycles.
                halfPeriodClocks = Math.Max(480u,
                    SaturateUInt((double)pwmPeriod * (double)pulsesPerDot));
            }
            double fallbackJumpSpeed = jumpSpeedMmPerS > 0 ? jumpSpeedMmPerS : 5000.0;

            for (int i = 0; i < track.Points.Count; i++)
            {
                // The first point also covers single-point tracks. That lone point gets the
                // close-delay shortening and no guard.
                if (i == 0)
                {
                    // IDELAY + Jump
                    var p0 = track.Points[0];
                    var (dx, dy) = ConvertMmToDac(p0.X, p0.Y, fieldSizeMm, sessionParams.Calibration, in kernel);
                    double dist = DacToMmDistance(lastX, lastY, dx, dy, fieldSizeMm);
                    double actualJumpDelay = ComputeJumpDelay(
                        jumpDelayUs, jumpDistFactor, dist, minJumpDelayUs, maxJumpDelayUs, maxJumpDistMm);
                    uint travelCy = TravelCycles(dist, fallbackJumpSpeed);
                    uint jumpTotal = 480u + travelCy
                        + ILaserProtocol.UsToCycles(actualJumpDelay) + UsToCyclesNonNegative(openDelayUs);
                    AddPointWithSplit(points, dx, dy, jumpTotal, laserEn: false, power: 0);
                    if (openAdvanceUs > 0)
                        AddPointWithSplit(points, dx, dy, UsToCyclesNonNegative(openAdvanceUs),
                            laserEn: true, power: power);

                    // Initial point — mark state
                    uint initHold = track.Points.Count == 1
                        ? ApplyNegativeCloseDelay(halfPeriodClocks, closeDelayUs)
                        : halfPeriodClocks;
                    if (initHold > 0)
                        AddPointWithSplit(points, dx, dy, initHold, laserEn: true, power: power);
                    if (track.Points.Count > 1) AppendDarkGuard(points, dx, dy);
                    lastX = dx; lastY = dy;
                    continue;
                }

                // Intermediate points — linear interpolation
                var p1 = track.Points[i - 1]; var p2 = track.Points[i];
                double segDist = Distance(p1, p2);
                // Steps are at least 0.001 mm. A 1 mm segment with a 0.01 mm step gives 100 dots;
                // the last one lands on the segment end. A segment needing more than 500,000 steps
                // is cut into 500,000.
                double step = Math.Max(stepMm, MinStepMm);
                int segTotal = Math.Max(1, (int)Math.Ceiling(segDist / step));
                if (segTotal > MaxDotsPerSegment) segTotal = MaxDotsPerSegment;

                for (int k = 1; k <= segTotal; k++)
                {
                    double t = (double)k / segTotal;
                    double curMmX = p1.X + (p2.X - p1.X) * t;
                    double curMmY = p1.Y + (p2.Y - p1.Y) * t;
                    var (dacX, dacY) = ConvertMmToDac(curMmX, curMmY, fieldSizeMm, sessionParams.Calibration, in kernel);
                    // Each step's jump delay and travel are computed from the step distance, not
                    // the segment length, so short steps usually fall under the 0.02 mm no-delay
                    // threshold.
                    double distStep = segDist / segTotal;
                    double actualJumpDelay = ComputeJumpDelay(
                        jumpDelayUs, jumpDistFactor, distStep, minJumpDelayUs, maxJumpDelayUs, maxJumpDistMm);
                    uint travelStepCy = TravelCycles(distStep, fallbackJumpSpeed);
                    uint jumpH = 480u + travelStepCy
                        + ILaserProtocol.UsToCycles(actualJumpDelay);
                    AddPointWithSplit(points, dacX, dacY, jumpH, laserEn: false, power: 0);

                    // Only the very last dot of the track gets the negative close-delay shortening
                    // and has no dark guard after it.
                    bool isFinalContour = i == track.Points.Count - 1 && k == segTotal;
                    uint stepHold = isFinalContour
                        ? ApplyNegativeCloseDelay(halfPeriodClocks, closeDelayUs)
                        : halfPeriodClocks;
                    if (stepHold > 0)
                        AddPointWithSplit(points, dacX, dacY, stepHold, laserEn: true, power: power);
                    if (!isFinalContour) AppendDarkGuard(points, dacX, dacY);
                    lastX = dacX; lastY = dacY;
                }
            }

            // Positive close delay keeps the beam on at the last point.
            if (closeDelayUs > 0 && track.Points.Count > 0)
                AddPointWithSplit(points, lastX, lastY,
                    UsToCyclesNonNegative(closeDelayUs), laserEn: true, power: power);

            AppendMarkEndDelay(points, lastX, lastY, markDelayUs);
        }

        /// <summary>
        /// Dot mode marks each source point once. It emits a dark jump (with open delay and
        /// optional advance at the first point), then a lit hold at a power that may follow
        /// per-point grayscale, and a dark guard between dots. Close delay is handled on the last
        /// dot as in vector-point mode.
        /// </summary>
        private static void GenerateDotModePoints(
            IV3PointSink points, LaserTrack track, double fieldSizeMm,
            V3SessionParams sessionParams,
            byte power, double openDelayUs, double openAdvanceUs, double pointTimeMs,
            double closeDelayUs, double markDelayUs,
            double jumpDelayUs, double jumpDistFactor,
            double minJumpDelayUs, double maxJumpDelayUs, double maxJumpDistMm,
            double jumpSpeedMmPerS,
            in TELVIBEX.Core.Laser.Calibration.TELVIBEXGalvoCalibrator.Compiled kernel,
            ref ushort lastX, ref ushort lastY)
        {
            uint dotTimeCycles;
            if (pointTimeMs > 0)
            {
                // Direct point time override from UI (ms → cycles at 48 MHz).
                dotTimeCycles = SaturateUInt(pointTimeMs * 48_000.0);
                if (dotTimeCycles == 0) dotTimeCycles = 480u;
            }
            else
            {
                // Without a point time, the track's dot duration in ms is used; a zero result
                // becomes 480 cycles.
                dotTimeCycles = TELVIBEX.Core.Laser.Usb.ILaserProtocol.MsToCycles(track.DotDurationMs);
                if (dotTimeCycles == 0) dotTimeCycles = 480;
            }

            for (int i = 0; i < track.Points.Count; i++)
            {
                var pt = track.Points[i];
                var (dxV, dyV) = ConvertMmToDac(pt.X, pt.Y, fieldSizeMm, sessionParams.Calibration, in kernel);
                ushort dx = dxV, dy = dyV;

                // Only the first dot measures its jump from the current DAC position and adds the
                // open delay. Later jumps use millimetre distance between source points.
                if (i == 0)
                {
                    double fallbackJumpSpeed = jumpSpeedMmPerS > 0 ? jumpSpeedMmPerS : 5000.0;
                    double dist = DacToMmDistance(lastX, lastY, dx, dy, fieldSizeMm);
                    double actualJumpDelay = ComputeJumpDelay(
                        jumpDelayUs, jumpDistFactor, dist, minJumpDelayUs, maxJumpDelayUs, maxJumpDistMm);
                    uint travelCy = TravelCycles(dist, fallbackJumpSpeed);
                    uint jumpTotal = 480u + travelCy
                        + ILaserProtocol.UsToCycles(actualJumpDelay) + UsToCyclesNonNegative(openDelayUs);
                    AddPointWithSplit(points, dx, dy, jumpTotal, laserEn: false, power: 0);
                    if (openAdvanceUs > 0)
                        AddPointWithSplit(points, dx, dy, UsToCyclesNonNegative(openAdvanceUs),
                            laserEn: true, power: power);
                    lastX = dx; lastY = dy;
                }
                else
                {
                    // IDELAY (Jump, beam off)
                    double dist = Distance(track.Points[i - 1], pt);
                    double fallbackJumpSpeed = jumpSpeedMmPerS > 0 ? jumpSpeedMmPerS : 5000.0;
                    double actualJumpDelay = ComputeJumpDelay(
                        jumpDelayUs, jumpDistFactor, dist, minJumpDelayUs, maxJumpDelayUs, maxJumpDistMm);
                    uint travelCy = TravelCycles(dist, fallbackJumpSpeed);
                    uint iDelayTotal = 480u + travelCy
                        + TELVIBEX.Core.Laser.Usb.ILaserProtocol.UsToCycles(actualJumpDelay);
                    AddPointWithSplit(points, dx, dy, iDelayTotal, laserEn: false, power: 0);
                    lastX = dx; lastY = dy;
                }

                // Per-dot power from grayscale
                byte pAdj = power;
                // With a 256-entry table, power becomes table[gray] % of the base, capped at 255:
                // table value 50 with power 200 gives 100. Without one, gray scales linearly
                // darker: power 200 with gray 64 gives 200 × 191 / 255 = 149. Gray 255 gives 0.
                if (track.AdjustPowerByGray && track.PointGrayscales != null
                    && i < track.PointGrayscales.Count)
                {
                    byte gray = track.PointGrayscales[i];
                    // With a 256-entry table: table[gray] percent of power;
                    // otherwise power * (255 - gray) / 255.
                    if (track.GrayscalePowerTable != null && track.GrayscalePowerTable.Length == 256)
                        pAdj = (byte)Math.Min(255, track.GrayscalePowerTable[gray] * power / 100);
                    else
                        pAdj = (byte)(power * (255 - gray) / 255);
                }

                // LDELAY (Mark)
                bool lastDot = i == track.Points.Count - 1;
                // A negative close delay shortens the last dot's lit hold, and if the lead covers
                // the whole hold the lit point is skipped. A positive close delay adds a further
                // lit hold instead of a guard.
                uint markHold = lastDot
                    ? ApplyNegativeCloseDelay(dotTimeCycles, closeDelayUs)
                    : dotTimeCycles;
                if (markHold > 0)
                    AddPointWithSplit(points, dx, dy, markHold, laserEn: true, pAdj);

                if (lastDot && closeDelayUs > 0)
                    AddPointWithSplit(points, dx, dy,
                        UsToCyclesNonNegative(closeDelayUs), laserEn: true, pAdj);
                else if (!lastDot)
                    AppendDarkGuard(points, dx, dy);
            }

            AppendMarkEndDelay(points, lastX, lastY, markDelayUs);
        }

        /// <summary>
        /// Non-finite delays count as 0; the sign is dropped.
        /// </summary>
        private static double DelayMagnitudeUs(double valueUs)
        {
            return double.IsFinite(valueUs) ? Math.Abs(valueUs) : 0.0;
        }

        /// <summary>
        /// Removes the negative close delay from a lit hold: −5 µs is 240 cycles, so a 480-cycle
        /// hold becomes 240. A lead of at least the whole hold gives 0, which callers treat as
        /// "emit nothing". Zero or positive delays leave the hold unchanged.
        /// </summary>
        private static uint ApplyNegativeCloseDelay(uint holdCycles, double closeDelayUs)
        {
            if (closeDelayUs >= 0 || holdCycles == 0)
                return holdCycles;

            uint leadCycles = UsToCyclesNonNegative(-closeDelayUs);
            return leadCycles < holdCycles ? holdCycles - leadCycles : 0u;
        }

        /// <summary>
        /// Emits one body movement in up to three time slices: dark before the laser window, lit
        /// inside it, dark after it. Each slice ends at the DAC position interpolated by elapsed
        /// time. A movement of cycles 1000..1500 with the window opening at 1200 emits a dark slice
        /// of 200 cycles to 40 % of the way and a lit slice of 300 cycles to the end.
        /// </summary>
        private static void EmitMovementWithLaserWindow(
            IV3PointSink points, ushort startX, ushort startY, ushort endX, ushort endY,
            uint movementCycles, ulong segmentStartCycles,
            ulong laserOnStartCycles, ulong laserOnEndCycles,
            byte power, uint trailingDwellCycles, bool trailingDwellLaserOn)
        {
            // A zero-length movement emits only its trailing dwell, if it has one.
            if (movementCycles == 0)
            {
                if (trailingDwellCycles > 0)
                    AddPointWithSplit(points, endX, endY,
                        trailingDwellCycles, trailingDwellLaserOn,
                        trailingDwellLaserOn ? power : (byte)0);
                return;
            }

            ulong segmentEndCycles = segmentStartCycles + movementCycles;
            ulong cursorCycles = segmentStartCycles;
            bool dwellCombined = false;
            ushort cursorX = startX, cursorY = startY;

            void EmitSlice(ulong sliceEndCycles, bool laserOn)
            {
                if (sliceEndCycles <= cursorCycles)
                    return;
                uint sliceCycles = (uint)(sliceEndCycles - cursorCycles);
                // A trailing dwell whose laser state matches the final slice is added to that
                // slice's hold, saving a point. Otherwise it follows as its own point.
                if (sliceEndCycles == segmentEndCycles &&
                    trailingDwellCycles > 0 && laserOn == trailingDwellLaserOn)
                {
                    sliceCycles = SaturatingAdd(sliceCycles, trailingDwellCycles);
                    dwellCombined = true;
                }
                // The slice end is placed by time fraction and rounded to DAC counts. The segment
                // end uses the exact target so no rounding drift builds up between points.
                double alpha = (sliceEndCycles - segmentStartCycles) / (double)movementCycles;
                ushort sliceX = sliceEndCycles == segmentEndCycles ? endX
                    : (ushort)Math.Clamp(Math.Round(startX + (endX - startX) * alpha), 0.0, 65535.0);
                ushort sliceY = sliceEndCycles == segmentEndCycles ? endY
                    : (ushort)Math.Clamp(Math.Round(startY + (endY - startY) * alpha), 0.0, 65535.0);
                AddPointWithSplit(points, sliceX, sliceY, sliceCycles, laserOn,
                    laserOn ? power : (byte)0);
                cursorCycles = sliceEndCycles;
                cursorX = sliceX; cursorY = sliceY;
            }

            // Window bounds are clipped to this movement. An empty overlap means the whole
            // movement is dark.
            ulong laserStart = Math.Max(segmentStartCycles, laserOnStartCycles);
            ulong laserEnd = Math.Min(segmentEndCycles, laserOnEndCycles);
            if (laserStart >= laserEnd)
            {
                EmitSlice(segmentEndCycles, laserOn: false);
            }
            else
            {
                EmitSlice(laserStart, laserOn: false);
                EmitSlice(laserEnd, laserOn: true);
                // Dark guard when the laser window closes inside the segment.
                if (laserEnd < segmentEndCycles)
                    AppendDarkGuard(points, cursorX, cursorY);
                EmitSlice(segmentEndCycles, laserOn: false);
            }

            if (trailingDwellCycles > 0 && !dwellCombined)
                AddPointWithSplit(points, endX, endY,
                    trailingDwellCycles, trailingDwellLaserOn,
                    trailingDwellLaserOn ? power : (byte)0);
        }

        /// <summary>
        /// Mark-end delay: dark point held for the mark delay (at least one frame floor).
        /// </summary>
        private static void AppendMarkEndDelay(IV3PointSink points, ushort x, ushort y, double markDelayUs)
        {
            // Non-positive mark delays still give the minimum 500-cycle dark guard.
            uint cycles = markDelayUs > 0
                ? UsToCyclesNonNegative(markDelayUs)
                : 0u;
            AppendDarkGuard(points, x, y, cycles);
        }

        /// <summary>
        /// Dark hold of at least one 500-cycle frame floor; a longer requested
        /// hold extends it.
        /// </summary>
        private static void AppendDarkGuard(IV3PointSink points, ushort x, ushort y,
            uint requestedCycles = 0)
        {
            // Never shorter than the 500-cycle frame floor, even when a shorter hold is asked for.
            AddPointWithSplit(points, x, y,
                Math.Max(FrameFloorCycles, requestedCycles), laserEn: false, power: 0);
        }

        // ========== Outline Preview Generation ==========

        /// <summary>
        /// Generates a beam-off traversal of the outline for red-light preview.
        /// </summary>
        /// <summary>
        /// timeInterval (ms) &gt; 0 sets the sample step to the distance covered in that time at
        /// speedMmPerS; 0 keeps stepMm.
        /// </summary>
        public static List<ILaserProtocol.V3Point> GenerateRedLightOutline(
            IReadOnlyList<Pnt> outline, double fieldSizeMm,
            double speedMmPerS = 5000.0, double timeInterval = 0.0,
            TELVIBEXCalibrationParams? calibration = null, double stepMm = 0.1)
        {
            // Fewer than two points produce an empty list. The calibration is compiled here just
            // for this preview.
            var sink = new ListPointSink(0);
            if (outline == null || outline.Count < 2) return sink.List;
            // With a time interval, the step is the distance covered in that time: 5000 mm/s × 2
            // ms / 1000 = 10 mm.
            if (timeInterval > 0) stepMm = speedMmPerS * timeInterval / 1000.0;

            var compiled = calibration == null
                ? default : TELVIBEX.Core.Laser.Calibration.TELVIBEXGalvoCalibrator.Compile(calibration);

            // Step 1: hold at start point
            var p0 = outline[0];
            var (dx, dy) = ConvertMmToDac(p0.X, p0.Y, fieldSizeMm, calibration, in compiled);
            uint strikeHold = 5280u; // 110 µs at 48 MHz
            AddPointWithSplit(sink, dx, dy, strikeHold, laserEn: false, power: 0);

            // Step 2: path traversal (beam off, strict speed)
            for (int i = 1; i < outline.Count; i++)
            {
                var p1 = outline[i - 1]; var p2 = outline[i];
                double segDist = Distance(p1, p2);
                int segTotal = Math.Max(1, (int)Math.Ceiling(segDist / stepMm));

                for (int k = 1; k <= segTotal; k++)
                {
                    double t = (double)k / segTotal;
                    double curMmX = p1.X + (p2.X - p1.X) * t;
                    double curMmY = p1.Y + (p2.Y - p1.Y) * t;
                    var (cDacX, cDacY) = ConvertMmToDac(curMmX, curMmY, fieldSizeMm, calibration, in compiled);

                    double stepDist = segDist / segTotal;
                    // Step hold is that step's travel time at the preview speed, e.g. 0.1 mm at
                    // 5000 mm/s → 960 cycles. A result below one cycle becomes 1.
                    uint stepHold = (uint)(stepDist / speedMmPerS * 48_000_000);
                    if (stepHold == 0) stepHold = 1;
                    AddPointWithSplit(sink, cDacX, cDacY, stepHold, laserEn: false, power: 0);
                }
            }

            return sink.List;
        }

        /// <summary>
        /// Delay = base + factor × distance, with the distance capped by maxDistMm when that is
        /// positive, then clamped to [min, max] and to 30,000 µs. For example, base 100, factor 2
        /// µs/mm, a 10 mm jump and a 5 mm cap give 110 µs. Jumps under 0.02 mm give 0.
        /// </summary>
        internal static double ComputeJumpDelay(
            double baseDelayUs, double distFactorUsPerMm,
            double actualDistMm,
            double minDelayUs, double maxDelayUs, double maxDistMm)
        {
            if (actualDistMm < MinJumpDelayDistanceMm)
                return 0.0;
            double d = actualDistMm;
            if (maxDistMm > 0 && d > maxDistMm) d = maxDistMm;
            double result = baseDelayUs + distFactorUsPerMm * d;
            double lo = minDelayUs > 0 ? minDelayUs : 0.0;
            double hi = maxDelayUs > 0 ? maxDelayUs : MaxJumpDelayUs;
            // Reversed bounds are swapped. Then the upper bound is held to the global maximum and
            // the lower bound to the upper.
            if (lo > hi) (lo, hi) = (hi, lo);
            hi = Math.Min(hi, MaxJumpDelayUs);
            lo = Math.Min(lo, hi);
            if (result < lo) result = lo;
            if (result > hi) result = hi;
            return result;
        }

        /// <summary>
        /// Exposes the cap AddPointWithSplit uses: 20,000,000, or 200,000,000 when streaming.
        /// </summary>
        internal static int CurrentMaxTotalPoints => MaxTotalPoints;

        /// <summary>
        /// Shared preflight for jitter sampling: validates the parameters and
        /// returns the sample step, angular velocity and point capacity.
        /// </summary>
        internal static (double TargetStepMm, double AngularVelocity, int PointCapacity) BuildJitterSamplingPlan(
            double diameterMm, double spacingMm, double totalLengthMm,
            int maxPoints = MaxDotsPerTrack)
        {
            if (!double.IsFinite(diameterMm) || !(diameterMm > 0.0))
                throw new ArgumentOutOfRangeException(nameof(diameterMm),
                    "Jitter diameter must be finite and greater than zero.");
            if (!double.IsFinite(spacingMm) || !(spacingMm > 0.0))
                throw new ArgumentOutOfRangeException(nameof(spacingMm),
                    "Jitter spacing must be finite and greater than zero.");
            if (!double.IsFinite(totalLengthMm) || totalLengthMm < 0.0)
                throw new ArgumentOutOfRangeException(nameof(totalLengthMm),
                    "Jitter path length must be finite and non-negative.");
            if (maxPoints < 2)
                throw new ArgumentOutOfRangeException(nameof(maxPoints));

            // Sample step is spacing / 16, and one full circle is drawn per spacing length.
            // Spacing 0.16 mm over 10 mm gives a step of 0.01 mm and a capacity of 1000 + 2 =
            // 1002.
            double targetStepMm = spacingMm / 16.0;
            double angularVelocity = (2.0 * Math.PI) / spacingMm;
            if (!double.IsFinite(targetStepMm) || !(targetStepMm > 0.0) ||
                !double.IsFinite(angularVelocity) || !(angularVelocity > 0.0))
                throw new ArgumentOutOfRangeException(nameof(spacingMm),
                    "Jitter spacing is too small to produce a finite, advancing sample step.");

            // The two extra points are the unshifted start and end. Going over maxPoints throws
            // before anything is allocated.
            double sampleCount = Math.Ceiling(totalLengthMm / targetStepMm) + 2.0;
            if (!double.IsFinite(sampleCount) || sampleCount > maxPoints)
                throw new V3PointBudgetExceededException(
                    string.Format(Tr.T("Laser_PointBudgetTrackFmt"), maxPoints, sampleCount));

            int capacity = Math.Max(2, (int)sampleCount);
            return (targetStepMm, angularVelocity, capacity);
        }

        /// <summary>
        /// Appends a point, splitting holds beyond the 16-bit FPGA hold counter
        /// into several tiles.
        /// </summary>
        internal static void AddPointWithSplit(
            IV3PointSink points,
            ushort x, ushort y, uint holdCycles,
            bool laserEn, byte power)
        {
            // A zero hold is raised to one cycle, so every call adds at least one point.
            if (holdCycles == 0) holdCycles = 1;
            // Budget check before appending (a value equal to the cap is allowed).
            long tiles = ((long)holdCycles + MaxHold - 1L) / MaxHold;
            // The budget check counts the tiles the hold will take. Adding them may reach the cap
            // exactly but not go past it.
            if (points.Count > MaxTotalPoints - tiles)
                throw new V3PointBudgetExceededException(
                    string.Format(Tr.T("Laser_PointBudgetSimpleFmt"), MaxTotalPoints));
            // Splits into full tiles and a remainder, all at the same position and laser state:
            // 200,000 cycles → 65,535 × 3 + 3395.
            while (holdCycles > MaxHold)
            {
                points.Add(laserEn
                    ? ILaserProtocol.V3Point.Mark(x, y, (ushort)MaxHold, power, 0)
                    : ILaserProtocol.V3Point.Jump(x, y, (ushort)MaxHold, 0));
                holdCycles -= MaxHold;
            }

            points.Add(laserEn
                ? ILaserProtocol.V3Point.Mark(x, y, (ushort)holdCycles, power, 0)
                : ILaserProtocol.V3Point.Jump(x, y, (ushort)holdCycles, 0));
        }

        /// <summary>
        /// Period in 48 MHz cycles, from the frequency clamped to the kHz range. 20 kHz gives 2400
        /// cycles; with a 30 kHz minimum it is raised to 30,000 Hz and gives 1600. A non-positive
        /// minimum or maximum does not clamp.
        /// </summary>
        public static uint FreqToClampedPeriod(double freqHz,
                                               double minKHz, double maxKHz,
                                               uint fallbackPeriod)
        {
            if (!(freqHz > 0)) return fallbackPeriod;
            double lo = minKHz;
            double hi = maxKHz;
            if (lo > 0 && hi > 0 && lo > hi)
            {
                var tmp = lo;
                lo = hi;
                hi = tmp;
            }

            double f = freqHz;
            if (lo > 0 && f < lo * 1000.0) f = lo * 1000.0;
            if (hi > 0 && f > hi * 1000.0) f = hi * 1000.0;
            if (!(f > 0)) return fallbackPeriod;
            return (uint)(48_000_000.0 / f);
        }

        // ================= Utilities =================

        private static byte ApplyPowerLut(double powerPct, double[]? lut)
        {
            // Power is clamped to 0–100 % and, with a table of N ≥ 2 entries, read at position
            // p·(N−1)/100 with linear interpolation. With 11 entries, 35 % lands between entries 3
            // and 4 at t = 0.5, and 100 % uses the last entry. The result is clamped again before
            // conversion.
            double p = Math.Max(0.0, Math.Min(100.0, powerPct));
            if (lut == null || lut.Length < 2) return ILaserProtocol.PowerPctToDac(p);
            int N = lut.Length;
            double f = p * (N - 1) / 100.0;
            int i0 = (int)Math.Floor(f);
            if (i0 >= N - 1) i0 = N - 2;
            int i1 = i0 + 1;
            double t = f - i0;
            double interp = lut[i0] + (lut[i1] - lut[i0]) * t;
            interp = Math.Max(0.0, Math.Min(100.0, interp));
            return ILaserProtocol.PowerPctToDac(interp);
        }

        private static uint ClampHold(uint cycles)
        {
            if (cycles == 0) return 1;
            return Math.Min(cycles, MaxHold);
        }

        // Saturating double → uint cast: non-positive gives 0, overflow gives uint.MaxValue.
        private static uint SaturateUInt(double v)
        {
            if (v <= 0) return 0u;
            if (v >= 4294967295.0) return 4294967295u;
            return unchecked((uint)v);
        }

        /// <summary>
        /// Microseconds to 48 MHz cycles; NaN, zero and negative values give zero,
        /// overflow saturates.
        /// </summary>
        private static uint UsToCyclesNonNegative(double us)
        {
            if (double.IsNaN(us) || us <= 0.0) return 0u;
            return SaturateUInt(us * 48.0);
        }

        /// <summary>
        /// Non-wrapping uint32 accumulation for compensation/dwell cycles.
        /// </summary>
        private static uint SaturatingAdd(uint left, uint right)
        {
            // SaturatingAdd(uint.MaxValue − 1, 5) returns uint.MaxValue instead of wrapping to 3.
            return left <= uint.MaxValue - right ? left + right : uint.MaxValue;
        }

        /// <summary>
        /// Travel time in cycles: 10 mm at 5000 mm/s is 0.002 s → 96,000 cycles. A non-positive or
        /// NaN distance or speed gives 0, and the result is capped at 2,000,000,000.
        /// </summary>
        private static uint TravelCycles(double distMm, double speedMmPerS)
        {
            if (!(distMm > 0) || !(speedMmPerS > 0)) return 0u;
            double cy = distMm / speedMmPerS * 48_000_000.0;
            if (!(cy > 0)) return 0u;
            if (cy > 2e9) cy = 2e9;
            return unchecked((uint)cy);
        }

        private static int SpeedAwareSteps(
            double distMm, double speedMmPerS, double stepMm, double dMaxMm)
        {
            if (distMm <= 0 || speedMmPerS <= 0 || stepMm <= 0) return 1;
            int wantStep = Math.Max(1, (int)Math.Ceiling(distMm / stepMm));
            int maxStep  = (int)Math.Floor(
                distMm / speedMmPerS / FrameFloorSec);
            int stepCount = Math.Max(1, Math.Min(wantStep, maxStep));
            if (dMaxMm > 0)
            {
                int needSplit = Math.Max(1, (int)Math.Ceiling(distMm / dMaxMm));
                if (stepCount < needSplit) stepCount = needSplit;
            }
            return stepCount;
        }

        /// <summary>
        /// Planar distance. Z is ignored in every length, step and speed computed from it.
        /// </summary>
        private static double Distance(Pnt a, Pnt b)
        {
            double ddx = b.X - a.X;
            double ddy = b.Y - a.Y;
            return Math.Sqrt(ddx * ddx + ddy * ddy);
        }

        /// <summary>
        /// Converts a DAC displacement back to millimetres with the linear field scale. On a 100 mm
        /// field a 6554-count move is ≈10.0 mm, even when a calibration produced the codes.
        /// </summary>
        private static double DacToMmDistance(
            ushort x1, ushort y1, ushort x2, ushort y2, double fieldSizeMm)
        {
            double ddx = (x2 - x1) * fieldSizeMm / 65535.0;
            double ddy = (y2 - y1) * fieldSizeMm / 65535.0;
            return Math.Sqrt(ddx * ddx + ddy * ddy);
        }

        /// <summary>
        /// The calibration argument only chooses the branch; the mapping itself uses the kernel,
        /// which must be compiled from that same calibration.
        /// </summary>
        private static (ushort X, ushort Y) ConvertMmToDac(
            double xMm, double yMm, double fieldSizeMm, TELVIBEXCalibrationParams? calibration,
            in TELVIBEX.Core.Laser.Calibration.TELVIBEXGalvoCalibrator.Compiled kernel)
        {
            if (calibration != null)
            {
                var (dx, dy) = TELVIBEX.Core.Laser.Calibration.TELVIBEXGalvoCalibrator.Apply(xMm, yMm, in kernel);
                return ((ushort)dx, (ushort)dy);
            }

            return (
                ILaserProtocol.MmToDac(xMm, fieldSizeMm),
                ILaserProtocol.MmToDac(yMm, fieldSizeMm)
            );
        }



        // ================= Jitter (驱动 ApplyJitter) =================
        /// <summary>
        /// Resamples a flattened polyline at a spacing-derived fraction of its
        /// arc length and adds a circular jitter around the path.
        /// </summary>
        internal static List<Pnt> ApplyJitter(
            IReadOnlyList<Pnt> input, double diameterMm, double spacingMm)
        {
            // Replaces a polyline with evenly spaced samples along its arc length, each offset
            // around a circle of the given diameter. The centre moves forward along the path while
            // the offset rotates once per spacing. The exact first and last input points are kept
            // unshifted.
            if (input == null) throw new ArgumentNullException(nameof(input));
            int originalCount = input.Count;
            if (originalCount > MaxDotsPerTrack)
                throw new V3PointBudgetExceededException(string.Format(
                    Tr.T("Laser_PointBudgetTrackFmt"),
                    MaxDotsPerTrack, originalCount));

            // Validate parameters before allocation or tangent arithmetic.
            BuildJitterSamplingPlan(
                diameterMm, spacingMm, 0.0, MaxDotsPerTrack);
            // Inputs with fewer than two points cannot be resampled, so they are copied after a
            // finite-coordinate check.
            if (originalCount < 2)
            {
                var copy = new List<Pnt>(originalCount);
                for (int i = 0; i < originalCount; i++)
                {
                    var point = input[i];
                    if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) ||
                        !double.IsFinite(point.Z))
                        throw new ArgumentException(
                            "Jitter input points must contain only finite coordinates.",
                            nameof(input));
                    copy.Add(point);
                }
                return copy;
            }

            double totalLengthMm = 0.0;
            for (int i = 0; i < originalCount; i++)
            {
                var point = input[i];
                if (!double.IsFinite(point.X) ||
                    !double.IsFinite(point.Y) ||
                    !double.IsFinite(point.Z))
                    throw new ArgumentException(
                        "Jitter input points must contain only finite coordinates.",
                        nameof(input));
                if (i == 0)
                    continue;
                double segmentLength = Distance(input[i - 1], point);
                if (!double.IsFinite(segmentLength))
                    throw new ArgumentException(
                        "Jitter segment length must be finite.", nameof(input));
                // Degenerate segments count as zero length.
                if (segmentLength < 1e-9) continue;
                totalLengthMm += segmentLength;
                if (!double.IsFinite(totalLengthMm))
                    throw new ArgumentException(
                        "Jitter path length must be finite.", nameof(input));
            }

            // Parameters are validated a second time, now with the real path length, so the point
            // cap is enforced before sampling starts.
            var sampling = BuildJitterSamplingPlan(
                diameterMm, spacingMm, totalLengthMm, MaxDotsPerTrack);
            double amplitudeMm = diameterMm * 0.5;
            double targetStepMm = sampling.TargetStepMm;
            double omega = sampling.AngularVelocity;
            // Initial capacity is the planned count but at most 262,144. The list may grow past it
            // up to the 20,000,000 cap checked in AddChecked.
            int resultCapacity = Math.Max(
                4, Math.Min(Math.Max(originalCount, sampling.PointCapacity), 1 << 18));
            var result = new List<Pnt>(resultCapacity);

            void AddChecked(Pnt point)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) ||
                    !double.IsFinite(point.Z))
                    throw new InvalidOperationException(
                        "Jitter sampling produced a non-finite coordinate.");
                if (result.Count >= MaxDotsPerTrack)
                    throw new V3PointBudgetExceededException(string.Format(
                        Tr.T("Laser_PointBudgetTrackFmt"),
                        MaxDotsPerTrack, result.Count + 1L));
                result.Add(point);
            }

            // Guards against a step too small to change a large arc position, which would
            // otherwise loop forever.
            double AdvanceSample(double current)
            {
                double next = current + targetStepMm;
                if (!double.IsFinite(next) || !(next > current))
                    throw new InvalidOperationException(
                        "Jitter sample grid stopped advancing.");
                return next;
            }

            AddChecked(input[0]);

            // Fixed spacing / 16 sampling along the source arc length.
            double localDistance = 0.0;
            double nextSample = targetStepMm;
            // Relative tolerance, at least 1e-12, used to decide whether a sample lies before, on
            // or past a segment end.
            double tolerance = Math.Max(1e-12, targetStepMm * 1e-9);
            for (int segment = 1; segment < originalCount; segment++)
            {
                var a = input[segment - 1];
                var b = input[segment];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double segmentLength = Math.Sqrt(dx * dx + dy * dy);
                if (segmentLength < 1e-9) continue;

                // The original polyline segment supplies a constant tangent and
                // normal; interpolated Z preserves source depth.
                double tanX = dx / segmentLength;
                double tanY = dy / segmentLength;
                double norX = -tanY;
                double norY = tanX;

                double segmentEnd = localDistance + segmentLength;
                while (nextSample < segmentEnd - tolerance)
                {
                    double localOffset = nextSample - localDistance;
                    // Phase follows the total arc position, not the segment, so the circle
                    // continues smoothly across vertices.
                    double phase = nextSample * omega;
                    double harmonic = amplitudeMm * Math.Cos(phase);
                    double lateral = amplitudeMm * Math.Sin(phase);

                    // The cosine term moves the point along the tangent and the sine term across
                    // it. Together they trace a circle of radius diameter/2 around the moving
                    // centre. Z is interpolated along the segment.
                    double xMm = a.X + tanX * (localOffset + harmonic) + norX * lateral;
                    double yMm = a.Y + tanY * (localOffset + harmonic) + norY * lateral;
                    double zMm = a.Z + (b.Z - a.Z) * (localOffset / segmentLength);
                    AddChecked(new Pnt(xMm, yMm, zMm));
                    nextSample = AdvanceSample(nextSample);
                }

                // A sample that lands on an interior segment endpoint (within
                // tolerance) is emitted at that endpoint.
                if (segment < originalCount - 1 && Math.Abs(nextSample - segmentEnd) <= tolerance)
                {
                    double phase = nextSample * omega;
                    double harmonic = amplitudeMm * Math.Cos(phase);
                    double lateral = amplitudeMm * Math.Sin(phase);
                    AddChecked(new Pnt(
                        b.X + tanX * harmonic + norX * lateral,
                        b.Y + tanY * harmonic + norY * lateral,
                        b.Z));
                    nextSample = AdvanceSample(nextSample);
                }
                localDistance = segmentEnd;
            }

            // The last input point is added exactly, without offset, so the jittered path ends
            // where the source ends.
            AddChecked(input[originalCount - 1]);
            return result;
        }

        /// <summary>
        /// Session values shared by every track of a conversion. ConvertStreaming overrides the
        /// laser, PWM and flag fields on its own copy.
        /// </summary>
        public struct V3SessionParams
        {
            public uint PwmPeriod;
            public double MinPwmKHz;
            public double MaxPwmKHz;
            public uint QPulseCycles;
            public uint Flags;
            public byte LaserType;
            internal V3FiberSessionConfig? FiberConfiguration;
            public double MoDelayUs;
            public double FirstPulseSuppressionUs;
            public double[]? PowerMappingLut;
            public bool EnablePowerRamp;
            public double StartPowerPercent;
            public double PowerIncrementPercent;
            public double PointTimeMs;
            public bool JitterEnabled;
            public double JitterDiameterMm;
            public double JitterSpacingMm;
            public bool VectorPointMode;
            public bool TwoFrameDenseVectorMode;
            public TELVIBEXCalibrationParams? Calibration;
            /// <summary>Safe refill boundaries in the marking stream; null = the default (on).</summary>
            public bool? MarkingFlowControl;

            /// <summary>
            /// Defaults: 2400 cycles PWM period (what FreqToClampedPeriod gives for 20 kHz), no
            /// calibration, no power table, no MO delay or suppression, and dense and vector-point
            /// modes off. Jitter and the power ramp are left at their zero values.
            /// </summary>
            public static V3SessionParams Default => new V3SessionParams
            {
                PwmPeriod = 2400u,
                QPulseCycles = 0u,
                Flags = 16384u,
                LaserType = 0,
                FiberConfiguration = null,
                MoDelayUs = 0.0,
                FirstPulseSuppressionUs = 0.0,
                PowerMappingLut = null,
                VectorPointMode = false,
                TwoFrameDenseVectorMode = false,
                Calibration = null
            };
        }

        /// <summary>
        /// One pass of precomputed geometry. Points with a non-zero FrameFloorSpan get their hold
        /// from the phase accumulator when emitted, and their HoldCycles is not used then. A
        /// default instance has null Points, which marks an empty cache slot.
        /// </summary>
        private readonly struct PrecomputedTrackBody
        {
            public readonly List<(ushort X, ushort Y, uint HoldCycles, bool IsCorner, byte FrameFloorSpan)> Points;

            public PrecomputedTrackBody(List<(ushort X, ushort Y, uint HoldCycles, bool IsCorner, byte FrameFloorSpan)> pts)
            {
                Points = pts;
            }
        }

        /// <summary>
        /// Motion plan arrays are indexed by synthetic sample. SourceIndices is -1 for interior
        /// samples and the source index where a source segment ends. Speeds are the limited speeds
        /// after the acceleration sweeps, Times are cumulative arrival times in seconds, and
        /// Required and Corners flag vertices to emit exactly and to treat as delay corners.
        /// </summary>
        private sealed class AccelerationLimitedMotionPlan
        {
            public readonly List<Pnt> Points;
            public readonly int[] SourceIndices;
            public readonly double[] Speeds;
            public readonly double[] Times;
            public readonly bool[] Required;
            public readonly bool[] Corners;

            public AccelerationLimitedMotionPlan(List<Pnt> points, int[] sourceIndices,
                double[] speeds, double[] times, bool[] required, bool[] corners)
            {
                Points = points;
                SourceIndices = sourceIndices;
                Speeds = speeds;
                Times = times;
                Required = required;
                Corners = corners;
            }
        }

        /// <summary>
        /// Per-axis DAC quantizer that carries the rounding error forward while
        /// the axis is moving.
        /// </summary>
        private struct AxisShaper
        {
            /// <summary>
            /// Rounding error carried forward, the previous continuous input, and whether a
            /// previous input exists yet.
            /// </summary>
            private double _err;
            private double _prev;
            private bool _hasPrev;

            /// <summary>
            /// Rounds one continuous DAC value to a code. While the axis is moving, the previous
            /// rounding error is added first, so the average output follows the true path. 100.4 →
            /// 100 (error 0.4), then 110.4 + 0.4 = 110.8 → 111 (error −0.2). A still axis rounds
            /// plainly and clears the error.
            /// </summary>
            public ushort Next(double cont)
            {
                // A NaN input returns the centre code 32768 and clears the carried error.
                if (double.IsNaN(cont))
                {
                    _err = 0.0;
                    return 32768;
                }
                double rounded;
                if (_hasPrev && Math.Abs(cont - _prev) > MoveEps)
                {
                    double target = cont + _err;
                    rounded = Math.Round(target, MidpointRounding.AwayFromZero);
                    _err = target - rounded;
                }
                else
                {
                    rounded = Math.Round(cont, MidpointRounding.AwayFromZero);
                    _err = 0.0;
                }
                _prev = cont;
                _hasPrev = true;
                // Clamping happens after the error is taken, so an out-of-range value does not
                // feed its clipped part into the next sample.
                if (rounded < 0.0)
                    rounded = 0.0;
                else if (rounded > 65535.0)
                    rounded = 65535.0;
                return (ushort)rounded;
            }
        }
    }
}
