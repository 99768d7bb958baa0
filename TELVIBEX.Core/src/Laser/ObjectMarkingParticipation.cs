using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Laser;

/// <summary>
/// Resolves every object reference carried by a generated track into the same
/// engraving-participation decision used to create the project's ordinary
/// laser movement.  Keeping this resolver independent of the occurrence lets
/// every command-conversion stage and every post-processing accelerator agree
/// on a single object identity.
/// </summary>
public static class ObjectMarkingParticipation
{
    /// <summary>
    /// Each thread keeps its own chain of nested scopes, linked through Previous. Conversions on
    /// other threads never see this thread's active settings.
    /// </summary>
    [ThreadStatic]
    private static ConversionScope? _Current;

    internal static ObjectProcessSnapshot? CurrentEffective
        => _Current?.Effective;

    /// <summary>Captures the immutable process identity of the current object
    /// conversion. The returned scope restores the previous scope on disposal,
    /// which makes nested object conversion deterministic.</summary>
    public static ConversionScope EnterConversion(Shape? source)
        => new(source);

    public sealed class ConversionScope : IDisposable
    {
        internal readonly ConversionScope? Previous;
        internal readonly ObjectProcessSnapshot? Effective;
        private bool _Disposed;

        internal ConversionScope(Shape? source)
        {
            // Previous is read before _Current is replaced, so Effective overlays the enclosing
            // scope. If anything here throws, _Current stays unchanged.
            Previous = _Current;
            Effective = ObjectProcessSnapshot.Overlay(
                ObjectEngravingStageConversion.ConversionOuter(source, Previous?.Effective),
                ObjectProcessSnapshot.Capture(source));
            // The object suppresses geometry if its effective settings say so. It also does when
            // nothing below it would produce artwork and some shape in its subtree carries an
            // explicit zero of its own.
            SuppressesGeometry = Effective?.SuppressesEngraving == true
                || (!HasArtwork(source, Previous?.Effective,
                        new HashSet<Shape>(ReferenceEqualityComparer.Instance))
                    && HasExplicitZero(source,
                        new HashSet<Shape>(ReferenceEqualityComparer.Instance)));
            _Current = this;
        }

        public bool SuppressesGeometry { get; }

        public void Dispose()
        {
            if (_Disposed)
                return;
            _Disposed = true;
            // This restores the scope that was current at construction. Disposing scopes out of
            // nesting order therefore rewinds past any inner scopes that are still open.
            _Current = Previous;
        }
    }

    /// <summary>True when a track belongs to an explicitly unmarked object.
    /// Delay, input-wait and output-write tracks are object control records and
    /// are kept unless they are object prerequisites.</summary>
    public static bool IsSuppressed(LaserTrack? track)
        => track is not null
           && (track.ProcessSnapshot?.SuppressesEngraving == true
               || track.EngravingStage?.RepeatCount == 0)
           && (track.IsObjectPrerequisite || (!track.IsDelayOnly && !track.IsInputWait && !track.IsOutputWrite));

    /// <summary>
    /// The same list instance comes back when nothing is suppressed. FilterGroups relies on that
    /// reference identity.
    /// </summary>
    public static List<LaserTrack>? FilterTracks(List<LaserTrack>? tracks)
        => tracks is not null && tracks.Any(IsSuppressed)
            ? tracks.Where(track => !IsSuppressed(track)).ToList()
            : tracks;

    /// <summary>Returns the same group value where possible, otherwise a copy
    /// with its accelerator track inventory pruned.</summary>
    public static IReadOnlyList<TELVIBEXPenGroup> FilterGroups(
        IReadOnlyList<TELVIBEXPenGroup>? groups)
    {
        if (groups is null || !groups.Any(group => group?.Tracks?.Any(IsSuppressed) == true))
            return groups!;

        var result = new List<TELVIBEXPenGroup>(groups.Count);
        foreach (var group in groups)
        {
            var tracks = group?.Tracks is { } source ? FilterTracks(source)! : null;
            // A group with null Tracks passes through unchanged, because both sides are null.
            if (ReferenceEquals(tracks, group?.Tracks))
                result.Add(group!);
            else if (tracks!.Count > 0)
                result.Add(group!.WithTracks(tracks));
        }
        return result;
    }

