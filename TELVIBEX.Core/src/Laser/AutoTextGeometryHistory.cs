/*
 * Records which auto-text history entries belong to the Text shapes inside a shape while it is
 * converted or built, so they can be read back afterwards. Begin pushes a Scope onto a per-thread
 * chain, and Remember adds prepared values to the innermost scope. A completed scope merges its
 * values into its parent on Dispose, and a native scope also stores a snapshot keyed by its root's
 * DisplaySignature. MapDetached and PrepareOrderedDetached link detached copies back to their
 * original Text and config ids, so history is reported against the original. ForText and
 * ForAggregate look first in open scopes, then in matching snapshots, then in the last remembered
 * value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Laser;

internal static class AutoTextGeometryHistory
{
    /// <summary>
    /// Innermost open scope on this thread; outer scopes are reached through Previous.
    /// </summary>
    [ThreadStatic]
    private static Scope? _Current;
    /// <summary>
    /// Maps a detached copy to its first original and a detached-to-original config id map.
    /// </summary>
    private static readonly ConditionalWeakTable<Text, Origin> Origins = [];
    /// <summary>
    /// Snapshot from a successful native scope, used only while the root's DisplaySignature still
    /// equals Signature.
    /// </summary>
    private static readonly ConditionalWeakTable<Shape, Built> BuiltValues = [];
    private static readonly ConditionalWeakTable<Text, Prepared> LastValues = [];
    /// <summary>
    /// Detached copies whose content was fixed from a prepared value; their history is credited to
    /// Original.
    /// </summary>
    private static readonly ConditionalWeakTable<Text, Seed> Seeds = [];

    /// <summary>
    /// 描画テキストの確定時履歴を保持する参照。累積集合は所有せず、依存オブジェクトの寿命を延長しない。
    /// </summary>
    /// <param name="Text">変更前の文字列オブジェクト。</param>
    /// <param name="Entry">確定した履歴を元オブジェクトで参照する値。</param>
    internal sealed record Occurrence(Text Text, AutoTextHistoryEntry Entry);

    private sealed record Built(long Signature, Occurrence[] Values);
    private sealed record Prepared(PreparedAutoTextValue Value);
    private sealed record Seed(Text Original, PreparedAutoTextValue Value);
    private sealed record Origin(Text Original, IReadOnlyDictionary<Guid, Guid> ConfigIds);
    internal sealed class Scope : IDisposable
    {
        internal readonly Shape Root;
        internal readonly Scope? Previous;
        internal readonly Dictionary<(Text Text, string State), PreparedAutoTextValue> Frozen;
        /// <summary>
        /// Reference equality keeps two distinct Text objects with equal values apart.
        /// </summary>
        internal readonly Dictionary<Text, HashSet<AutoTextHistoryEntry>> Values = new(ReferenceEqualityComparer.Instance);
        private readonly bool _Native;
        private bool _Completed;
        private bool _Disposed;

        internal Scope(Shape root, bool native)
        {
            Root = root;
            _Native = native;
            Previous = _Current;
            // Nested scopes share the outer scope's Frozen dictionary instance, so a value frozen
            // inside one is reused by the outer scope and by its siblings.
            Frozen = Previous?.Frozen ?? new();
            _Current = this;
        }

        internal void Add(Text text, IEnumerable<AutoTextHistoryEntry>? entries)
        {
            if (entries == null)
            {
                return;
            }
            if (!Values.TryGetValue(text, out var set))
            {
                Values.Add(text, set = []);
            }
            // The set removes duplicate entries recorded more than once for the same text.
            set.UnionWith(entries);
        }

        internal void Add(IEnumerable<Occurrence> values)
        {
            foreach (var value in values)
            {
                Add(value.Text, [value.Entry]);
            }
        }

        /// <summary>
        /// Only native scopes touch BuiltValues; a failed build removes any earlier snapshot so it
        /// cannot be served as current.
        /// </summary>
        internal void Complete(bool success)
        {
            _Completed = success;
            if (!_Native)
            {
                return;
            }
            if (!success)
            {
                BuiltValues.Remove(Root);
                return;
            }
            // Flattens the per-text sets; for example, text A with two entries and text B with one
            // give three occurrences.
            var occurrences = Values
                .SelectMany(pair => pair.Value.Select(entry => new Occurrence(pair.Key, entry)))
                .ToArray();
            BuiltValues.AddOrUpdate(Root, new Built(Root.DisplaySignature, occurrences));
        }

        public void Dispose()
        {
            if (_Disposed)
            {
                return;
            }
            _Disposed = true;
            // Restores the parent directly rather than searching the chain, so scopes must be
            // disposed innermost first.
            _Current = Previous;
            // A scope that was never completed successfully, or has no parent, keeps its values to
            // itself.
            if (!_Completed || Previous == null)
            {
                return;
            }
            foreach (var pair in Values)
            {
                Previous.Add(pair.Key, pair.Value);
            }
        }
    }

    /// <summary>
    /// A container counts when any of its selected Text shapes would count on its own.
    /// </summary>
    private static bool IsEnabled(Shape shape)
    {
        if (shape is Text text)
        {
            return Seeds.TryGetValue(text, out _) ||
                (text.AutoTextEnabled && text.GetEffectiveAutoTextConfigs().Any(config => config?.RecordMarkingText ?? false));
        }
        return shape is Group2D or MatrixArrayShape or RingArrayShape &&
            ObjectProcessSelectionValues.Shapes(shape).OfType<Text>().Any(text =>
                Seeds.TryGetValue(text, out _) ||
                (text.AutoTextEnabled && text.GetEffectiveAutoTextConfigs().Any(config => config?.RecordMarkingText ?? false)));
    }

    internal static Scope? BeginConversion(Shape shape) => Begin(shape, native: false);
    internal static Scope? BeginMake(Shape shape) => Begin(shape, native: true);
    private static Scope? Begin(Shape shape, bool native)
        => shape != null && (_Current != null || IsEnabled(shape)) ? new Scope(shape, native) : null;

    /// <summary>
    /// Joins each effective config's serialized form with its prepared runtime key. Any change to
    /// either produces a new key, so a stale frozen value is not matched.
    /// </summary>
    internal static string State(Text text)
        => string.Join(
            "\n",
            text.GetEffectiveAutoTextConfigs().Select(config =>
                Common.Serialization.Serializer.Serialize(
                    config,
                    new Common.Serialization.SerializationContext(default(Common.Serialization.SerializationScope))) +
                "\n" + AutoTextMarkingState.PreparedRuntimeKey(config)));

    internal static bool TryFrozen(Text text, out PreparedAutoTextValue value)
    {
        value = default;
        return _Current != null &&
            text.AutoTextEnabled &&
            text.GetEffectiveAutoTextConfigs().Any(config => config?.RecordMarkingText ?? false) &&
            _Current.Frozen.TryGetValue((text, State(text)), out value) &&
            (ObjectEngravingStageConversion.Current == null || value.Segments != null);
    }

    internal static void Remember(Text text, PreparedAutoTextValue value)
    {
        // Three cases: a value with history is stored, a seeded copy credits its seed, and
        // anything else clears the last value.
        if (value.History?.Count > 0)
        {
            Origins.TryGetValue(text, out var origin);
            if (origin != null)
            {
                // Rewrites config ids from the detached copy back to the original; an entry with
                // detached id D, mapped to O, is stored with ConfigId O.
                value = value with { History = value.History.Select(entry => origin.ConfigIds.TryGetValue(entry.ConfigId, out var original) ? entry with { ConfigId = original } : entry).ToArray() };
            }
            LastValues.AddOrUpdate(text, new Prepared(value));
            if (_Current != null)
            {
                _Current.Frozen[(text, State(text))] = value;
                // History is credited to the first original, not to the detached copy.
                _Current.Add(origin?.Original ?? text, value.History);
            }
            return;
        }
        if (Seeds.TryGetValue(text, out var seed))
        {
            _Current?.Add(seed.Original, seed.Value.History);
            return;
        }
        LastValues.Remove(text);
    }

    internal static void MapDetached(
        Shape source,
        Common.Serialization.Reader reader)
    {
        // Each selected Text is matched to its detached counterpart by Guid through the reader.
        ProductionLogTextCapture.MapDetached(source, reader);
        object? instance = null;
        foreach (var text in ObjectProcessSelectionValues.Shapes(source).OfType<Text>())
        {
            if (!text.AutoTextEnabled && !Seeds.TryGetValue(text, out _))
            {
                continue;
            }
            var guid = text.Guid;
            if (!reader.TryGetInstance(ref guid, ref instance) ||
                instance is not Text detached)
            {
                continue;
            }
            var originalConfigs = text.GetEffectiveAutoTextConfigs().ToArray();
            var detachedConfigs = detached.GetEffectiveAutoTextConfigs().ToArray();
            // Configs are paired by index, up to the shorter list.
            for (var i = 0; i < Math.Min(originalConfigs.Length, detachedConfigs.Length); i++)
            {
                if (originalConfigs[i] != null && detachedConfigs[i] != null)
                {
                    AutoTextMarkingState.CopyPreparedRuntime(originalConfigs[i], detachedConfigs[i]);
                }
            }
            // The copied prepared runtime takes effect only after the detached text's runtime
            // state is invalidated.
            detached.InvalidateAutoTextRuntimeState();
            if (!IsEnabled(text))
            {
                continue;
            }
            if (Seeds.TryGetValue(text, out var seed))
            {
                Seeds.AddOrUpdate(detached, seed);
            }
            else
            {
                Origins.TryGetValue(text, out var origin);
                var map = new Dictionary<Guid, Guid>();
                for (var i = 0; i < Math.Min(originalConfigs.Length, detachedConfigs.Length); i++)
                {
                    if (originalConfigs[i] == null || detachedConfigs[i] == null) continue;
                    var originalId = originalConfigs[i].Id;
                    // When the original is itself a detached copy, its stable id is used, so a
                    // chain of copies resolves to the first original's ids.
                    map[detachedConfigs[i].Id] = origin?.ConfigIds.TryGetValue(originalId, out var stableId) == true ? stableId : originalId;
                }
                Origins.AddOrUpdate(detached, new Origin(origin?.Original ?? text, map));
            }
        }
    }

    /// <summary>
    /// Freezes a detached copy to the prepared value so it renders the same text as the original.
    /// </summary>
    internal static void PrepareOrderedDetached(Text detached, Text original, PreparedAutoTextValue value)
    {
        ProductionLogTextCapture.MapDetached(detached, original);
        detached.AutoTextEnabled = false;
        var originalConfigs = original.GetEffectiveAutoTextConfigs().ToArray();
        var detachedConfigs = detached.GetEffectiveAutoTextConfigs().ToArray();
        // With a serial number present, every other config becomes fixed text holding its prepared
        // segment while serial configs stay live. This requires one segment per config and equal
        // config counts, otherwise it throws.
        if (original.AutoTextEnabled && originalConfigs.Any(config => config?.Kind == AutoTextKind.SerialNumber))
        {
            if (value.Segments?.Count != originalConfigs.Length || detachedConfigs.Length != originalConfigs.Length)
                throw new InvalidOperationException("The prepared text segments could not be copied.");
            for (var i = 0; i < detachedConfigs.Length; i++)
            {
                if (detachedConfigs[i] == null) continue;
                if (originalConfigs[i]?.Kind == AutoTextKind.SerialNumber) continue;
                detachedConfigs[i].Kind = AutoTextKind.FixedText;
                detachedConfigs[i].Prefix = value.Segments[i];
                detachedConfigs[i].Suffix = "";
                detachedConfigs[i].UseCurrentUserName = false;
            }
            detached.AutoTextEnabled = true;
            return;
        }
        // Without a serial number, the whole content is fixed and auto-text stays disabled on the
        // copy.
        detached.TextContent = value.Content;
        if (value.History?.Count > 0)
        {
            Seeds.AddOrUpdate(detached, new Seed(original, value));
        }
    }

    /// <summary>
    /// Reuses a shape's snapshot in the current scope when its geometry signature has not changed.
    /// </summary>
    internal static void ObserveBRep(Shape shape)
    {
        if (_Current != null &&
            BuiltValues.TryGetValue(shape, out var built) &&
            built.Signature == shape.DisplaySignature)
        {
            _Current.Add(built.Values);
        }
    }

    internal static IReadOnlyList<AutoTextHistoryEntry> ForText(Text text)
    {
        for (var scope = _Current; scope != null; scope = scope.Previous)
        {
            // Only a scope rooted at this very text is trusted for its own values.
            if (ReferenceEquals(scope.Root, text) && scope.Values.TryGetValue(text, out var own))
            {
                return own.ToArray();
            }
        }
        if (BuiltValues.TryGetValue(text, out var built) &&
            built.Signature == text.DisplaySignature)
        {
            return built.Values.Where(value => ReferenceEquals(value.Text, text)).Select(value => value.Entry).Distinct().ToArray();
        }
        return LastValues.TryGetValue(text, out var last) ? last.Value.History.ToArray() : [];
    }

    internal static IReadOnlyList<AutoTextHistoryEntry> ForAggregate(Shape shape, Text text, bool native)
    {
        // In native mode, the snapshot is looked up on the stage conversion's geometry source
        // rather than on the shape itself.
        var source = native ? ObjectEngravingStageConversion.GeometrySource(shape) : shape;
        if (native &&
            BuiltValues.TryGetValue(source, out var built) &&
            built.Signature == source.DisplaySignature)
        {
            return built.Values.Where(value => ReferenceEquals(value.Text, text)).Select(value => value.Entry).Distinct().ToArray();
        }
        for (var scope = _Current; scope != null; scope = scope.Previous)
        {
            if (ReferenceEquals(scope.Root, shape) && scope.Values.TryGetValue(text, out var own))
            {
                return own.ToArray();
            }
        }
        // Falls back to the text's own scope, snapshot or last remembered value.
        return ForText(text);
    }
}
