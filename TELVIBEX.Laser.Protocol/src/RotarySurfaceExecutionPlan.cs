/*
 * Turns surface marking work into a sequence of rotary motion and marking segments. The sequence
 * comes either from a ready-made legacy list or from stage templates that are expanded on demand.
 * For stage templates, the constructor works out the submission count and end angle first. It then
 * snapshots each group's stage and track control values and builds a short validation run plus one
 * compilation template per distinct group list. Enumeration walks stages and repetitions, emits a
 * motion-only segment whenever a piece's angle differs from the current pose, and can end with a
 * move back to zero. ValidateControls compares live groups with the snapshots so later edits
 * throw, and PartitionLayers rebuilds the plan with each piece split into layer runs.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Laser.Protocol;

/// <summary>
/// Deterministic arithmetic plan shared by surface intent feasibility, output
/// assembly, and segment enumeration. Ordered intents are stored as stage
/// templates; the legacy mark-at-A/rotate path remains an immediate list for
/// current device execution.
/// </summary>
public sealed class RotarySurfaceExecutionPlan : IEnumerable<SegmentedRotaryMarkSegment>
{
    /// <summary>
    /// One spatial piece of a stage: the pen groups to mark and an optional absolute angle the
    /// rotary moves to before marking; a null angle marks at the current pose.
    /// </summary>
    internal sealed record SpatialTemplate(
        List<TELVIBEXPenGroup> Groups,
        int SpatialIndex,
        double? AngleDegrees,
        string Label);

    /// <summary>
    /// First is used for the first repetition and Later for every following one; Repeats must be at
    /// least one or the ordered constructor throws.
    /// </summary>
    internal sealed record StageTemplate(
        ObjectEngravingStageOccurrence Occurrence,
        int Repeats,
        IReadOnlyList<SpatialTemplate> First,
        IReadOnlyList<SpatialTemplate> Later);

    /// <summary>
    /// Value snapshot of one track's control fields; record equality lets a later Capture be
    /// compared field by field against it.
    /// </summary>
    private sealed record ControlState(
        LaserTrack Track,
        ObjectEngravingStageOccurrence? Stage,
        bool Delay, int DelayMs,
        bool Input, bool Prerequisite, ushort InputMask, ushort InputExpected,
        bool MessageEnabled, string Message, int Timeout,
        bool Output, ushort OutputMask, bool OutputHigh,
        bool PulseMode, int PulseWidth, bool WholePort, ushort WholeValue,
        TELVIBEX.Core.Laser.LayerIoSource? Layer)
    {
        internal static ControlState Capture(LaserTrack t)
            => new(t, t.EngravingStage, t.IsDelayOnly, t.DelayMs,
                t.IsInputWait, t.IsObjectPrerequisite, t.InputMask, t.InputExpected,
                t.InputMessageEnabled, t.InputMessage, t.InputTimeoutMs,
                t.IsOutputWrite, t.OutputMask, t.OutputHigh,
                t.OutputPulseMode, t.OutputPulseWidthMs, t.OutputWholePortMode,
                t.OutputWholeValue, t.LayerIoSource);
    }

    private sealed record GroupControls(TELVIBEXPenGroup Group,
        ObjectEngravingStageOccurrence? Stage,
        ControlState[] Tracks);

    private readonly IReadOnlyList<StageTemplate>? _stages;
    private readonly bool _returnToStart;
    /// <summary>
    /// Keyed by list reference, since List does not override equality, so pieces sharing one group
    /// list share one snapshot and a rebuilt list with equal contents is not found.
    /// </summary>
    private readonly Dictionary<IReadOnlyList<TELVIBEXPenGroup>, GroupControls[]> _controls = new();
    internal IReadOnlyList<SegmentedRotaryMarkSegment>? LegacySegments { get; }
    /// <summary>
    /// Only the stage-template constructor leaves LegacySegments null, so a plan built from a
    /// legacy list is never ordered.
    /// </summary>
    internal bool IsOrdered => LegacySegments is null;

    /// <summary>
    /// Legacy plans pass unchecked. For ordered plans the list must be one captured at
    /// construction, with the same group objects in the same order, the same stage per group, and
    /// track values equal to their snapshots; any difference throws.
    /// </summary>
    internal void ValidateControlTemplate(IReadOnlyList<TELVIBEXPenGroup> groups)
    {
        if (!IsOrdered)
            return;
        if (!_controls.TryGetValue(groups, out var templates) || groups.Count != templates.Length)
            throw new InvalidOperationException("Surface control template ownership changed.");
        for (int i = 0; i < templates.Length; i++)
        {
            if (!ReferenceEquals(groups[i], templates[i].Group))
                throw new InvalidOperationException("Surface control order changed after preparation.");
            var group = groups[i];
            var expected = templates[i];
            if (group.EngravingStage != expected.Stage || group.Tracks is null || group.Tracks.Count != expected.Tracks.Length)
                throw new InvalidOperationException("Surface control order changed after preparation.");
            for (int j = 0; j < expected.Tracks.Length; j++)
            {
                if (group.Tracks[j] is null || ControlState.Capture(group.Tracks[j]) != expected.Tracks[j])
                    throw new InvalidOperationException("Surface control values changed after preparation.");
            }
        }
    }

    // Revalidates every captured control template, so stage/track assignment
    // cannot change after preparation.
    internal void ValidateControls(CancellationToken ct)
    {
        foreach (var groups in _controls.Keys)
        {
            ct.ThrowIfCancellationRequested();
            ValidateControlTemplate(groups);
        }
    }
    /// <summary>Number of marking submissions owned by this plan.</summary>
    public long SubmissionCount { get; }

    /// <summary>Absolute rotary angle after the plan completes.</summary>
    public double EndAngleDegrees { get; }

    /// <summary>
    /// Empty for legacy plans; for ordered plans one entry per stage, so a change in repeat count
    /// or piece counts changes the identity.
    /// </summary>
    internal string AuditScheduleIdentity => IsOrdered
        ? string.Join("|", _stages!.Select(stage => $"{stage.Occurrence?.SourceId}/{stage.Occurrence?.StageId}/{stage.Occurrence?.StageIndex}/{stage.Repeats}/{stage.First.Count}/{stage.Later.Count}"))
        : string.Empty;

    /// <summary>
    /// Witness of at most two repetitions per stage for immutable preflight
    /// validation, including the return to start.
    /// </summary>
    internal IReadOnlyList<SegmentedRotaryMarkSegment> ValidationSegments { get; }

    internal IReadOnlyList<SegmentedRotaryMarkSegment> CompilationTemplates { get; }

    /// <summary>
    /// Legacy lists are used as given: every non-motion segment counts as a submission and the end
    /// angle is the sum of all relative moves.
    /// </summary>
    internal RotarySurfaceExecutionPlan(IReadOnlyList<SegmentedRotaryMarkSegment> legacy)
    {
        LegacySegments = legacy ?? throw new ArgumentNullException(nameof(legacy));
        ValidationSegments = legacy;
        CompilationTemplates = legacy.Where(s => !s.MotionOnly && HasGeometry(s.Groups)).ToArray();
        SubmissionCount = legacy.LongCount(s => !s.MotionOnly);
        EndAngleDegrees = legacy.Sum(s => s.MoveAfterDegrees);
    }

    internal RotarySurfaceExecutionPlan(
        IReadOnlyList<StageTemplate> stages,
        bool returnToStart,
        CancellationToken ct)
    {
        _stages = stages.ToArray();
        _returnToStart = returnToStart;
        double lastSet = 0;
        long total = 0;
        foreach (var stage in stages)
        {
            ct.ThrowIfCancellationRequested();
            if (stage.Repeats < 1) throw new ArgumentOutOfRangeException(nameof(stages));
            // For example, First with 3 pieces, Later with 2 and Repeats of 4 give 3 + 3 × 2 = 9
            // submissions; checked throws on long overflow, and motion-only segments are not
            // counted.
            total = checked(total + stage.First.Count +
                (long)(stage.Repeats - 1) * stage.Later.Count);
            // The final repetition uses Later whenever Repeats exceeds one, so the end angle comes
            // from the last angled piece of that list, or of First when Later has none.
            var activeGeometry = stage.Repeats > 1 ? stage.Later : stage.First;
            var last = activeGeometry.LastOrDefault(s => s.AngleDegrees.HasValue)
                ?? stage.First.LastOrDefault(s => s.AngleDegrees.HasValue);
            // A stage with no angled piece keeps the previous stage's angle as the running end
            // angle.
            if (last is not null) lastSet = last.AngleDegrees!.Value;
        }

        SubmissionCount = total;
        EndAngleDegrees = returnToStart ? 0 : lastSet;
        // Distinct compares list references, so each shared group list is snapshotted once and Add
        // never meets a duplicate key.
        foreach (var groups in stages.SelectMany(stage => stage.First.Concat(stage.Later)).Select(piece => piece.Groups).Distinct())
        {
            _controls.Add(groups, groups.Select(group => new GroupControls(
                group, group.EngravingStage,
                group.Tracks.Select(ControlState.Capture).ToArray())).ToArray());
        }
        // Runs after the snapshots are taken; compilation templates then keep the first segment
        // for each distinct group list that has geometry.
        ValidationSegments = Enumerate(validation: true, ct).ToArray();
        CompilationTemplates = ValidationSegments
            .Where(s => !s.MotionOnly && HasGeometry(s.Groups))
            .GroupBy(s => s.Groups)
            .Select(g => g.First())
            .ToArray();
    }

    /// <summary>
    /// True when some group holds a track that is neither a delay, input wait nor output write and
    /// has at least one point; null groups, tracks or points count as no geometry.
    /// </summary>
    internal static bool HasGeometry(IReadOnlyList<TELVIBEXPenGroup> groups)
        => groups?.Any(g => g?.Tracks?.Any(t =>
            t is { IsDelayOnly: false, IsInputWait: false, IsOutputWrite: false } &&
            t.Points?.Count > 0) == true) == true;

    /// <summary>
    /// Legacy lists are returned as is; ordered plans are expanded lazily with all repetitions.
    /// </summary>
    internal IEnumerable<SegmentedRotaryMarkSegment> Enumerate(CancellationToken ct)
        => LegacySegments is not null ? LegacySegments : Enumerate(false, ct);

    private IEnumerable<SegmentedRotaryMarkSegment> Enumerate(bool validation, CancellationToken ct)
    {
        // Pose is the absolute angle reached so far, starting at zero, and each target is turned
        // into a relative move from it.
        double pose = 0;
        foreach (var stage in _stages!)
        {
            // Validation caps repeats at two, enough to yield First once and Later once.
            int repeats = validation ? Math.Min(stage.Repeats, 2) : stage.Repeats;
            for (int rep = 0; rep < repeats; rep++)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var piece in rep == 0 ? stage.First : stage.Later)
                {
                    ct.ThrowIfCancellationRequested();
                    if (piece.AngleDegrees is double target)
                    {
                        double delta = target - pose;
                        // Moves smaller than 1e-12 degrees are skipped, so a piece at 90° right
                        // after one at 90° marks without a motion segment; pose is set to the
                        // target either way.
                        if (Math.Abs(delta) >= 1e-12)
                            yield return new SegmentedRotaryMarkSegment
                            {
                                MotionOnly = true,
                                Groups = new(),
                                MoveAfterDegrees = delta,
                                Label = piece.Label,
                                EngravingStageIteration = stage.Occurrence is { RepeatCount: > 0 }
                                    ? new(stage.Occurrence, rep, piece.SpatialIndex) : null,
                            };
                        pose = target;
                    }
                    // Every piece yields one marking segment whether or not its groups have
                    // geometry, matching the submission count; the stage iteration is attached
                    // only when the occurrence has a positive RepeatCount.
                    yield return new SegmentedRotaryMarkSegment
                    {
                        Groups = piece.Groups,
                        EngravingStageIteration = stage.Occurrence is { RepeatCount: > 0 }
                            ? new(stage.Occurrence, rep, piece.SpatialIndex) : null,
                        Label = piece.Label,
                    };
                }
            }
        }
        // For example, ending at pose 90 with return enabled yields a -90 move, while a pose
        // already at zero yields nothing.
        if (_returnToStart && Math.Abs(pose) >= 1e-12)
            yield return new SegmentedRotaryMarkSegment
            {
                MotionOnly = true, Groups = new(),
                MoveAfterDegrees = -pose, Label = "surface return",
            };
    }

    /// <summary>
    /// Controls are revalidated first so the split uses groups unchanged since preparation; the
    /// result is a fresh plan whose new group lists get their own snapshots.
    /// </summary>
    internal RotarySurfaceExecutionPlan PartitionLayers(CancellationToken ct)
    {
        if (!IsOrdered) throw new InvalidOperationException(
            "Expected an ordered surface template plan.");
        ValidateControls(ct);
        return new RotarySurfaceExecutionPlan(_stages!.Select(stage => stage with
        {
            First = Partition(stage.First, ct), Later = Partition(stage.Later, ct),
        }).ToArray(), _returnToStart, ct);
    }

    private static List<SpatialTemplate> Partition(IReadOnlyList<SpatialTemplate> input, CancellationToken ct)
    {
        var output = new List<SpatialTemplate>();
        foreach (var template in input)
        {
            ct.ThrowIfCancellationRequested();
            // Each layer run becomes its own piece with the same angle, index and label, so only
            // the first run of a piece can trigger a motion segment; later runs find the pose
            // already at the target.
            foreach (var runGroups in LayerIoPlan.Partition(template.Groups, ct))
                output.Add(template with { Groups = runGroups.Groups.ToList() });
        }
        return output;
    }

    /// <summary>
    /// Enumeration through the interface passes CancellationToken.None, so it cannot be cancelled.
    /// </summary>
    public IEnumerator<SegmentedRotaryMarkSegment> GetEnumerator()
        => Enumerate(CancellationToken.None).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