    /// <summary>Materializes one occurrence's scheduler-time-only delay, input
    /// and output records as ordinary immutable tracks.  No board command or
    /// Speed is created; conversion then inserts these tracks between an
    /// object's physical marking operations when its process precedes them.</summary>
    internal static List<LaserTrack> ControlRecords(Shape? source)
    {
        var tracks = new List<LaserTrack>();
        // The pre-check means matrix and ring count validation, which throws, runs only for
        // subtrees that actually contain control objects.
        if (!HasControl(source, new HashSet<Shape>(ReferenceEqualityComparer.Instance)))
            return tracks;
        CollectControls(source, tracks,
            new HashSet<Shape>(ReferenceEqualityComparer.Instance));
        return tracks;
    }

    private static bool HasControl(Shape? source, ISet<Shape> seen)
    {
        if (source is not null && seen.Add(source))
            return source is DelayTimer or InputPort or OutputPort
                   || Children(source).Any(child => HasControl(child, seen));
        return false;
    }

    private static bool HasExplicitZero(Shape? source, ISet<Shape> seen)
    {
        if (source is not null && seen.Add(source))
            return ObjectProcessSnapshot.Capture(source)?.SuppressesEngraving == true
                   || Children(source).Any(child => HasExplicitZero(child, seen));
        return false;
    }

    /// <summary>True when the source has a process or 2D artwork that the
    /// normal conversion graph can transform into laser paths.</summary>
    public static bool HasParticipatingArtwork(Shape? source)
        => HasArtwork(source, null,
            new HashSet<Shape>(ReferenceEqualityComparer.Instance));

    private static bool HasArtwork(
        Shape? source,
        ObjectProcessSnapshot? outer,
        ISet<Shape> active,
        bool programScope = false)
    {
        // Active is removed in the finally block, so it only guards against cycles on the current
        // path. A shape shared by two paths is evaluated on each path, under each path's own outer
        // snapshot.
        if (source is null || !active.Add(source))
            return false;

        try
        {
            // ParticipationSnapshot may set programScope through ref, but only this frame's copy
            // changes. Each child call then gets it by value, so siblings and ancestors keep their
            // own setting.
            var effective = ParticipationSnapshot(source, outer, ref programScope);
            if (effective?.SuppressesEngraving == true
                || source is DelayTimer or InputPort or OutputPort)
                return false;

            if (source is IEngravable { Engraving: { } cfg } && OwnsAggregateOutput(source, cfg))
                return true;
            // Any non-container shape that is neither suppressed nor a control object counts as
            // artwork. Containers count only through their children.
            return source is not (Group2D or MatrixArrayShape or RingArrayShape)
                   || Children(source).Any(child => HasArtwork(child, effective, active, programScope));
        }
        finally
        {
            active.Remove(source);
        }
    }

