/*
 * Splits prepared pen groups into ordered batches, one batch per contiguous run of the same
 * engraving-stage occurrence, and expands each batch into per-repeat submissions. Capture freezes
 * deep-cloned copies of each run's usable tracks. EnumerateSubmissions yields one submission per
 * repeat, and each submission later builds fresh clones through CreateGroups. ForSpatialIndex
 * rebinds a submission to re-prepared groups by freezing them again against the same occurrence.
 * Control tracks (delay, input wait, output write) are emitted only on repeat zero, while geometry
 * is replayed on every repeat.
 */
namespace TELVIBEX.Core.Laser;

/// <summary>Ordered machine-owned submission capture for one artwork.</summary>
public sealed class ObjectEngravingSchedule
{
    private readonly ObjectEngravingStageBatch[] _Batches;

    public IReadOnlyList<ObjectEngravingStageBatch> Batches { get; }

    private ObjectEngravingSchedule(ObjectEngravingStageBatch[] batches)
    {
        _Batches = batches;
        Batches = Array.AsReadOnly(batches);
    }

    /// <summary>
    /// Example: stages A, A, B, null produce three runs. Stages A, B, A throw, because A was marked
    /// finished when B started. Null-stage runs may recur, since null is never recorded as
    /// finished.
    /// </summary>
    public static ObjectEngravingSchedule Capture(
        IReadOnlyList<TELVIBEXPenGroup> groups,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(groups);
        var batches = new List<ObjectEngravingStageBatch>();
        var current = new List<TELVIBEXPenGroup>();
        ObjectEngravingStageOccurrence? stage = null;
        var finished = new HashSet<ObjectEngravingStageOccurrence>();

        void Flush()
        {
            if (current.Count == 0) return;
            // SourceOrder is the number of batches kept so far, so runs dropped for having no work
            // leave no gaps in the numbering.
            var batch = new ObjectEngravingStageBatch(
                batches.Count, stage, current, cancellationToken);
            if (batch.HasWork) batches.Add(batch);
            // The stage is marked finished even when its batch had no work and was dropped, so a
            // later reappearance of that stage still throws.
            if (stage != null) finished.Add(stage);
            current.Clear();
        }

        foreach (var group in groups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (group == null) continue;
            // A change of stage closes the open run before the current group joins a new one.
            if (current.Count > 0 &&
                !Equals(stage, group.EngravingStage))
            {
                Flush();
            }
            // Each run takes its stage from its first group.
            if (current.Count == 0)
            {
                stage = group.EngravingStage;
                if (stage != null && finished.Contains(stage))
                    throw new InvalidOperationException(
                        "One engraving stage must remain contiguous in the prepared groups.");
            }
            current.Add(group);
        }
        // Closes the final run, which the loop never flushes itself.
        Flush();
        return new ObjectEngravingSchedule(batches.ToArray());
    }

    public IEnumerable<ObjectEngravingSubmission> EnumerateSubmissions(
        CancellationToken cancellationToken = default)
    {
        // Each repeat becomes one submission at spatial index zero. The submission clones nothing
        // until CreateGroups is called.
        foreach (var batch in _Batches)
            for (int repeat = 0; repeat < batch.SubmissionCount; repeat++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return new ObjectEngravingSubmission(
                    batch, repeat, 0);
            }
    }
}

/// <summary>
/// Prepared artwork for one unspatialised engraving-stage occurrence.
/// Machining layers remain ordinary groups inside the occurrence.
/// </summary>
public sealed class ObjectEngravingStageBatch
{
    private readonly TELVIBEXPenGroup[] _Groups;

    public int SourceOrder { get; }
    public ObjectEngravingStageOccurrence? Occurrence { get; }
    public bool HasGeometry { get; }
    public bool HasControls { get; }
    public bool HasWork => HasGeometry || HasControls;
    /// <summary>
    /// Worked examples: with geometry and RepeatCount 3 this gives 3. With controls only, or with
    /// no occurrence, it gives 1. With no work it gives 0. A RepeatCount of 0 strips geometry
    /// during Freeze, so such a batch yields at most one controls-only submission.
    /// </summary>
    public int SubmissionCount => HasWork
        ? (HasGeometry && Occurrence != null
            ? Occurrence.RepeatCount
            : 1)
        : 0;

