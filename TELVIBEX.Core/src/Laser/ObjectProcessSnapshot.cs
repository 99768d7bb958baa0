/*
 * Holds per-object laser parameter overrides, plus the rules that attach them to generated laser
 * tracks. A snapshot is captured from a shape's engraving values and keeps only the fields flagged
 * as overridden. Snapshots from nested sources are combined with Overlay, where the outer source
 * wins field by field. Attach and EnsureCaptured walk a track list, merging an outer snapshot into
 * each track's current snapshot and chaining a capture stamp so a source is not applied to the
 * same track twice. At scheduling time, Apply lays the flagged values over baseline parameters,
 * and GetTrackPasses derives the pass count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Laser;

/// <summary>One source-scoped object execution-parameter override.</summary>
/// <remarks>
/// Initial authoring/save values are captured inside the public execution pipeline. They are input to
/// machine scheduling, but are never written back as the object's current editor state.
/// </remarks>
public sealed class ObjectProcessSnapshot
{
    /// <summary>
    /// One shared stamp for sources with an empty id. Because it holds Guid.Empty, a track already
    /// carrying it is skipped the next time an empty-id attach reaches it.
    /// </summary>
    private static readonly CaptureStamp UnspecifiedCapture =
        new(Guid.Empty);
    /// <summary>
    /// Motion and laser-output fields; together with DelayFields they form KnownFields, the full
    /// set every capture path filters to.
    /// </summary>
    public const ObjectProcessField GeneralFields =
        ObjectProcessField.Speed | ObjectProcessField.Power | ObjectProcessField.Frequency |
        ObjectProcessField.PulseWidth | ObjectProcessField.Passes | ObjectProcessField.CarvingsPasses |
        ObjectProcessField.PointTime;
    public const ObjectProcessField DelayFields =
        ObjectProcessField.StartDelay | ObjectProcessField.EndDelay | ObjectProcessField.HatchDelay |
        ObjectProcessField.JumpSpeed | ObjectProcessField.JumpDelay | ObjectProcessField.PolyDelay;
    /// <summary>
    /// Any flag outside this mask is ignored when a snapshot is built from ObjectEngravingValues.
    /// </summary>
    public const ObjectProcessField KnownFields = GeneralFields | DelayFields;

    /// <summary>
    /// Provenance chain: the source that produced this snapshot, plus the inner origin when it was
    /// built by Overlay from two different sources.
    /// </summary>
    private readonly Origin _Origin;
    /// <summary>
    /// A value field is meaningful only when its flag is set in Fields. Unset fields hold 0, while
    /// pass counts hold 1, and Same still compares them.
    /// </summary>
    private readonly double _Speed, _Power, _Frequency, _PointTime;
    private readonly double _StartDelay, _EndDelay, _HatchDelay, _JumpSpeed, _JumpDelay, _PolyDelay;
    private readonly int _PulseWidth, _Passes, _CarvingsPasses;

    /// <summary>
    /// Flags of the fields this snapshot overrides; Apply leaves every unflagged baseline field
    /// untouched.
    /// </summary>
    public ObjectProcessField Fields { get; }
    /// <summary>An explicit zero CarvingsPasses override is authored as "do not engrave".</summary>
    public bool SuppressesEngraving => Has(ObjectProcessField.CarvingsPasses) && _CarvingsPasses == 0;

    /// <summary>
    /// Takes every value positionally, so each call site must pass the arguments in this exact
    /// order.
    /// </summary>
    private ObjectProcessSnapshot(Origin origin, ObjectProcessField fields, double speed, double power,
        double frequency, int pulseWidth, int passes, int carvingsPasses, double pointTime,
        double StartDelay, double EndDelay, double HatchDelay, double JumpSpeed, double JumpDelay, double PolyDelay)
    {
        _Origin = origin; Fields = fields; _Speed = speed; _Power = power; _Frequency = frequency;
        _PulseWidth = pulseWidth; _Passes = passes; _CarvingsPasses = carvingsPasses; _PointTime = pointTime;
        _StartDelay = StartDelay; _EndDelay = EndDelay; _HatchDelay = HatchDelay;
        _JumpSpeed = JumpSpeed; _JumpDelay = JumpDelay; _PolyDelay = PolyDelay;
    }

    /// <summary>
    /// Returns null when the shape is not IEngravable or has no engraving. Otherwise the read
    /// values are handed to the stage conversion, which produces the snapshot.
    /// </summary>
    public static ObjectProcessSnapshot? Capture(Shape? source)
    {
        var engraving = (source as IEngravable)?.Engraving;
        if (engraving == null) return null;
        return ObjectEngravingStageConversion.Capture(source,
            ObjectEngravingValues.Read(engraving));
    }

    /// <summary>
    /// Null means no carving-count override; an explicit 0 is returned as 0, which
    /// SuppressesEngraving treats as "do not engrave".
    /// </summary>
    internal int? CarvingCountOverride =>
        !Has(ObjectProcessField.CarvingsPasses) ? null : _CarvingsPasses;

    /// <summary>
    /// Returns the same instance when there is no carving flag. Otherwise it returns a copy with
    /// the flag cleared and the value reset to the default of 1, while every other field is kept.
    /// </summary>
    internal ObjectProcessSnapshot? WithoutCarvingCount()
    {
        if (!Has(ObjectProcessField.CarvingsPasses)) return this;
        return new ObjectProcessSnapshot(_Origin, Fields & ~ObjectProcessField.CarvingsPasses,
            _Speed, _Power, _Frequency, _PulseWidth, _Passes, 1, _PointTime,
            _StartDelay, _EndDelay, _HatchDelay, _JumpSpeed, _JumpDelay, _PolyDelay);
    }

    /// <summary>Keeps only fields valid for the selected stage.</summary>
    internal ObjectProcessSnapshot? RestrictTo(ObjectProcessField allowed)
    {
        // Fields outside the allowed mask are dropped. Dropped values reset to the same defaults
        // as Capture uses: 0, or 1 for pass counts.
        var fields = Fields & allowed;
        bool keep(ObjectProcessField field) => (fields & field) != 0;
        // An unchanged mask returns the original instance, so reference-based caches and checks
        // still match.
        if (fields == Fields) return this;
        // Nothing left to override, so callers get null rather than an empty snapshot.
        if (fields == 0) return null;
        return new ObjectProcessSnapshot(_Origin, fields,
            keep(ObjectProcessField.Speed) ? _Speed : 0,
            keep(ObjectProcessField.Power) ? _Power : 0,
            keep(ObjectProcessField.Frequency) ? _Frequency : 0,
            keep(ObjectProcessField.PulseWidth) ? _PulseWidth : 0,
            keep(ObjectProcessField.Passes) ? _Passes : 1,
            keep(ObjectProcessField.CarvingsPasses) ? _CarvingsPasses : 1,
            keep(ObjectProcessField.PointTime) ? _PointTime : 0,
            keep(ObjectProcessField.StartDelay) ? _StartDelay : 0,
            keep(ObjectProcessField.EndDelay) ? _EndDelay : 0,
            keep(ObjectProcessField.HatchDelay) ? _HatchDelay : 0,
            keep(ObjectProcessField.JumpSpeed) ? _JumpSpeed : 0,
            keep(ObjectProcessField.JumpDelay) ? _JumpDelay : 0,
            keep(ObjectProcessField.PolyDelay) ? _PolyDelay : 0);
    }

    /// <summary>
    /// Builds a snapshot straight from already-read engraving values; the mask below is the same
    /// set as KnownFields.
    /// </summary>
    public static ObjectProcessSnapshot? Capture(Guid sourceId, ObjectEngravingValues config)
    {
        const ObjectProcessField known =
            ObjectProcessField.Speed | ObjectProcessField.Power | ObjectProcessField.Frequency |
            ObjectProcessField.PulseWidth | ObjectProcessField.Passes | ObjectProcessField.CarvingsPasses |
            ObjectProcessField.PointTime | ObjectProcessField.StartDelay | ObjectProcessField.EndDelay |
            ObjectProcessField.HatchDelay | ObjectProcessField.JumpSpeed | ObjectProcessField.JumpDelay |
            ObjectProcessField.PolyDelay;
        var fields = config.Overrides & known;
        bool Has(ObjectProcessField field) => (fields & field) != 0;
        // With no known override flag set there is nothing to schedule, so null is returned
        // instead of an empty snapshot.
        if (fields == 0) return null;
        return new ObjectProcessSnapshot(new Origin(sourceId), fields,
            Has(ObjectProcessField.Speed) ? config.Speed : 0,
            Has(ObjectProcessField.Power) ? config.Power : 0,
            Has(ObjectProcessField.Frequency) ? config.Frequency : 0,
            Has(ObjectProcessField.PulseWidth) ? config.PulseWidth : 0,
            Has(ObjectProcessField.Passes) ? config.Passes : 1,
            Has(ObjectProcessField.CarvingsPasses) ? config.CarvingsPasses : 1,
            Has(ObjectProcessField.PointTime) ? config.PointTime : 0,
            Has(ObjectProcessField.StartDelay) ? config.StartDelay : 0,
            Has(ObjectProcessField.EndDelay) ? config.EndDelay : 0,
            Has(ObjectProcessField.HatchDelay) ? config.HatchDelay : 0,
            Has(ObjectProcessField.JumpSpeed) ? config.JumpSpeed : 0,
            Has(ObjectProcessField.JumpDelay) ? config.JumpDelay : 0,
            Has(ObjectProcessField.PolyDelay) ? config.PolyDelay : 0);
    }

    /// <summary>
    /// Reports whether any descendant of the source carries its own per-object processing. This
    /// covers a program, any known override flag, or a delay-timer or I/O-port shape. The root
    /// itself is only checked for the 3D and filled-group short-cuts.
    /// </summary>
    public static bool RequiresLeafConversion(Shape source)
    {
        // Reference identity guards against visiting a shape twice when it is shared or reachable
        // through a cycle.
        var seen = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<Shape>();
        // A source engraved as an enabled 3D model is handled as one unit, so its children are
        // never inspected.
        if (source is IEngravable { Engraving: { Enable3D: true, Model3D: not null } }) return false;
        // A root group with an enabled fill also counts as one unit. Otherwise its direct children
        // seed the walk; array shapes seed it with their single source shape.
        if (source is Group2D rootGroup)
        {
            if (rootGroup.Engraving?.HasEnabledFill == true) return false;
            foreach (var child in rootGroup.Children)
                if (child?.Shape != null) pending.Push(child.Shape);
        }
        else if (source is MatrixArrayShape matrix)
            pending.Push(matrix.SourceShape!);
        else if (source is RingArrayShape ring)
            pending.Push(ring.SourceShape!);
        while (pending.Count > 0)
        {
            var shape = pending.Pop();
            // An array's source shape may be null; skipping it here keeps the null-forgiving
            // pushes above harmless.
            if (shape is null) continue;
            if (!seen.Add(shape)) continue;
            // These shapes need separate leaf handling regardless of their engraving settings.
            if (shape is DelayTimer or InputPort or OutputPort) return true;
            var engraving = (shape as IEngravable)?.Engraving;
            if (ObjectEngravingStageConversion.HasProgram(shape) ||
                engraving?.ObjectProcessOverrides is { } overrides &&
                (overrides & (ObjectProcessField.Speed | ObjectProcessField.Power |
                    ObjectProcessField.Frequency | ObjectProcessField.PulseWidth | ObjectProcessField.Passes |
                    ObjectProcessField.CarvingsPasses | ObjectProcessField.PointTime |
                    ObjectProcessField.StartDelay | ObjectProcessField.EndDelay |
                    ObjectProcessField.HatchDelay | ObjectProcessField.JumpSpeed |
                    ObjectProcessField.JumpDelay | ObjectProcessField.PolyDelay)) != 0)
                return true;
            // Same stopping rules as at the root: an enabled 3D model or a filled group ends
            // descent down that branch.
            if (engraving is { Enable3D: true, Model3D: not null }) continue;
            if (shape is Group2D group)
            {
                if (group.Engraving?.HasEnabledFill == true) continue;
                foreach (var child in group.Children)
                    if (child?.Shape != null) pending.Push(child.Shape);
            }
            else if (shape is MatrixArrayShape matrix)
                pending.Push(matrix.SourceShape!);
            else if (shape is RingArrayShape ring)
                pending.Push(ring.SourceShape!);
        }
        // The walk found no descendant needing per-leaf conversion.
        return false;
    }

    /// <summary>
    /// Merges two snapshots field by field, with outer winning. For example, outer with only Power
    /// 50 over inner with Speed 300 and Power 20 yields Speed 300 and Power 50. Fields that neither
    /// sets keep inner's defaults.
    /// </summary>
    public static ObjectProcessSnapshot? Overlay(ObjectProcessSnapshot? outer, ObjectProcessSnapshot? inner)
    {
        bool Has(ObjectProcessField field) => outer != null && (outer.Fields & field) != 0;
        // A missing side returns the other one unchanged, so no new instance is allocated.
        if (outer == null) return inner;
        if (inner == null) return outer;
        // Both snapshots come from the same source, so inner is kept as is instead of merging the
        // source with itself.
        if (inner._Origin.SourceId == outer._Origin.SourceId) return inner;
        // The resulting origin records outer's id on top of inner's chain, so Same tells this
        // merge apart from either input.
        return new ObjectProcessSnapshot(new Origin(outer._Origin.SourceId, inner._Origin),
            outer.Fields | inner.Fields,
            Has(ObjectProcessField.Speed) ? outer._Speed : inner._Speed,
            Has(ObjectProcessField.Power) ? outer._Power : inner._Power,
            Has(ObjectProcessField.Frequency) ? outer._Frequency : inner._Frequency,
            Has(ObjectProcessField.PulseWidth) ? outer._PulseWidth : inner._PulseWidth,
            Has(ObjectProcessField.Passes) ? outer._Passes : inner._Passes,
            Has(ObjectProcessField.CarvingsPasses) ? outer._CarvingsPasses : inner._CarvingsPasses,
            Has(ObjectProcessField.PointTime) ? outer._PointTime : inner._PointTime,
            Has(ObjectProcessField.StartDelay) ? outer._StartDelay : inner._StartDelay,
            Has(ObjectProcessField.EndDelay) ? outer._EndDelay : inner._EndDelay,
            Has(ObjectProcessField.HatchDelay) ? outer._HatchDelay : inner._HatchDelay,
            Has(ObjectProcessField.JumpSpeed) ? outer._JumpSpeed : inner._JumpSpeed,
            Has(ObjectProcessField.JumpDelay) ? outer._JumpDelay : inner._JumpDelay,
            Has(ObjectProcessField.PolyDelay) ? outer._PolyDelay : inner._PolyDelay);
    }

    /// <summary>
    /// The shape is captured fresh. Even when that yields null, AttachCore still stamps the tracks
    /// with the source id.
    /// </summary>
    public static void Attach(Shape source, IReadOnlyList<LaserTrack>? tracks)
    {
        AttachCore(Capture(source), tracks, source?.Guid ?? Guid.Empty, false);
    }

    /// <summary>
    /// Applies an outer source override to tracks, preserving any inner source provenance.
    /// </summary>
    public static void Attach(ObjectProcessSnapshot? outer, IReadOnlyList<LaserTrack>? tracks, Guid sourceId = default) =>
        AttachCore(outer, tracks, sourceId != Guid.Empty ? sourceId : outer?._Origin.SourceId ?? Guid.Empty, false);

    /// <summary>
    /// Captures a generator source's own source-frame raw tracks before later interval/array
    /// transforms. Explicitly attached frame-local outers are retained and supplied by the caller.
    /// </summary>
    public static void EnsureCaptured(Shape? source, IReadOnlyList<LaserTrack>? tracks,
        ObjectProcessSnapshot? supplied = null)
    {
        // A null list is ignored.
        if (tracks == null) return;
        bool needsCapture = false;
        // Stops at the first track still lacking a captured snapshot; null tracks never match the
        // pattern and so never trigger capture.
        foreach (var track in tracks)
        {
            if (track is { ProcessSnapshotCaptured: false })
            {
                needsCapture = true;
                break;
            }
        }
        if (!needsCapture) return; // Preserve source-scoped overrides materialized by an inner engraving.
        // A supplied snapshot takes precedence over capturing the shape. The shape's own id takes
        // precedence over the supplied snapshot's origin id.
        AttachCore(supplied ?? Capture(source), tracks,
            source?.Guid ?? supplied?._Origin.SourceId ?? Guid.Empty, true);
    }

    private static void AttachCore(ObjectProcessSnapshot? outer, IReadOnlyList<LaserTrack>? tracks,
        Guid sourceId, bool rawOnly)
    {
        // A null list means nothing to attach or stamp.
        if (tracks == null) return;
        // Keyed by snapshot instance, since the class does not override equality, and by whether
        // the track has a stage. Tracks that share one current snapshot and stage kind therefore
        // also share one overlaid result, so later reference checks still see them as one.
        var overlayCache = new Dictionary<(ObjectProcessSnapshot, bool), ObjectProcessSnapshot>();
        // Reference-keyed so every track that shared one prior stamp instance gets one shared
        // chained stamp instance.
        var stampCache = new Dictionary<CaptureStamp, CaptureStamp>(ReferenceEqualityComparer.Instance);
        // An empty id reuses the static unspecified stamp rather than allocating a new one per
        // call.
        var sourceStamp = sourceId == Guid.Empty
            ? UnspecifiedCapture : new CaptureStamp(sourceId);
        foreach (var track in tracks)
        {
            // In raw-only mode, tracks that already hold a captured snapshot keep it; nulls are
            // skipped in every mode.
            if (track == null || rawOnly && track.ProcessSnapshotCaptured) continue;
            var currentStamp = track.ProcessCaptureStamp as CaptureStamp;
            // This source already reached the track through an inner wrapper, so applying it again
            // would double-apply its overrides.
            if (currentStamp?.Contains(sourceId) == true) continue;
            if (outer != null)
            {
                // The track's existing snapshot comes from an inner source and acts as the inner
                // side of the overlay.
                var current = track.ProcessSnapshot;
                if (current is null)
                {
                    // A stage-materialized carving-count value must not become the motion fallback.
                    track.ProcessSnapshot = track.EngravingStage != null
                        ? outer.WithoutCarvingCount() : outer;
                }
                else
                {
                    // The stage flag is part of the key because tracks with a stage overlay the
                    // carving-stripped outer, while tracks without one overlay the full outer.
                    if (!overlayCache.TryGetValue((current, track.EngravingStage != null), out var overlaid))
                        overlayCache.Add((current, track.EngravingStage != null), overlaid =
                            // The 3D slice materializes one stage-specific carving count. It
                            // must not become the source's universal motion fallback/fingerprint.
                            Overlay(track.EngravingStage != null
                                ? outer.WithoutCarvingCount() : outer, current)!);
                    track.ProcessSnapshot = overlaid;
                }
            }
            // A source materializes the same local output frame once per using instance.
            // Captured wrappers forward pre-attached snapshots downward; distinguish those
            // repeated captures from two source instances carrying the same snapshot.
            if (currentStamp == null) track.ProcessCaptureStamp = sourceStamp;
            else
            {
                // Chains this source onto the existing stamp. Contains then finds it on a later
                // pass for this source, and the inner ids are kept for Same-style distinctions.
                if (!stampCache.TryGetValue(currentStamp, out var chained))
                    stampCache.Add(currentStamp, chained = new CaptureStamp(sourceId, currentStamp));
                track.ProcessCaptureStamp = chained;
            }
        }
    }

    /// <summary>
    /// Record value equality compares the id and the whole inner chain, which Same relies on.
    /// </summary>
    private sealed record Origin(Guid SourceId, Origin? Inner = null);

    private bool Has(ObjectProcessField field) => (Fields & field) != 0;

    /// <summary>
    /// Linked list of the source ids already applied to a track, from the most recent source
    /// inward.
    /// </summary>
    private sealed record CaptureStamp(Guid SourceId, CaptureStamp? Inner = null)
    {
        public bool Contains(Guid id)
        {
            // Walks from this stamp inward. For example, a chain A→B→C contains B, but it does not
            // contain D.
            for (CaptureStamp? s = this; s != null; s = s.Inner)
                if (s.SourceId == id) return true;
            return false;
        }
    }

    /// <summary>
    /// Structural equality across flags, origin chain and every value. Double fields use Equals, so
    /// NaN values compare equal to each other.
    /// </summary>
    public static bool Same(ObjectProcessSnapshot? a, ObjectProcessSnapshot? b) =>
        ReferenceEquals(a, b) || a != null && b != null && a.Fields == b.Fields && a._Origin == b._Origin &&
        a._Speed.Equals(b._Speed) && a._Power.Equals(b._Power) && a._Frequency.Equals(b._Frequency) &&
        a._PulseWidth == b._PulseWidth && a._Passes == b._Passes && a._CarvingsPasses == b._CarvingsPasses &&
        a._PointTime.Equals(b._PointTime) && a._StartDelay.Equals(b._StartDelay) &&
        a._EndDelay.Equals(b._EndDelay) && a._HatchDelay.Equals(b._HatchDelay) &&
        a._JumpSpeed.Equals(b._JumpSpeed) && a._JumpDelay.Equals(b._JumpDelay) &&
        a._PolyDelay.Equals(b._PolyDelay);

    /// <summary>
    /// Overlays flagged fields on a copy of the baseline. Speed also drives TrackMarkSpeed and
    /// pulse width also drives GroupPulseWidthUs. Delay values are multiplied by 1000 to fill the
    /// microsecond fields, so a StartDelay of 0.5 becomes 500.
    /// </summary>
    public ObjectProcessParameters Apply(ObjectProcessParameters baseline)
    {
        // Guard values follow: a non-positive Speed gives TrackMarkSpeed 800, a non-positive
        // Passes gives 1, and a negative CarvingsPasses gives 1, while 0 is kept as 0.
        return baseline with {
            Speed = Has(ObjectProcessField.Speed) ? _Speed : baseline.Speed,
            TrackMarkSpeed = Has(ObjectProcessField.Speed) ? (_Speed > 0 ? _Speed : 800) : baseline.TrackMarkSpeed,
            PowerPercent = Has(ObjectProcessField.Power) ? _Power : baseline.PowerPercent,
            FrequencyKhz = Has(ObjectProcessField.Frequency) ? _Frequency : baseline.FrequencyKhz,
            PulseWidthUs = Has(ObjectProcessField.PulseWidth) ? _PulseWidth : baseline.PulseWidthUs,
            GroupPulseWidthUs = Has(ObjectProcessField.PulseWidth) ? _PulseWidth : baseline.GroupPulseWidthUs,
            Passes = Has(ObjectProcessField.Passes) ? (_Passes > 0 ? _Passes : 1) : baseline.Passes,
            CarvingsPasses = Has(ObjectProcessField.CarvingsPasses)
                ? (_CarvingsPasses >= 0 ? _CarvingsPasses : 1) : baseline.CarvingsPasses,
            PointTimeMs = Has(ObjectProcessField.PointTime) ? _PointTime : baseline.PointTimeMs,
            StartDelayUs = Has(ObjectProcessField.StartDelay) ? _StartDelay * 1000 : baseline.StartDelayUs,
            EndDelayUs = Has(ObjectProcessField.EndDelay) ? _EndDelay * 1000 : baseline.EndDelayUs,
            HatchDelayUs = Has(ObjectProcessField.HatchDelay) ? _HatchDelay * 1000 : baseline.HatchDelayUs,
            JumpSpeed = Has(ObjectProcessField.JumpSpeed) ? _JumpSpeed : baseline.JumpSpeed,
            JumpDelayUs = Has(ObjectProcessField.JumpDelay) ? _JumpDelay * 1000 : baseline.JumpDelayUs,
            PolyDelayUs = Has(ObjectProcessField.PolyDelay) ? _PolyDelay * 1000 : baseline.PolyDelayUs,
        };
    }

    /// <summary>
    /// Expects the parameters already produced by Apply. Without a pass or carving flag it defers
    /// to the baseline's own rule.
    /// </summary>
    public int GetTrackPasses(ObjectProcessParameters effective)
    {
        if (!Has(ObjectProcessField.Passes) && !Has(ObjectProcessField.CarvingsPasses))
            return effective.GetTrackPasses();
        // LaserTrack stores only an optional carving-count override. Disabled carving passes
        // advance by ordinary decomposed paths. Enabled objects consume passes × carving count.
        var product = (long)effective.Passes * effective.CarvingsPasses;
        // Any result larger than int.MaxValue is rejected instead of being truncated.
        if (product > int.MaxValue)
            throw new InvalidOperationException(
                $"Object processing passes ({effective.Passes}) × carving passes ({effective.CarvingsPasses}) exceeds {int.MaxValue}.");
        return (int)product;
    }
}