    private static void CollectControls(
        Shape? source,
        List<LaserTrack> tracks,
        ISet<Shape> active)
    {
        if (source is null || !active.Add(source))
            return;

        try
        {
            var control = source switch
            {
                DelayTimer delay => new LaserTrack
                {
                    IsDelayOnly = true, DelayMs = delay.DelayMs
                },
                InputPort input => new LaserTrack
                {
                    IsInputWait = true, InputMask = input.Mask,
                    InputExpected = input.ExpectedValue, InputMessageEnabled = input.MessageEnabled,
                    InputMessage = input.Message ?? ""
                },
                OutputPort output => new LaserTrack
                {
                    IsOutputWrite = true, OutputMask = output.Mask,
                    OutputHigh = output.OutputHigh, OutputPulseMode = output.PulseMode,
                    OutputPulseWidthMs = output.PulseWidthMs,
                    OutputWholePortMode = output.WholePortMode,
                    OutputWholeValue = output.WholeValue
                },
                _ => null
            };
            if (control is not null)
            {
                // The control track is returned without descending further. Control objects are
                // leaves in Children.
                ObjectProcessSnapshot.Attach(source, [control]);
                tracks.Add(control);
                return;
            }

            if (source is Group2D { Children: var children })
            {
                foreach (var entry in children)
                {
                    int before = tracks.Count;
                    CollectControls(entry?.Shape, tracks, active);
                    // A negative PenIndex counts as unassigned. Inner groups assign first, so the
                    // innermost group's pen wins.
                    for (int i = before; i < tracks.Count; i++)
                        if (tracks[i].PenIndex < 0) tracks[i].PenIndex = entry.PenNumber;
                }
                return;
            }
            if (source is MatrixArrayShape matrix)
            {
                long count = matrix.CopyCount;
                // The range is checked before the original is skipped. A CopyCount of 1 with
                // SkipsReferencedOriginal set collects nothing; a CopyCount of 6 collects 5 times.
                if (count < 1L || count > 10000L)
                    throw new InvalidOperationException(
                        "Invalid matrix workflow-object count.");
                if (matrix.SkipsReferencedOriginal)
                    count--;
                // Matrix identity is positional, not a process snapshot edited
                // from an original y=0/x=0 cell.  Every occurrence authored by
                // Matrix must retain its control records.
                for (long i = 0; i < count; i++)
                    CollectControls(matrix.SourceShape, tracks, active);
                return;
            }
            if (source is RingArrayShape ring)
            {
                if (ring.TotalCount < 1 || ring.TotalCount > 10000)
                    throw new InvalidOperationException(
                        "Invalid ring workflow-object count.");
                // With even distribution, 4 objects are spaced 90° apart.
                double angle = ring.EvenDistribution
                    ? 360.0 / ring.TotalCount : ring.ObjectAngle;
                double direction = ring.CounterClockwise ? 1.0 : -1.0;
                for (int i = 0; i < ring.TotalCount; i++)
                {
                    // The offset is normalised into [0, 360). For example, start 30, i 1, step 90,
                    // clockwise gives (30 − 90) % 360 = −60, then +360 gives 300.
                    double offset = ((ring.StartAngle + i * angle * direction) % 360.0 + 360.0) % 360.0;
                    // When Predecessor is a BodyShapeOperand, the copy lying at 0° (within 1e-6)
                    // is skipped unless it is the only copy.
                    if (ring.TotalCount == 1 || ring.Predecessor is not BodyShapeOperand
                        || (offset >= 1e-6 && offset <= 359.999999))
                        CollectControls(ring.SourceShape, tracks, active);
                }
            }
        }
        finally
        {
            active.Remove(source);
        }
    }

    internal static bool ConfigParticipates(
        Shape? root,
        EngravingConfig? config)
        => ConfigParticipates(root, config, duringConversion: false);

    /// <summary>Conversion-body variant. Current-shape occurrence snapshots are
    /// not mutable program state until conversion has returned.</summary>
    internal static bool ConfigParticipatesInCurrentConversion(
        Shape? root,
        EngravingConfig? config)
        => ConfigParticipates(root, config, duringConversion: true);