    internal ObjectEngravingStageBatch(
        int sourceOrder, ObjectEngravingStageOccurrence? occurrence,
        IReadOnlyList<TELVIBEXPenGroup> groups, CancellationToken cancellationToken)
    {
        SourceOrder = sourceOrder;
        Occurrence = occurrence;
        // A negative count is rejected before any freezing happens.
        if (occurrence?.RepeatCount < 0)
            throw new ArgumentOutOfRangeException(nameof(occurrence),
                "A stage repeat count cannot be negative.");
        // When the repeat count is zero, Freeze keeps only controls that are not object
        // prerequisites, and drops all geometry.
        _Groups = Freeze(groups, occurrence,
            occurrence?.RepeatCount == 0, cancellationToken);
        HasGeometry = _Groups.Any(group =>
            group.Tracks.Any(IsGeometry));
        HasControls = _Groups.Any(group =>
            group.Tracks.Any(IsControl));
    }

    public IReadOnlyList<TELVIBEXPenGroup> CreateGroupsForRepeat(
        int repeatIndex,
        CancellationToken cancellationToken = default)
    {
        // The index must lie in the range from 0 up to, but not including, SubmissionCount, so a
        // batch with no work rejects every index.
        if (repeatIndex < 0 || repeatIndex >= SubmissionCount)
            throw new ArgumentOutOfRangeException(nameof(repeatIndex));
        var result = new List<TELVIBEXPenGroup>();
        foreach (var group in _Groups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var tracks = new List<LaserTrack>();
            foreach (var track in group.Tracks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Opening waits are sequence-level prologue, not fill/cut replay.
                if (repeatIndex == 0 || !IsControl(track))
                {
                    tracks.Add(track.DeepClone());
                }
            }
            // Groups left empty after later repeats drop their controls are omitted entirely.
            if (tracks.Count != 0)
            {
                var grouped = group.WithTracks(tracks);
                result.Add(grouped);
            }
        }
        return result.AsReadOnly();
    }

    internal static bool IsControl(LaserTrack track) =>
        track != null && (track.IsDelayOnly || track.IsInputWait || track.IsOutputWrite);

    internal static bool IsGeometry(LaserTrack track) =>
        track != null && !IsControl(track) && track.Points?.Count > 0;

    internal static TELVIBEXPenGroup[] Freeze(
        IReadOnlyList<TELVIBEXPenGroup> groups,
        ObjectEngravingStageOccurrence? expected,
        bool suppressGeometry,
        CancellationToken ct)
    {
        var frozen = new List<TELVIBEXPenGroup>();
        foreach (var group in groups)
        {
            ct.ThrowIfCancellationRequested();
            if (group == null) continue;
            if (!Equals(group.EngravingStage, expected))
                throw new InvalidOperationException(
                    "A spatial submission cannot mix engraving-stage occurrences.");
            var tracks = new List<LaserTrack>();
            foreach (var source in group.Tracks ?? new List<LaserTrack>())
            {
                ct.ThrowIfCancellationRequested();
                // Null tracks and tracks suppressed from object marking are discarded before any
                // validation.
                if (source == null ||
                    ObjectMarkingParticipation.IsSuppressed(source)) continue;
                // A geometry track must carry the same stage occurrence as its group. Otherwise
                // the whole freeze throws.
                if (IsGeometry(source) && !Equals(source.EngravingStage, expected))
                    throw new InvalidOperationException(
                        "A geometry track lost its engraving-stage envelope.");
                // In suppression mode, everything except non-prerequisite controls is skipped.
                if (suppressGeometry && !(IsControl(source) && !source.IsObjectPrerequisite)) continue;
                // Tracks that are neither control nor geometry, such as ones without points, are
                // dropped. Each kept track is deep-cloned, so later edits to the source do not
                // reach the frozen copy.
                if (IsControl(source) || IsGeometry(source))
                {
                    tracks.Add(source.DeepClone());
                }
            }
            // Groups with no surviving tracks are left out, so the result can be empty even when
            // the input was not.
            if (tracks.Count > 0) frozen.Add(group.WithTracks(tracks));
        }
        return frozen.ToArray();
    }
}

