/*
 * Tracks, per thread, which text content each Text object was built from while its geometry is
 * produced. Begin opens a Scope that stacks over any scope already open on the thread. Remember,
 * ObserveGeometry and ObserveNative add content to the innermost open scope whose target is the
 * same original Text, and a scope reports that content only if every observation agreed. Results
 * are cached in weak tables keyed by the geometry object or by the Text, so later builds that
 * reuse them replay the content. Origins maps detached copies back to their original so copies and
 * originals share scopes.
 */
using System.Runtime.CompilerServices;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Laser;

// The engraving batch and the planning primitive both receive a serialized snapshot of the
// document, so identifying Text by Guid cannot distinguish copies in briefly coexisting
// batches. Capture the observation per object identity instead.
internal static class ProductionLogTextCapture
{
    /// <summary>
    /// Observed content; null means nothing usable was observed or the observations disagreed.
    /// </summary>
    private sealed record Value(string Content);
    /// <summary>
    /// Cached native result paired with the DisplaySignature it was made for, so a later change to
    /// the Text invalidates it.
    /// </summary>
    private sealed record Native(long Signature, Value Value);
    /// <summary>
    /// Keyed by reference identity of the built geometry object; entries do not keep the geometry
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Value> Geometry = new();
    private static readonly ConditionalWeakTable<Text, Native> NativeGeometry = new();
    /// <summary>
    /// Each entry points straight at the oldest original, so lookups never follow a chain.
    /// </summary>
    private static readonly ConditionalWeakTable<Text, Origin> Origins = new();
    private sealed record Origin(Text Text);

    // Transfer observations only where source and copy are matched through the shared
    // instance map of the reader.
    internal static void MapDetached(
        Shape source,
        TELVIBEX.Common.Serialization.Reader reader)
    {
        // Only Text shapes under source whose Guid the reader resolves to a Text instance are
        // mapped.
        foreach (Text text in ObjectProcessSelectionValues.Shapes(source).OfType<Text>())
        {
            if (reader.TryGetInstance(text.Guid, out var instance)
                && instance is Text detached)
                MapDetached(detached, text);
        }
    }

    internal static void MapDetached(Text detached, Text original)
    {
        var oldest = Original(original);
        // Resolving through Original keeps chains one hop: if B was mapped to A and C is copied
        // from B, C maps to A, not B. A Text is never mapped to itself.
        if (detached is not null && oldest is not null && !ReferenceEquals(detached, oldest))
            Origins.AddOrUpdate(detached, new Origin(oldest));
    }

    private static Text? Original(Text? text) =>
        text is not null && Origins.TryGetValue(text, out var origin) ? origin.Text : text;

    /// <summary>
    /// ThreadStatic gives each thread its own scope stack, so builds on different threads never see
    /// each other's scopes.
    /// </summary>
    [ThreadStatic] private static Scope? _current;

    /// <summary>
    /// Returns null for non-Text sources; callers then have no scope to dispose.
    /// </summary>
    internal static Scope? Begin(Shape? source) =>
        source is Text text ? new Scope(Original(text)!) : null;

    internal static void Remember(Text? source, string? content)
    {
        if (_current is null)
            return;

        var target = Original(source);
        // Walks outward from the innermost scope and feeds only the nearest matching one; outer
        // scopes receive the result later through Commit.
        for (var scope = _current; scope is not null; scope = scope.Previous)
            if (ReferenceEquals(scope.Target, target))
            {
                scope.Add(content);
                return;
            }
    }

    internal static void ObserveGeometry(Text? source, object? geometry)
    {
        if (_current is null)
            return;

        // Geometry that was never cached reports null, which still counts as an observation and
        // conflicts with any non-null content already seen.
        Remember(
            source,
            geometry is not null && Geometry.TryGetValue(geometry, out var value)
                ? value.Content
                : null);
    }

    internal static void ObserveNative(Shape? source)
    {
        // Cached content is used only if DisplaySignature is unchanged since CompleteNative stored
        // it; otherwise null is recorded.
        if (_current is not Scope
            || source is not Text text)
            return;

        Remember(
            text,
            NativeGeometry.TryGetValue(text, out var value)
                && value.Signature == text.DisplaySignature
                    ? value.Value.Content
                    : null);
    }

    internal sealed class Scope : IDisposable
    {
        internal readonly Text? Target;
        internal readonly Scope? Previous;
        /// <summary>
        /// Once set, _conflict stays set for the life of the scope.
        /// </summary>
        private bool _observed, _conflict, _disposed;
        private string? _content;

        /// <summary>
        /// Example: Add("A") then Add("A") gives "A"; Add("A") then Add("B") gives null; no Add
        /// gives null.
        /// </summary>
        internal string? Content => _observed && !_conflict ? _content : null;

        internal Scope(Text? target)
        {
            Target = target;
            // Pushes this scope; Dispose pops it, so scopes must be disposed in reverse order of
            // creation.
            Previous = _current;
            _current = this;
        }

        internal void Add(string? content)
        {
            if (!_observed)
            {
                _observed = true;
                _content = content;
            }
            else if (!string.Equals(_content, content, StringComparison.Ordinal))
                _conflict = true;
        }

        internal void Commit()
        {
            // Hands this scope's result, possibly null, to the nearest enclosing scope for the
            // same target, so nested builds of one Text must agree with the outer build.
            for (var scope = Previous; scope is not null; scope = scope.Previous)
                if (ReferenceEquals(scope.Target, Target))
                {
                    scope.Add(Content);
                    return;
                }
        }

        internal void CacheGeometry(object? geometry)
        {
            if (geometry is null)
                return;
            // Caches Content before committing so a later build reusing this geometry replays the
            // same result through ObserveGeometry.
            Geometry.AddOrUpdate(geometry, new Value(Content));
            Commit();
        }

        internal void CompleteNative(Shape? source, bool success)
        {
            if (source is not Text text)
                return;
            // A failed native build drops any earlier cache entry so stale content cannot be
            // replayed.
            if (success)
            {
                NativeGeometry.AddOrUpdate(
                    text,
                    new Native(text.DisplaySignature, new Value(Content)));
                Commit();
            }
            else
                NativeGeometry.Remove(text);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            // The _disposed guard keeps a second Dispose from popping an outer scope.
            _current = Previous;
        }
    }
}