    private static bool ConfigParticipates(
        Shape? root,
        EngravingConfig? config,
        bool duringConversion)
    {
        // The printable accelerator groups its own EngravingCache, but ordinary
        // laser output for a leaf occurrence can still correspond to that cache
        // (e.g. a MatrixArrayShape's reference-only original). Resolve relation
        // without requiring this ordinary group to own a privileged cache.
        var pending = new Stack<Shape>();
        var seen = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
        if (root is not null)
            pending.Push(root);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (current is null || !seen.Add(current))
                continue;
            // Configs are matched by reference, not by value. Each candidate re-walks from root to
            // decide participation.
            if (current is IEngravable owner && ReferenceEquals(owner.Engraving, config)
                && (duringConversion
                    ? ParticipatesInCurrentConversion(root, current)
                    : Participates(root, current)))
                return true;
            foreach (var child in Children(current))
                if (child is not null)
                    pending.Push(child);
        }
        return false;
    }

    internal static bool ParticipatesInCurrentConversion(
        Shape? root,
        Shape? target)
        => Find(root, target, _Current?.Effective,
            new HashSet<Shape>(ReferenceEqualityComparer.Instance));

    public static bool Participates(Shape? root, Shape? target)
        => Find(root, target, null,
            new HashSet<Shape>(ReferenceEqualityComparer.Instance));

    private static bool Find(
        Shape? source,
        Shape? target,
        ObjectProcessSnapshot? outer,
        ISet<Shape> active,
        bool programScope = false)
    {
        if (source is null || !active.Add(source))
            return false;

        try
        {
            // The same by-ref rule applies here. A program boundary affects only this object's
            // descendants.
            var effective = ParticipationSnapshot(source, outer, ref programScope);

            // A suppressed subtree contributes neither geometry nor objects.
            if (effective?.SuppressesEngraving == true)
                return false;
            if (ReferenceEquals(source, target))
                return true;
            // An object that owns aggregate output counts for any target anywhere below it.
            // Contains does not check suppression on those descendants.
            if (source is IEngravable { Engraving: { } cfg } && OwnsAggregateOutput(source, cfg))
                return Contains(source, target,
                    new HashSet<Shape>(ReferenceEqualityComparer.Instance));
            return Children(source).Any(child => Find(child, target, effective, active, programScope));
        }
        finally
        {
            active.Remove(source);
        }
    }

    private static ObjectProcessSnapshot? ParticipationSnapshot(
        Shape source,
        ObjectProcessSnapshot? outer,
        ref bool programScope)
    {
        // While a stage conversion is running, snapshots are overlaid as captured, with no program
        // consolidation.
        if (ObjectEngravingStageConversion.Current is not null)
            return ObjectProcessSnapshot.Overlay(
                outer, ObjectProcessSnapshot.Capture(source));

        // The occurrence process remains ordinary per-occurrence state outside
        // conversion; only its scalar workflow projection has a known boundary.

        if (!programScope
            && source is IEngravable owner
            && owner.Engraving is { OrderedProgram: { IsLegacy: false } definition } cfg)
        {
            // Scalar engraving controls cannot select program stages.  In the
            // printable accelerator a finite program is consolidated at this
            // object boundary: zero active stages removes the whole object, while
            // a positive stage count supplies one carving pass to scalar
            // participation and executor construction.  The override value is
            // deliberately not its stage repetition count.  Matrix and ring
            // groups above the object retain sequential identity repetitions.
            int carvings = outer?.CarvingCountOverride
                           ?? (definition.Stages.Take(definition.ActiveStageCount)
                               .Any(stage => stage.RepeatCount > 0) ? 1 : 0);
            programScope = true;
            var values = ObjectEngravingValues.Read(
                ((IEngravable)source).Engraving) with
            {
                CarvingsPasses = carvings,
                Overrides = ((IEngravable)source).Engraving.ObjectProcessOverrides
                            | ObjectProcessField.CarvingsPasses
            };
            return ObjectProcessSnapshot.Overlay(
                outer, ObjectProcessSnapshot.Capture(source.Guid, values));
        }
        var captured = ObjectProcessSnapshot.Capture(source);
        return ObjectProcessSnapshot.Overlay(
            outer, programScope ? captured?.WithoutCarvingCount() : captured);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. The test reads as (fill on a Group2D) or (3D enabled with
    /// a model that is not a cylinder, or that has fill).
    /// </summary>
    private static bool OwnsAggregateOutput(Shape source, EngravingConfig config)
        => config.HasEnabledFill && source is Group2D
           || (config.Enable3D && config.Model3D is not null
               && (config.Model3D is not CylinderModel || config.HasEnabledFill));

    private static bool Contains(Shape? source, Shape? target,
        ISet<Shape> seen)
        => source is not null
           && seen.Add(source)
           && (ReferenceEquals(source, target)
               || Children(source).Any(child => Contains(child, target, seen)));

    /// <summary>
    /// Matrix and ring arrays expose their source once, not once per copy.
    /// </summary>
    private static IEnumerable<Shape?> Children(Shape source) => source switch
    {
        Group2D group => group.Children.Select(child => child?.Shape),
        MatrixArrayShape matrix => [matrix.SourceShape],
        RingArrayShape ring => [ring.SourceShape],
        _ => []
    };
}
