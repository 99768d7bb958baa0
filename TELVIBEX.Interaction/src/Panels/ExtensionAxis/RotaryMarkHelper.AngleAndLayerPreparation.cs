/*
 * Prepares rotary marking workpieces from a list of bodies, one path for angle marking and one for
 * layer marking. Both paths filter the bodies and prepare their auto text under a layer snapshot.
 * They then turn the bodies into pen groups of tracks with BuildItemTrackGroups and record which
 * tracks each source produced, for the auto text state and the auto-rotate hatch state. That state
 * is bundled into a PreparedWorkpieceOutput. Unless it defers history, CompilePlanHistoryAsync
 * compiles the output attribution of every plan on the board before the workpiece is returned. If
 * any step throws, the auto text state is disposed and the exception is rethrown.
 */
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    public static partial class RotaryMarkHelper
    {
        /// <summary>
        /// Angle marking either plans each mark item separately (byGraphic) or plans all items in
        /// one batch; area goes only to the centering step and may be null.
        /// </summary>
        public static async Task<IRotAngleMarkWorkpiece> PrepareAngleMarkWorkpieceAsync(
            IReadOnlyList<Body> bodies,
            bool byGraphic,
            RotaryWorkArea? area,
            ExtensionAxisConfig config,
            CancellationToken ct)
        {
            bodies = LayerOutputPolicy.Filter(bodies);
            var autoTextMarking = new AutoTextMarkingState();
            try
            {
                ct.ThrowIfCancellationRequested();
                using var snapshotScope = new LayerIoSnapshotScope(bodies);
                // The set compares config instances by reference, not by value, and it is shared
                // across every body's preparation call.
                var preparedAutoTexts = new HashSet<AutoTextConfig>(ReferenceEqualityComparer.Instance);
                foreach (var body in bodies)
                {
                    ct.ThrowIfCancellationRequested();
                    MarkJobBuilder.PrepareBodyAutoText(body, preparedAutoTexts, autoTextMarking);
                }

                var uncentered = byGraphic
                    ? RotAngleMarkPanelViewModel.BuildUncenteredMarkItems(bodies)
                    : RotAngleMarkPanelViewModel.BuildUncenteredBatchMarkItems(bodies);
                // The uncentered list is kept because its tracks, not the centered ones, are
                // recorded as converted output below.
                var markItems = RotAngleMarkPanelViewModel.CenterOriginalItemsAfterClipping(uncentered, area);
                // Pens is null when there is no current context or document, and it is passed on
                // to BuildItemTrackGroups as it is.
                var pens = CoreContext.Current?.Document?.Pens;
                List<IReadOnlyList<TELVIBEXPenGroup>> plans = [];
                // Example: three items by graphic give three plans of one item each; as a batch
                // they give one plan, and no items give no plan at all.
                if (byGraphic)
                {
                    foreach (var item in markItems)
                        plans.Add(BuildItemTrackGroups(
                            new[] { item },
                            pens,
                            config,
                            LaserDeviceState.CurrentType,
                            $"RotAngle item {item.Name}",
                            useCoreLegacyParameters: false,
                            isPreview: false));
                }
                else if (markItems.Count > 0)
                {
                    plans.Add(BuildItemTrackGroups(
                        markItems,
                        pens,
                        config,
                        LaserDeviceState.CurrentType,
                        "RotAngle batch",
                        useCoreLegacyParameters: false,
                        isPreview: false));
                }

                var completeTracks = plans
                    .SelectMany(plan => plan)
                    .SelectMany(group => group.Tracks)
                    .ToArray();
                // Auto text is given both the tracks that were converted and the tracks that made
                // it into any plan.
                autoTextMarking.RecordOutputSources(
                    shape: null,
                    includedTexts: null,
                    convertedTracks: uncentered.SelectMany(item => item.Tracks),
                    enabledTracks: completeTracks);
                var flattenedAutoRotateHatchs = new AutoRotateHatchMarkingState();
                // Each body is credited only with the tracks of items whose Source is that body.
                foreach (var body in bodies)
                    flattenedAutoRotateHatchs.RecordAttributedOutput(
                        body.Shape,
                        uncentered.Where(item => item.Source == body).SelectMany(item => item.Tracks),
                        completeTracks);
                var prepared = new PreparedWorkpieceOutput(
                    plans,
                    autoTextMarking,
                    flattenedAutoRotateHatchs,
                    ct);
                // The snapshot scope ends before the history is awaited, while the using
                // declaration still covers any throw before this point.
                snapshotScope.Dispose();
                // The history of every plan's output, compiled on the board before anything is sent.
                Task<MarkOutputAttribution?> ExportMatrixRecipeAsync() => CompilePlanHistoryAsync(plans, ct);
                // When the prepared output needs deferred history, nothing is compiled here.
                if (!prepared.NeedsDeferredHistory)
                    await RotaryCc3dOutputHost.PrepareHistoryAsync(
                        autoTextMarking,
                        ExportMatrixRecipeAsync,
                        ct);

                // In batch mode only the first item is reported as marked, though the single plan
                // covers every item; three batch items give a markedItems of one.
                var markedItems = byGraphic || markItems.Count == 0
                    ? markItems
                    : [markItems[0]];
                return new AngleWorkpiece(markedItems, plans, prepared);
            }
            catch
            {
                // On success the auto text state is not disposed here because
                // PreparedWorkpieceOutput holds it; any failure, cancellation included, disposes
                // it before rethrowing.
                autoTextMarking.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Layer marking converts each body straight to tracks, with no clipping, centering or
        /// cylindrical config; layerCount and transform are only handed to the LayerWorkpiece.
        /// </summary>
        public static async Task<ILayerMarkWorkpiece> PrepareLayerMarkWorkpieceAsync(
            IReadOnlyList<Body> bodies,
            int layerCount,
            Func<int, Trsf> transform,
            CancellationToken ct)
        {
            bodies = LayerOutputPolicy.Filter(bodies);
            var autoTextMarking = new AutoTextMarkingState();
            try
            {
                ct.ThrowIfCancellationRequested();
                using var snapshotScope = new LayerIoSnapshotScope(bodies);
                var preparedAutoTexts = new HashSet<AutoTextConfig>(ReferenceEqualityComparer.Instance);
                foreach (var body in bodies)
                {
                    ct.ThrowIfCancellationRequested();
                    MarkJobBuilder.PrepareBodyAutoText(body, preparedAutoTexts, autoTextMarking);
                }

                var converter = new SketchConverter();
                // ToArray converts each body once, so the same track sequences feed the pen groups
                // and both recording steps.
                var converted = bodies.Select(body => (
                    body,
                    tracks: converter.ConvertBodyToTracks(body))).ToArray();
                var pens = CoreContext.Current?.Document?.Pens;
                // The groups of all bodies go into one list, which becomes the single plan of the
                // layer output.
                var groups = new List<TELVIBEXPenGroup>();
                foreach (var (body, tracks) in converted)
                {
                    ct.ThrowIfCancellationRequested();
                    groups.AddRange(BuildItemTrackGroups(
                        new[]
                        {
                            new RotAngleMarkItem
                            {
                                Source = body,
                                SourceShape = body.Shape,
                                PenIndex = body.PenNumber,
                                Tracks = tracks,
                                Name = body.Name
                            }
                        },
                        pens,
                        cylindricalConfig: null,
                        laserType: LaserDeviceState.CurrentType,
                        labelPrefix: "Layer artwork",
                        useCoreLegacyParameters: false,
                        isPreview: false));
                }

                var completeTracks = groups.SelectMany(group => group.Tracks).ToArray();
                autoTextMarking.RecordOutputSources(
                    shape: null,
                    includedTexts: null,
                    convertedTracks: converted.SelectMany(source => source.tracks),
                    enabledTracks: completeTracks);
                var flattenedAutoRotateHatchs = new AutoRotateHatchMarkingState();
                foreach (var source in converted)
                    flattenedAutoRotateHatchs.RecordAttributedOutput(
                        source.body.Shape,
                        source.tracks,
                        completeTracks);
                var prepared = new PreparedWorkpieceOutput(
                    new[] { groups },
                    autoTextMarking,
                    flattenedAutoRotateHatchs,
                    ct);
                // The workpiece is built before the snapshot ends and before any history is
                // compiled.
                var piece = new LayerWorkpiece(layerCount, transform, groups, prepared);
                snapshotScope.Dispose();
                // The history of the layer's output, compiled on the board before anything is sent.
                Task<MarkOutputAttribution?> ExportMatrixRecipeAsync() => CompilePlanHistoryAsync([groups], ct);
                if (!prepared.NeedsDeferredHistory)
                    await RotaryCc3dOutputHost.PrepareHistoryAsync(
                        autoTextMarking,
                        ExportMatrixRecipeAsync,
                        ct);
                return piece;
            }
            catch
            {
                autoTextMarking.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Compiles the output attribution of planned submissions on the board, one plan after the
        /// other; one plan without attribution leaves the whole history unknown (null).
        /// </summary>
        private static async Task<MarkOutputAttribution?> CompilePlanHistoryAsync(
            IEnumerable<IReadOnlyList<TELVIBEXPenGroup>> plans, CancellationToken ct)
        {
            // Without an active board session the compilation cannot run, so it throws with a
            // localized message instead of returning null.
            var session = RotaryCc3dOutputHost.Session ?? throw new InvalidOperationException(
                Resources.Localization.AxisSettingsText.T("RotaryCc3dSessionRequired"));
            var collected = new MarkOutputAttribution.Collector();
            // Plans are compiled in turn; an empty sequence returns the capture of an empty
            // collector.
            foreach (var plan in plans)
            {
                var output = await session.CompileOutputAttributionAsync(plan, ct);
                // Any outputs already collected are dropped.
                if (output is null) return null;
                collected.AddOutput(output);
            }
            return collected.Capture();
        }
    }
}
