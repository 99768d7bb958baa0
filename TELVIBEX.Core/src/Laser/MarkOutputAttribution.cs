using System;
using System.Collections.Generic;
using System.Linq;

namespace TELVIBEX.Core.Laser;

/// <summary>
/// Immutable, order-independent result of auto-text/auto color-hatch
/// attribution captured while a file output is still staged in memory. This
/// does not scan the laser's historical TrackList and can never mix multiple
/// .cwm jobs the way the current device readback does.
/// </summary>
public sealed class MarkOutputAttribution
{
    /// <summary>Read-only set of auto-text sources used by this output.</summary>
    internal IReadOnlyCollection<AutoTextOutputSource> TextSources { get; }

    /// <summary>Read-only set of auto-hatch slot/verified-geometry sources.</summary>
    internal IReadOnlyCollection<AutoHatchOutputSource> HatchSources { get; }

    /// <summary>Read-only set of generic object output sources.</summary>
    public IReadOnlyCollection<ProductionLogObjectSource> ObjectSources { get; }

    /// <summary>Maximum engraving passes used by the output; 0 means unknown/none.</summary>
    public int MarkingPasses { get; }

    private MarkOutputAttribution(
        AutoTextOutputSource[] texts,
        AutoHatchOutputSource[] hatches,
        ProductionLogObjectSource[] objects,
        int markingPasses)
    {
        TextSources = texts;
        HatchSources = hatches;
        ObjectSources = Array.AsReadOnly(objects);
        MarkingPasses = markingPasses;
    }

    /// <summary>Captures effective output attribution from a complete plan.</summary>
    public static MarkOutputAttribution Capture(
        IEnumerable<TELVIBEXPenGroup>? groups)
        => CaptureTracks(groups?.Where(group => group?.Tracks != null)
            .SelectMany(group => group.Tracks!));

    /// <summary>
    /// Null outputs and a null sequence are skipped. Sources are unioned and passes take the
    /// maximum, not the sum.
    /// </summary>
    public static MarkOutputAttribution Combine(
        IEnumerable<MarkOutputAttribution?>? outputs)
    {
        var collector = new Collector();
        foreach (var output in outputs ?? Enumerable.Empty<MarkOutputAttribution?>())
            collector.AddOutput(output);
        return collector.Capture();
    }

    /// <summary>
    /// A null or empty track sequence yields an empty result with MarkingPasses 0.
    /// </summary>
    internal static MarkOutputAttribution CaptureTracks(
        IEnumerable<LaserTrack>? tracks)
    {
        var collector = new Collector();
        foreach (var track in tracks ?? Enumerable.Empty<LaserTrack>())
            collector.Add(track);
        return collector.Capture();
    }

    /// <summary>
    /// Rewrites the auto-text sources of newly captured array-copy tracks so row k
    /// owns k multiples of each serial configuration's stride while preserving all
    /// non-counting rows. The caller must invoke this only on a standalone copy,
    /// never on the source result returned from ordinary dispatch.
    /// </summary>
    internal static void OffsetSerialArrayCopy(
        IEnumerable<LaserTrack> tracks,
        int copyIndex,
        IReadOnlyDictionary<Core.Shapes.AutoTextConfig, int> strides)
    {
        // Keyed by reference, so a source shared by several tracks becomes one shared copy. The
        // Collector then still counts it once.
        var replacements = new Dictionary<AutoTextOutputSource, AutoTextOutputSource>(
            ReferenceEqualityComparer.Instance);

        foreach (var track in tracks)
        {
            // Null tracks and tracks without auto-text sources keep their state.
            if (track?.AutoTextOutputSources == null) continue;
            var copied = new List<AutoTextOutputSource>(track.AutoTextOutputSources.Count);
            foreach (var source in track.AutoTextOutputSources)
            {
                if (!replacements.TryGetValue(source, out var replacement))
                    replacements.Add(source, replacement =
                        source.ForArrayCopy(copyIndex, strides));
                copied.Add(replacement);
            }
            // Mutates the track in place. Calling this twice on the same tracks offsets twice.
            track.AutoTextOutputSources = copied.ToArray();
        }
    }

