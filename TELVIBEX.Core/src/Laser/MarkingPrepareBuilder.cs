/*
 * Builds per-group geometry statistics from prepared pen groups, and tracks which hatch-fill
 * configs should advance their automatic rotation after a successful mark. Collect walks each
 * group's tracks and points once, summing counts and growing a bounding box from finite points
 * only. AutoRotateHatchMarkingState gathers configs from marked shapes and from hatch sources
 * attributed to converted and enabled tracks. A config seen in converted output stays selected
 * only while it is captured and owned by an advancing enabled source. Advancing applies each
 * selected config once, completes the state and invalidates the recorded root shapes.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Laser
{
    /// <summary>
    /// Immutable statistics collected from prepared pen groups.
    /// </summary>
    public sealed class MarkBuildStatistics
    {
        public int PenGroupCount => Groups.Count;
        public long TrackCount { get; private set; }
        public long PointCount { get; private set; }
        public IReadOnlyList<MarkPenGroupStatistics> Groups { get; private set; } = Array.Empty<MarkPenGroupStatistics>();

        /// <summary>
        /// Null or empty input gives zero counts and an empty group list.
        /// </summary>
        public static MarkBuildStatistics Collect(IReadOnlyList<TELVIBEXPenGroup>? groups)
        {
            var result = new MarkBuildStatistics();
            if (groups is null || groups.Count == 0) return result;
            var values = new List<MarkPenGroupStatistics>(groups.Count);
            long trackCount = 0;
            long pointCount = 0;
            // One entry is made for every input slot, null groups included, so GroupIndex always
            // matches the input index.
            for (int index = 0; index < groups.Count; index++)
            {
                var source = groups[index];
                var stats = new MarkPenGroupStatistics
                {
                    GroupIndex = index,
                    Label = source?.Label,
                    JitterRadius = source?.JitterEnabled == true
                        ? Math.Max(0, source.JitterDiameterMm ?? 0) * 0.5
                        : 0,
                };
                if (source?.Tracks is not null)
                {
                    // TrackCount includes null and empty tracks, while PointCount counts only
                    // points.
                    stats.TrackCount = source.Tracks.Count;
                    trackCount += source.Tracks.Count;
                    foreach (var track in source.Tracks)
                    {
                        if (track?.Points is null || track.Points.Count == 0) continue;
                        stats.PointCount += track.Points.Count;
                        pointCount += track.Points.Count;
                        foreach (var point in track.Points)
                        {
                            // NaN or infinite coordinates set the flag and are left out of the
                            // bounds.
                            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                            {
                                stats.HasInvalidPoint = true;
                                continue;
                            }
                            // The first finite point seeds both corners, so the bounds are never
                            // compared against the default zeros; for example, points (5,2) and
                            // (3,7) give X 3 to 5 and Y 2 to 7.
                            if (!stats.HasFinitePoint)
                            {
                                stats.MinX = stats.MaxX = point.X;
                                stats.MinY = stats.MaxY = point.Y;
                                stats.HasFinitePoint = true;
                            }
                            else
                            {
                                stats.MinX = Math.Min(stats.MinX, point.X);
                                stats.MinY = Math.Min(stats.MinY, point.Y);
                                stats.MaxX = Math.Max(stats.MaxX, point.X);
                                stats.MaxY = Math.Max(stats.MaxY, point.Y);
                            }
                        }
                    }
                }
                values.Add(stats);
            }
            result.TrackCount = trackCount;
            result.PointCount = pointCount;
            result.Groups = values;
            return result;
        }
    }

    /// <summary>Per-pen-group geometry envelope.</summary>
    public sealed class MarkPenGroupStatistics
    {
        public int GroupIndex { get; internal set; }
        public string? Label { get; internal set; }
        public long TrackCount { get; internal set; }
        public long PointCount { get; internal set; }
        /// <summary>
        /// When false, the four bound values stay zero and describe no geometry.
        /// </summary>
        public bool HasFinitePoint { get; internal set; }
        public bool HasInvalidPoint { get; internal set; }
        public double MinX { get; internal set; }
        public double MinY { get; internal set; }
        public double MaxX { get; internal set; }
        public double MaxY { get; internal set; }

        /// <summary>Jitter diameter / 2, or zero when jitter is disabled.</summary>
        public double JitterRadius { get; internal set; }
    }

    /// <summary>Tracks hatch fills whose automatic rotation advances after a successful mark.</summary>
    public sealed class AutoRotateHatchMarkingState
    {
        /// <summary>
        /// Empty means no config is currently selected to advance.
        /// </summary>
        public bool IsEmpty => _Configs.Count == 0;
        /// <summary>
        /// Configs seen from marked shapes, stage output or converted output; a config found in
        /// converted output is kept only if it is also here.
        /// </summary>
        readonly HashSet<EngravingConfig> _CapturedConfigs = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Owners of hatch sources in converted tracks; only these configs are added or removed by
        /// RebuildKnownOutputConfigs.
        /// </summary>
        readonly HashSet<EngravingConfig> _KnownOutputConfigs = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Hatch sources from enabled tracks, later narrowed to those in the successful output.
        /// </summary>
        readonly HashSet<AutoHatchOutputSource> _OutputSources = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Configs that will advance.
        /// </summary>
        readonly HashSet<EngravingConfig> _Configs = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Shapes invalidated after advancing.
        /// </summary>
        readonly HashSet<Shapes.Shape> _RootShapes = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Configs reached through staged enabled tracks with an advancing source; membership is
        /// passed to each config when it advances.
        /// </summary>
        readonly HashSet<EngravingConfig> _StageOutputConfigs = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Once set, RecordMarkedShape, RecordOutputSources and both advance methods return early.
        /// </summary>
        bool _Completed;

        internal void RecordMarkedShape(Shapes.Shape shape)
        {
            if (_Completed || shape is null) return;
            var configs = new HashSet<EngravingConfig>(ReferenceEqualityComparer.Instance);
            AutoRotateHatchShapeTraversal.CollectEnabledConfigs(shape, configs);
            // Only enabled configs under the shape that still participate for that shape are kept;
            // if none remain, the shape is not recorded as a root.
            configs.RemoveWhere(config => !ObjectMarkingParticipation.ConfigParticipates(shape, config));
            if (configs.Count == 0) return;
            foreach (var config in configs)
            {
                _Configs.Add(config);
                _CapturedConfigs.Add(config);
            }
            _RootShapes.Add(shape);
        }
        internal void RecordOutputSources(
            Shapes.Shape? shape,
            IEnumerable<LaserTrack>? convertedTracks,
            IEnumerable<LaserTrack>? enabledTracks)
        {
            if (_Completed) return;
            // Every converted hatch owner becomes known, whether or not its source advances.
            _KnownOutputConfigs.UnionWith(MarkOutputAttribution
                .CaptureTracks(convertedTracks).HatchSources
                .Select(static source => source.Owner));
            // Materialized because the enabled tracks are enumerated twice.
            var enabled = enabledTracks?.ToArray() ?? Array.Empty<LaserTrack>();
            foreach (var stageConfig in MarkOutputAttribution.CaptureTracks(
                         enabled.Where(static track => track?.EngravingStage is not null))
                     .HatchSources.Where(static source => source.Advances)
                     .Select(static source => source.Owner))
            {
                _StageOutputConfigs.Add(stageConfig);
                _CapturedConfigs.Add(stageConfig);
            }
            // The stage set is cumulative, so the shape is recorded as a root whenever any stage
            // config has been seen so far, not only in this call.
            if (_StageOutputConfigs.Count > 0 && shape is not null) _RootShapes.Add(shape);
            _OutputSources.UnionWith(MarkOutputAttribution.CaptureTracks(enabled).HatchSources);
            // Recomputed on every record, so the selection reflects all output seen so far.
            RebuildKnownOutputConfigs();
        }
        internal void RecordAttributedOutput(
            Shapes.Shape? shape,
            IEnumerable<LaserTrack>? convertedTracks,
            IEnumerable<LaserTrack>? enabledTracks)
        {
            // Materialized so the same tracks feed both the attribution here and
            // RecordOutputSources.
            var converted = convertedTracks?.ToArray() ?? Array.Empty<LaserTrack>();
            var attribution = MarkOutputAttribution.CaptureTracks(converted);
            // These owners are captured before RecordOutputSources runs, so the rebuild keeps them
            // when their sources advance.
            foreach (var source in attribution.HatchSources)
                _CapturedConfigs.Add(source.Owner);
            if (attribution.HatchSources.Count > 0 && shape is not null) _RootShapes.Add(shape);
            RecordOutputSources(shape, converted, enabledTracks);
        }

        void RebuildKnownOutputConfigs()
        {
            var enabledOutputs = new HashSet<EngravingConfig>(_OutputSources
                .Where(static source => source.Advances)
                .Select(static source => source.Owner), ReferenceEqualityComparer.Instance);
            foreach (var config in _KnownOutputConfigs)
            {
                // For example, a captured config whose sources never advance is removed, even if
                // RecordMarkedShape added it.
                if (_CapturedConfigs.Contains(config) && enabledOutputs.Contains(config)) _Configs.Add(config);
                else _Configs.Remove(config);
            }
        }

        public void AdvanceAfterSuccessfulMark(MarkOutputAttribution output)
        {
            ArgumentNullException.ThrowIfNull(output);
            if (_Completed) return;
            // Keeps only sources that were in the successful output, so the rebuild drops configs
            // whose output did not reach the laser.
            _OutputSources.IntersectWith(output.HatchSources);
            RebuildKnownOutputConfigs();
            AdvanceAfterSuccessfulMark();
        }

        /// <summary>Advances fills that actually entered an executable laser output.</summary>
        public void AdvanceAfterSuccessfulMark()
        {
            if (_Completed) return;
            foreach (var config in _Configs)
                config.AdvanceAutoRotateAfterSuccessfulMark(_StageOutputConfigs.Contains(config));
            // Completing here makes advancing happen at most once for this state.
            _Completed = true;
            // Each recorded root shape is invalidated after its configs have advanced.
            foreach (var shape in _RootShapes) shape?.Invalidate();
        }
    }
}