/// <summary>
/// One independently admitted snapshot.
/// </summary>
public sealed class ObjectEngravingSubmission
{
    private readonly ObjectEngravingStageBatch _Batch;
    private readonly TELVIBEXPenGroup[]? _SpatialGroups;

    public int SourceOrder => _Batch.SourceOrder;
    public ObjectEngravingStageOccurrence? Occurrence => _Batch.Occurrence;
    public int RepeatIndex { get; }
    public int SpatialIndex { get; }
    public ObjectEngravingStageIteration? Iteration =>
        Occurrence == null || Occurrence.RepeatCount <= 0
        ? null
        : new ObjectEngravingStageIteration(
            Occurrence, RepeatIndex, SpatialIndex);

    /// <summary>
    /// Once rebound to spatial groups, the result is recomputed from those groups instead of taken
    /// from the batch.
    /// </summary>
    public bool HasGeometry => _SpatialGroups != null
        ? _SpatialGroups.Any(group =>
            group.Tracks.Any(ObjectEngravingStageBatch.IsGeometry))
        : _Batch.HasGeometry;

    public bool HasControls => _SpatialGroups != null
        ? _SpatialGroups.Any(group =>
            group.Tracks.Any(ObjectEngravingStageBatch.IsControl))
        // Genuine delay/wait/status controls all belong to repeat zero because
        // standard repeat never duplicates that prologue.
        : _Batch.HasControls && RepeatIndex == 0;

    public bool HasWork => HasGeometry || HasControls;

    internal ObjectEngravingSubmission(
        ObjectEngravingStageBatch batch, int repeatIndex,
        int spatialIndex, TELVIBEXPenGroup[]? spatialGroups = null)
    {
        _Batch = batch;
        RepeatIndex = repeatIndex;
        SpatialIndex = spatialIndex;
        _SpatialGroups = spatialGroups;
    }

    public IReadOnlyList<TELVIBEXPenGroup> CreateGroups(
        CancellationToken cancellationToken = default)
    {
        // A submission that was never rebound delegates to its batch, which applies the same
        // repeat-zero rule for controls.
        if (_SpatialGroups == null)
            return _Batch.CreateGroupsForRepeat(RepeatIndex, cancellationToken);
        var result = new List<TELVIBEXPenGroup>(_SpatialGroups.Length);
        foreach (var group in _SpatialGroups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var tracks = new List<LaserTrack>(group.Tracks.Count);
            foreach (var track in group.Tracks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (RepeatIndex == 0 ||
                    !ObjectEngravingStageBatch.IsControl(track))
                    tracks.Add(track.DeepClone());
            }
            if (tracks.Count > 0) result.Add(group.WithTracks(tracks));
        }
        return result.AsReadOnly();
    }

    public ObjectEngravingSubmission ForSpatialIndex(
        int spatialIndex, IReadOnlyList<TELVIBEXPenGroup> preparedGroups,
        CancellationToken cancellationToken = default)
    {
        if (spatialIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(spatialIndex));
        ArgumentNullException.ThrowIfNull(preparedGroups);
        var occurrence = Occurrence;
        // The prepared groups are frozen with suppression off, so geometry is kept even when the
        // occurrence's repeat count is zero. Mixing in a different stage still throws.
        var frozen = ObjectEngravingStageBatch.Freeze(
            preparedGroups, occurrence, false, cancellationToken);
        // Repeats after the first drop every control track, and any group left empty is removed.
        // The result matches what CreateGroups would emit for this repeat.
        if (RepeatIndex > 0)
            frozen = frozen.Select(group => group.WithTracks(
                    group.Tracks.Where(track =>
                        !ObjectEngravingStageBatch.IsControl(track)).ToList()))
                .Where(group => group.Tracks.Count > 0)
                .ToArray();
        return new ObjectEngravingSubmission(
            _Batch, RepeatIndex, spatialIndex, frozen);
    }
}