    /// <summary>
    /// Object sources compare by Equals. Auto-text lists compare as sets of equal size, ignoring
    /// order. Hatches must be the same instance, or two non-aggregate sources with the same owner
    /// and snapshot references. Aggregates match only as the same instance.
    /// </summary>
    internal static bool SameSources(LaserTrack first, LaserTrack second)
    {
        if (!Equals(first?.ObjectOutputSource, second?.ObjectOutputSource))
            return false;

        var a = first?.AutoTextOutputSources;
        var b = second?.AutoTextOutputSources;
        if (!ReferenceEquals(a, b) && (a == null || b == null || a.Count != b.Count ||
            a.Any(source => !b.Contains(source))))
        {
            return false;
        }

        var firstAggregates = first?.AggregateAutoHatchOutputSources;
        var secondAggregates = second?.AggregateAutoHatchOutputSources;
        if (!ReferenceEquals(firstAggregates, secondAggregates) &&
            (firstAggregates == null || secondAggregates == null ||
                firstAggregates.Count != secondAggregates.Count ||
                firstAggregates.Any(source => !secondAggregates.Contains(source))))
        {
            return false;
        }

        var firstHatch = first?.AutoHatchOutputSource;
        var secondHatch = second?.AutoHatchOutputSource;
        return ReferenceEquals(firstHatch, secondHatch) ||
            (firstHatch != null && secondHatch != null && !firstHatch.IsAggregate &&
                !secondHatch.IsAggregate && ReferenceEquals(firstHatch.Owner, secondHatch.Owner) &&
                ReferenceEquals(firstHatch.SlotSnapshot, secondHatch.SlotSnapshot));
    }

    public sealed class Collector
    {
        /// <summary>
        /// Reference sets count a source shared across tracks once. Distinct array-copy
        /// replacements stay separate even with equal contents.
        /// </summary>
        private readonly HashSet<AutoTextOutputSource> _texts =
            new(ReferenceEqualityComparer.Instance);
        private readonly HashSet<AutoHatchOutputSource> _hatches =
            new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Default equality, so equal object sources collapse into one.
        /// </summary>
        private readonly HashSet<ProductionLogObjectSource> _objects = new();
        private int _markingPasses;

        public void Add(LaserTrack track)
        {
            // Wait, output-write, delay-only and pointless tracks emit no marks, so they add
            // neither sources nor passes.
            if (track == null || track.IsInputWait || track.IsOutputWrite || track.IsDelayOnly ||
                track.Points?.Count is not > 0)
                return;

            // Passes take the maximum over tracks, not the sum.
            _markingPasses = Math.Max(_markingPasses, MarkingPassCount.ForTrack(track));
            if (track.ObjectOutputSource != null)
                _objects.Add(track.ObjectOutputSource);
            if (track.AutoTextOutputSources != null)
                _texts.UnionWith(track.AutoTextOutputSources);
            if (track.AutoHatchOutputSource != null)
                _hatches.Add(track.AutoHatchOutputSource);
            if (track.AggregateAutoHatchOutputSources != null)
                _hatches.UnionWith(track.AggregateAutoHatchOutputSources);
        }

        public void AddOutput(MarkOutputAttribution? output)
        {
            if (output == null) return;
            _texts.UnionWith(output.TextSources);
            _hatches.UnionWith(output.HatchSources);
            _objects.UnionWith(output.ObjectSources);
            _markingPasses = Math.Max(_markingPasses, output.MarkingPasses);
        }

        /// <summary>
        /// Snapshots the sets into arrays, so later Add calls do not change earlier results.
        /// </summary>
        public MarkOutputAttribution Capture() => new(
            _texts.ToArray(),
            _hatches.ToArray(),
            _objects.ToArray(),
            _markingPasses);
    }
}
