/*
 * Captures the output settings of the layer that owns a Body, and decides which bodies and laser
 * tracks reach laser output. CaptureOwned finds the body's layer in its Model and stores its
 * position, IO settings and output flag in an immutable record. LayerIoSnapshotScope stacks scopes
 * per thread so that a body captured once keeps returning the same record, and bodies on the same
 * layer share one record. LayerOutputPolicy drops tracks whose captured source has output
 * disabled, and drops bodies whose current layer has output disabled; AllowsCurrentSelection
 * applies the body check only while an output-selection scope is entered on the current async
 * flow.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using TELVIBEX.Core.Topology;
namespace TELVIBEX.Core.Laser
{
    /// <summary>
    /// Immutable settings taken from a Body's owning layer.
    /// </summary>
    public sealed record LayerIoSource(
        Guid DocumentId,
        Guid LayerId,
        int LayerNumber,
        string? LayerName,
        LayerIoSettings Settings,
        bool IsOutputEnabled = true)
    {
        /// <summary>
        /// Gives each Layer object one identity token for as long as that layer lives, without
        /// keeping it alive, so records captured from the same layer at different times carry the
        /// same token.
        /// </summary>
        static readonly ConditionalWeakTable<Topology.Layer, object> OwnerIdentities = new();

        /// <summary>
        /// Left out of JSON because it only identifies a layer object in memory.
        /// </summary>
        [JsonIgnore]
        internal object? OwnerIdentity { get; private init; }

        internal static LayerIoSource? CaptureOwned(Body? body)
        {
            // A body with no owner document, or an owner that is not a Model, has no layer source.
            if (body?.OwnerDocument is not Model model) return null;
            var layer = model.Layers.Find(body.LayerId);
            // The number is the layer's index in the model's enumeration order, found by reference
            // match; for example, the third layer gets 2. If Find returns null or a layer not in
            // the list, nothing matches and null is returned.
            int layerNumber = 0;
            foreach (var candidate in model.Layers)
            {
                if (ReferenceEquals(candidate, layer))
                    return new LayerIoSource(
                        model.Guid,
                        layer.Guid,
                        layerNumber,
                        layer.Name,
                        layer.IoSettings,
                        layer.IsOutputEnabled)
                    { OwnerIdentity = OwnerIdentities.GetValue(layer, static _ => new object()) };
                layerNumber++;
            }
            return null;
        }
    }

    /// <summary>Synchronously reuses stored owner sources for an existing Body object.</summary>
    internal sealed class LayerIoSnapshotScope : IDisposable
    {
        /// <summary>
        /// True when at least one captured source has its IO settings enabled.
        /// </summary>
        internal bool HasEnabled { get; }
        /// <summary>
        /// Thread-static, so each thread has its own innermost scope, and code running on another
        /// thread does not see it.
        /// </summary>
        [ThreadStatic] static LayerIoSnapshotScope? _current;
        readonly LayerIoSnapshotScope? _previous;
        /// <summary>
        /// Keyed by reference, so distinct Body objects stay separate even if they compare equal;
        /// null sources are stored too, so a body known to have no layer is not captured again.
        /// </summary>
        readonly Dictionary<Body, LayerIoSource?> _sources = new(ReferenceEqualityComparer.Instance);
        bool _disposed;

        internal LayerIoSnapshotScope(IEnumerable<Body?>? bodies)
        {
            // The enclosing scope is saved before this one becomes current, so Dispose can restore
            // it.
            _previous = _current;
            var captured = new Dictionary<object, LayerIoSource?>(ReferenceEqualityComparer.Instance);
            foreach (var body in bodies ?? Enumerable.Empty<Body?>())
            {
                // Repeated bodies are skipped, and the first capture is kept.
                if (body is null || _sources.ContainsKey(body)) continue;
                // A capture already held by an enclosing scope is reused before reading the layer
                // again.
                if (_previous is null || !_previous.TryFind(body, out var inherited))
                    inherited = LayerIoSource.CaptureOwned(body);
                if (inherited is not null)
                {
                    // A record without an owner identity is deduplicated by the record instance
                    // itself.
                    object identity = inherited.OwnerIdentity ?? inherited;
                    // Bodies on the same layer end up sharing the first record captured for that
                    // layer.
                    if (captured.TryGetValue(identity, out var shared)) inherited = shared;
                    else captured.Add(identity, inherited);
                    HasEnabled |= inherited.Settings.IsEnabled;
                }
                _sources.Add(body, inherited);
            }
            // The scope becomes current only after all bodies are captured.
            _current = this;
        }

        bool TryFind(Body? body, out LayerIoSource? source)
        {
            source = null;
            if (body is not null && _sources.TryGetValue(body, out source)) return true;
            // The search moves outward through enclosing scopes; if no scope holds the body, it
            // returns false with a null source.
            return _previous?.TryFind(body, out source) == true;
        }

        /// <summary>
        /// Outside any scope, or for a body that no scope captured, the layer is read live.
        /// </summary>
        internal static LayerIoSource? Capture(Body? body)
        {
            var scope = _current;
            return scope is not null && scope.TryFind(body, out var source)
                ? source
                : LayerIoSource.CaptureOwned(body);
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so the enclosing scope is restored only once.
            if (_disposed) return;
            _disposed = true;
            _current = _previous;
        }
    }

    /// <summary>
    /// Removes tracks whose owning-layer snapshot has output disabled. Tracks without a
    /// layer source remain marked.
    /// </summary>
    public static class LayerOutputPolicy
    {
        /// <summary>
        /// AsyncLocal, so the flag follows the async flow that entered selection, unlike the
        /// thread-static snapshot scope.
        /// </summary>
        static readonly AsyncLocal<bool> SelectingOutput = new();

        sealed class OutputSelectionScope : IDisposable
        {
            /// <summary>
            /// The field initializer runs before the constructor body, so the prior flag is saved
            /// before it is set to true; Dispose restores it, which lets scopes nest.
            /// </summary>
            readonly bool _previous = SelectingOutput.Value;
            bool _disposed;
            internal OutputSelectionScope() => SelectingOutput.Value = true;
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                SelectingOutput.Value = _previous;
            }
        }

        /// <summary>
        /// Outside a selection scope every body is allowed, null included.
        /// </summary>
        public static bool AllowsCurrentSelection(Body? body)
            => !SelectingOutput.Value || IsEnabled(body);
        public static IDisposable EnterOutputSelection() => new OutputSelectionScope();

        /// <summary>
        /// Returns the same list instance when no track is disabled, and a new filtered list
        /// otherwise; null stays null.
        /// </summary>
        public static List<LaserTrack>? FilterTracks(List<LaserTrack>? tracks)
            => tracks?.Any(TrackOutputDisabled) == true
                ? tracks.Where(track => !TrackOutputDisabled(track)).ToList()
                : tracks;

        /// <summary>
        /// Only an explicit false counts, so a null track or a track without a source is kept.
        /// </summary>
        static bool TrackOutputDisabled(LaserTrack? track)
            => track?.LayerIoSource?.IsOutputEnabled == false;

        public static IReadOnlyList<TELVIBEXPenGroup>? FilterGroups(IReadOnlyList<TELVIBEXPenGroup>? groups)
        {
            if (groups is null || !groups.Any(group => group?.Tracks?.Any(TrackOutputDisabled) == true))
                return groups;
            // Null groups are dropped, each remaining group is rebuilt with its filtered tracks,
            // and groups left empty are removed; for example, a group whose three tracks are all
            // disabled disappears.
            return groups
                .Where(group => group is not null)
                .Select(group => group!.WithTracks(FilterTracks(group.Tracks) ?? new List<LaserTrack>()))
                .Where(group => group.Tracks.Count > 0)
                .ToArray();
        }

        /// <summary>
        /// A null body is disabled; a body without a Model owner, or whose layer id is not found,
        /// counts as enabled.
        /// </summary>
        public static bool IsEnabled(Body? body)
            => body is not null && (body.OwnerDocument is Model model
               ? model.Layers.Find(body.LayerId)?.IsOutputEnabled ?? true
               : true);

        /// <summary>
        /// Uses the live layer state, not a captured source, and returns the input unchanged when
        /// every body passes.
        /// </summary>
        public static IReadOnlyList<Body> Filter(IReadOnlyList<Body> bodies)
            => bodies is null || bodies.All(IsEnabled) ? bodies : bodies.Where(IsEnabled).ToArray();
    }
}
