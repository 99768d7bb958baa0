/*
 * Turns body geometry and supplementary ruler segment items into laser tracks and sends them to
 * the laser as process pen groups. The extract methods produce stitched flat tracks from bodies,
 * shapes or segment items, and item tracks are clipped against the rotary work area read from
 * RotaryCutContext. The marking methods clone and group tracks by pen, filter and stitch each
 * group, and can apply cylindrical projection before building process groups. MarkGroupsAsync then
 * sends those groups through an active rotary CC3D session if there is one, otherwise through a
 * SOLROVIA hardware service, otherwise by a send-then-mark pair on the generic hardware service.
 * TryResolveInternalRadii computes the work radius and contour radius for an internal hole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// Supplementary ruler rotary marking helper.
    /// Groups segment items by pen index, applies pen process params, injects, and marks.
    /// </summary>
    public static partial class RotaryMarkHelper
    {
        /// <summary>
        /// Core-level flat line extractor for all overload types.
        /// </summary>
        private static List<LaserTrack> ExtractVisibleLines(TELVIBEX.Core.Shapes.Shape shape, Input.DrawingViewport drawingViewport)
        {
            // A null shape gives an empty list instead of throwing, so callers can append the
            // result without checking it.
            if (shape == null)
                return new List<LaserTrack>();

            var tracks = SketchConverter.ExtractFlatLineTracksFromShape(shape, drawingViewport);

            // Passes 0.01 as the stitching tolerance, the same value every extract and mark path
            // in this class uses.
            return SketchConverter.StitchAdjacentTracks(tracks, 0.01);
        }

        /// <summary>
        /// Extract flat line tracks from all body shapes for rotary mode.
        /// Rotary uses all painted body geometry, including preview-material fills.
        /// </summary>
        public static List<LaserTrack> ExtractFlatLineTracks(
            IReadOnlyList<Body> bodies,
            Input.DrawingViewport drawingViewport,
            bool includePreviewMaterial = default)
        {
            // An empty list is returned for null or empty input, so callers never get null back.
            if (bodies == null || bodies.Count == 0)
                return new List<LaserTrack>();

            // One converter instance is shared by all bodies and is used only for the per-track
            // ApplyTransform step below.
            var converter = new SketchConverter();
            var result = new List<LaserTrack>();

            foreach (var body in bodies)
            {
                var view = body.CurrentView;
                // A body with no current view adds no tracks and needs no native cleanup, because
                // compound has not been set yet.
                if (view == null) continue;

                // The handle starts at zero so the finally block can tell whether a native object
                // is held and must be deleted.
                TopoDS_Shape compound = IntPtr.Zero;
                try
                {
                    // Each native step replaces compound with its result. The finally block
                    // deletes only the handle that compound holds when the body's processing ends.
                    compound = is3D.Tool.AccumulatedNonCollinearEdgeTool.RecordAccumulatedEdgeList(view.Edges, false);
                    compound = SpecialTool.GeomTool.BuildDisplayCompoundFromEdges(compound);
                    compound = SpecialTool.GeomTool.BuildOutlineFromEdges(compound);
                    // A continue inside the try still runs the finally block. With a zero handle
                    // nothing is deleted.
                    if (compound == IntPtr.Zero) continue;

                    SketchConverter.ApplyDrawingTransformInternalToCompound(
                        SketchConverter.CompoundToList(compound),
                        drawingViewport);

                    // The output tracks come from the 2D view's edges, not from the compound built
                    // above. A missing 2D view or edge list skips the body.
                    var view2D = view.__2DView;
                    if (view2D == null || view2D.Edges == null) continue;

                    foreach (var edge in view2D.Edges)
                    {
                        if (edge == null) continue;

                        var edgeType = edge.Type;
                        // Only these three edge types become tracks. Every other edge type is
                        // skipped.
                        if (edgeType != Enum_spatial.VERTEX_TYPE_BIAN &&
                            edgeType != Enum_spatial.YUAN_TYPE_BIAN &&
                            edgeType != Enum_spatial.WIREROOT_TYPE_BIAN)
                            continue;

                        var pts = edge.Points.list;
                        // An edge needs at least two points to form a line.
                        if (pts == null || pts.Count < 2) continue;

                        // The points go into a new list, so edits to the track's point list do not
                        // reach the edge's own list. Closure comes from IsClose being exactly 1.
                        // The pen and material area come from the owning body.
                        var polyTrack = new LaserTrack
                        {
                            Points = new List<Pnt>(pts),
                            IsClosed = edge.IsClose == 1,
                            PenIndex = body.PenNumber,
                            MaterialArea = body.ShapeTypeID,
                        };

                        // The converter's transform is applied first and the drawing viewport
                        // transform second. Each call returns the track that is kept.
                        polyTrack = converter.ApplyTransform(polyTrack);
                        polyTrack = SketchConverter.ApplyDrawingTransformInternal(polyTrack, drawingViewport);
                        result.Add(polyTrack);
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one body is only logged and does not stop the loop. Tracks that
                    // body added before the exception stay in the result.
                    System.Diagnostics.Debug.WriteLine(
                        $"[RotaryMarkHelper.ExtractFlatLineTracks] body {body.DrawingPath}: {ex.Message}");
                }
                finally
                {
                    if (compound != IntPtr.Zero)
                        TELVIBEX.Occt.Occt.DeleteObject(compound);
                }
            }

            // Stitching runs once over the tracks from all bodies together, so tracks from
            // different bodies can be joined if their ends meet.
            return SketchConverter.StitchAdjacentTracks(result, 0.01);
        }


        public static List<LaserTrack> ExtractFlatLineTracks(
            IReadOnlyList<TELVIBEX.Core.ExtensionAxis.SupRulerSegmentBatchItem> items,
            TELVIBEX.Input.DrawingViewport drawingViewport,
            bool includePreviewMaterial = default)
        {
            if (items == null || items.Count == 0)
                return new List<LaserTrack>();

            var result = new List<LaserTrack>();
            foreach (var item in items)
            {
                // Items whose Source is not a Body, or that have no track list, are skipped
                // completely.
                var body = item?.Source as Body;
                if (body == null || item.Tracks == null) continue;

                // Active performer cut only: do not trust a stale item.Area; always use
                // the running RotateSupRuler's area from RotaryCutContext.
                RotaryWorkArea? area = SupRuler.Configuration.RotaryCutContext.ActiveArea;
                // The area is read again for every item. A null ActiveArea means tracks pass
                // through without clipping.
                foreach (var t in item.Tracks)
                {
                    // Tracks with fewer than two points are dropped before cloning.
                    if (t?.Points == null || t.Points.Count < 2) continue;
                    // Clipping works on a deep clone, so the item's stored tracks are never
                    // changed by this extraction.
                    var cp = t.DeepClone();
                    bool wasClipped = false;
                    // Each track is clipped by itself, and one input track may yield any number of
                    // output tracks.
                    result.AddRange(area.HasValue ? area.Value.ClipTracks(new[] { cp }, out wasClipped) : new[] { cp });
                }
            }

            return SketchConverter.StitchAdjacentTracks(result, 0.01);
        }
        /// <summary>
        /// Extract output geometry for marking. Native-generated text keeps its FreeType/OCC curve output.
        /// </summary>
        public static List<LaserTrack> ExtractPreviewLines(
            IReadOnlyList<Body> bodies,
            Input.DrawingViewport drawingViewport)
        {
            // Null or empty input gives an empty list.
            if (bodies == null || bodies.Count == 0)
                return new List<LaserTrack>();

            var tracks = new List<LaserTrack>();

            for (var i = 0; i < bodies.Count; i++)
            {
                var body = bodies[i];
                if (body == null) continue;

                // The shape path is used only for bodies without a current view. A body that has a
                // view, or has no shape, goes to the mesh path instead.
                TELVIBEX.Core.Shapes.Shape shape = body.CurrentView != null ? null : body.Shape;

                List<LaserTrack> bodyTracks;
                if (shape != null)
                {
                    bodyTracks = SketchConverter.ExtractFlatLineTracksFromShape(shape, drawingViewport);
                }
                else
                {
                    // Mesh extraction works in screen space for this one body.
                    var meshTracks = SketchConverter.ExtractFlatLineTracksFromMesh(
                        new[] { body },
                        drawingViewport,
                        CoordinateSpace.Screen);
                    // If the mesh gives no tracks, the body's own geometry is tried as a fallback.
                    bodyTracks = meshTracks.Count > 0
                        ? meshTracks
                        : SketchConverter.ExtractFlatLineTracksFromBodyGeometry(body);
                }

                // A body that yields null or no tracks from either path is skipped.
                if (bodyTracks == null || bodyTracks.Count == 0) continue;

                tracks.AddRange(bodyTracks);
            }

            // The tracks of all bodies are stitched together in one pass at the end.
            return SketchConverter.StitchAdjacentTracks(tracks, 0.01);
        }

        /// <summary>
        /// Extract tracks from supplementary ruler items, grouped per item.
        /// Each item's tracks retain their own Source Body's pen index.
        /// </summary>
        public static List<(RotAngleMarkItem Item, List<LaserTrack> Tracks)> ExtractFlatLineTracksPerItem(
            IReadOnlyList<RotAngleMarkItem> items,
            double minLoopWorkDiameterMm = 0)
        {
            // The result is created before the null check, so empty input returns an empty list
            // and never null.
            var result = new List<(RotAngleMarkItem, List<LaserTrack>)>();
            if (items == null || items.Count == 0)
                return result;

            // The radius is half the given diameter, for example 8 mm gives 4 mm. A non-positive
            // diameter gives 0, and then no minimum radius is applied.
            double radius = minLoopWorkDiameterMm > 0 ? minLoopWorkDiameterMm / 2.0 : 0;
            foreach (var item in items)
            {
                var source = item?.Source as Body;
                // Items need a Body source and at least one track. Any other item is left out of
                // the result entirely.
                if (source == null || item.Tracks == null || item.Tracks.Count == 0) continue;

                // All flat-mode items are stored as raw model-space working tracks.
                bool wasClipped = false;
                var modelTracks = new List<LaserTrack>();
                foreach (var t in item.Tracks)
                {
                    if (t?.Points == null || t.Points.Count < 2) continue;
                    var cp = t.DeepClone();
                    // SourceBodyGuid is copied from the item only when the track does not already
                    // have one.
                    cp.SourceBodyGuid ??= item.BodyGuid;
                    modelTracks.Add(cp);
                }

                // Clipping here runs on the whole list of cloned tracks at once, against the same
                // active area as the other extract path.
                var area = SupRuler.Configuration.RotaryCutContext.ActiveArea;
                modelTracks = area.HasValue ? area.Value.ClipTracks(modelTracks, out wasClipped) : modelTracks;
                // Only closed tracks with at least three points are examined.
                foreach (var mt in modelTracks.Where(t => t != null && t.IsClosed && t.Points.Count >= 3))
                {
                    // When the last point repeats the first within 1e-6, it is removed so the
                    // closure is carried by IsClosed alone. This changes the clones or the clipped
                    // output, not the item's stored tracks.
                    if (mt.Points.Count > 0 && mt.Points[0].IsEquals(mt.Points[mt.Points.Count - 1], 1e-6))
                        mt.Points.RemoveAt(mt.Points.Count - 1);
                }

                // Preserve instance boundaries: stitching here would bridge disconnected
                // instances into a single continuous track.
                var filtered = SketchConverter.FilterAndConvertToWorking(modelTracks);
                // The normalised diameter decides whether the ring filter runs. A result of 0 or
                // less turns it off.
                var roundFilterWorkDiameter = NormalizeInternalFilterWorkDiameter(minLoopWorkDiameterMm);
                // For an internal ring, the ring filter result replaces the working conversion. It
                // is computed from the model tracks, not from the filtered list.
                if (roundFilterWorkDiameter > 0 && IsInternalRing(source.Shape, modelTracks))
                    filtered = GeditRingFilter.Filter(modelTracks, roundFilterWorkDiameter);

                // innerMin is 0, so Math.Max always gives radius. For example, a 10 mm minimum
                // diameter applies a 5 mm minimum radius to each track.
                double innerMin = 0;
                if (radius > 0) filtered = filtered.Select(t => t.WithMinRadius(Math.Max(innerMin, radius))).ToList();
                // Items whose tracks were all removed are left out, so the result can be shorter
                // than items and its positions need not match.
                if (filtered.Count > 0)
                {
                    result.Add((item, filtered));
                }
            }

            return result;
        }



        public static bool TryResolveInternalRadii(
            double holeRadiusMm,
            double laserSpotDiameterMm,
            double strokeWidth,
            AllowanceConfig allowance,
            double rotYDiameter,
            double currentRadiusMm,
            double stableFirstStepChordMm,
            bool isRotarySafetyDisabled,
            out double finalWorkRadiusMm,
            out double contourPathRadiusMm)
        {
            // Both outputs are zeroed first, so any false return leaves them at 0.
            finalWorkRadiusMm = 0;
            contourPathRadiusMm = 0;

            // A hole radius of zero or less cannot be resolved.
            if (holeRadiusMm <= 0)
                return false;

            // The spot allowance is ten times the spot diameter, for example 0.05 mm gives 0.5. A
            // spot diameter of zero or less makes it double.MaxValue. The edge offset is 0.5
            // unless rotary safety is disabled, and then it is 0.
            var spotAllowance = new AllowanceConfig
            {
                SpotAllowance = laserSpotDiameterMm > 0 ? laserSpotDiameterMm * 10.0 : double.MaxValue,
                EdgeOffset = isRotarySafetyDisabled ? 0.0 : 0.5,
            };

            // The final work radius depends only on the hole radius, the stroke width and the
            // allowance built above.
            finalWorkRadiusMm = IAllowanceProcessor.GetFinalWorkRadius(
                holeRadiusMm,
                strokeWidth,
                spotAllowance);

            // The contour radius builds on the final work radius plus the rotary Y diameter, the
            // current radius and the first-step chord. The flag is passed as false and the extra
            // output is discarded.
            contourPathRadiusMm = IAllowanceProcessor.GetCurrentLogicalRadius(
                finalWorkRadiusMm,
                laserSpotDiameterMm,
                strokeWidth,
                holeRadiusMm,
                spotAllowance,
                rotYDiameter,
                currentRadiusMm,
                stableFirstStepChordMm,
                false,
                out _);

            // Success means a positive contour radius. A positive final work radius alone is not
            // enough.
            return contourPathRadiusMm > 0;
        }

        /// <summary>
        /// Overload that uses minimum timestamp history.
        /// </summary>
        public static bool TryResolveInternalRadii(
            double holeRadiusMm,
            double laserSpotDiameterMm,
            double strokeWidth,
            AllowanceConfig allowance,
            double rotYDiameter,
            double currentRadiusMm,
            double stableFirstStepChordMm,
            bool isRotarySafetyDisabled,
            double historyMinRadius,
            out double finalWorkRadiusMm,
            out double contourPathRadiusMm)
        {
            // Same steps as the other overload. The only difference is that historyMinRadius is
            // passed as the last argument to GetCurrentLogicalRadius.
            finalWorkRadiusMm = 0;
            contourPathRadiusMm = 0;

            // A hole radius of zero or less returns false with both outputs at 0.
            if (holeRadiusMm <= 0)
                return false;

            var spotAllowance = new AllowanceConfig
            {
                SpotAllowance = laserSpotDiameterMm > 0 ? laserSpotDiameterMm * 10.0 : double.MaxValue,
                EdgeOffset = isRotarySafetyDisabled ? 0.0 : 0.5,
            };

            finalWorkRadiusMm = IAllowanceProcessor.GetFinalWorkRadius(
                holeRadiusMm,
                strokeWidth,
                spotAllowance);

            // historyMinRadius is the extra trailing argument that separates this call from the
            // one in the other overload.
            contourPathRadiusMm = IAllowanceProcessor.GetCurrentLogicalRadius(
                finalWorkRadiusMm,
                laserSpotDiameterMm,
                strokeWidth,
                holeRadiusMm,
                spotAllowance,
                rotYDiameter,
                currentRadiusMm,
                stableFirstStepChordMm,
                false,
                out _,
                historyMinRadius);

            return contourPathRadiusMm > 0;
        }

        /// <summary>
        /// Flat Rotate Sup Ruler Mark: stitches all visible flat lines per pen,
        /// injects to Hardware, and executes.
        /// </summary>
        public static async Task<bool> MarkSupplementaryPreviewAsync(
            IReadOnlyList<RotAngleMarkItem> items,
            Func<Body> paramBodyProvider,
            ExtensionAxisConfig cylindricalConfig,
            Func<bool> cylindricalProjectionEnabled,
            Action onAfterMark,
            CancellationToken ct)
{
    // Without a hardware service the method returns false before doing anything, and onAfterMark
    // is not called.
    var hardware = LaserHardwareServiceFactory.Instance;
    if (hardware == null)
        return false;

    try
    {
        // Items with a Body source must pass LayerOutputPolicy. Items with any other source are
        // kept with no policy check. Null items and null tracks are dropped.
        var segTracks = (items ?? new List<RotAngleMarkItem>())
            .Where(i => i?.Tracks?.Count > 0 &&
                (!(i.Source is Body body) || LayerOutputPolicy.IsEnabled(body)))
            .SelectMany(i => i.Tracks)
            .Where(t => t != null)
            .ToList();

        // No tracks to mark returns false without calling onAfterMark.
        if (segTracks.Count == 0)
            return false;

        var paramBody = paramBodyProvider?.Invoke();
        // The parameter body's pen is the fallback pen for tracks that carry none, and pen 0 is
        // used when there is no parameter body.
        var defaultPenIdx = paramBody?.PenNumber ?? 0;
        var pens = TELVIBEX.Core.CoreContext.Current?.Document?.Pens;
        var groups = new List<TELVIBEX.Core.Laser.TELVIBEXPenGroup>();
        bool vectorPointMode = false;

        // Tracks are cloned before grouping, so later steps never change the callers' items. The
        // pen key is FillPenIndex if it is 0 or more, else PenIndex if it is 0 or more, else the
        // default. For example, fill -1 and pen 3 gives pen 3, and both -1 with a parameter body
        // on pen 5 gives pen 5. Groups are handled in ascending pen order.
        var byPen = segTracks
            .Select(track => track.DeepClone())
            .GroupBy(track => track.FillPenIndex >= 0
                ? track.FillPenIndex
                : track.PenIndex >= 0
                    ? track.PenIndex
                    : defaultPenIdx)
            .OrderBy(group => group.Key);

        foreach (var byPenGroup in byPen)
        {
            var penIndex = byPenGroup.Key;
            var pen = pens?.GetPen(penIndex);
            var trackList = byPenGroup.ToList();

            // The process snapshot is captured before filtering, so it sees every track in the pen
            // group.
            ObjectProcessSnapshot.EnsureCaptured(
                paramBody?.Shape,
                trackList);

            trackList = ObjectMarkingParticipation.FilterTracks(trackList);
            // Stitching after grouping means tracks of different pens are never joined together.
            trackList = SketchConverter.StitchAdjacentTracks(trackList, 0.01);

            if (trackList.Count == 0)
                continue;

            // Projection is treated as enabled when no enabled-provider is supplied.
            ApplyCylindricalProjectionIfConfigured(
                trackList,
                cylindricalConfig,
                cylindricalProjectionEnabled?.Invoke() ?? true);

            // The parameter body's shape serves as both the bound shape and the parameter shape
            // for every pen group, and the label records the pen index.
            groups.AddRange(BuildLegacyProcessGroups(
                trackList,
                paramBody?.Shape,
                paramBody?.Shape,
                pen,
                LaserDeviceState.CurrentType,
                $"PowerRuler segment pen {penIndex}"));

            // A pen's own flag wins when the pen exists. Otherwise the parameter body's engraving
            // flag is used. Because the result is OR-ed, one group with the mode on turns it on
            // for the whole mark.
            vectorPointMode |= pen?.VectorPointMode
                ?? ((paramBody?.Shape as IEngravable)?.Engraving?.VectorPointMode ?? false);
        }

        // If every pen group was filtered to nothing, the method returns false and no mark is
        // sent.
        if (groups.Count == 0)
            return false;

        var markCfg = new TELVIBEXMarkingConfig
        {
            VectorPointMode = vectorPointMode
        };

        // ConfigureAwait(true) resumes on the captured context before onAfterMark runs.
        var outcome = await MarkGroupsAsync(hardware, groups, markCfg, ct).ConfigureAwait(true);

        // Callback exceptions are swallowed so they cannot change the mark result.
        try
        {
            onAfterMark?.Invoke();
        }
        catch
        {
        }

        // A cancellation seen after marking reports false even if the hardware output succeeded.
        if (ct.IsCancellationRequested)
            return false;

        return outcome;
    }
    catch (OperationCanceledException)
    {
        // On cancellation the after-mark callback still runs before false is returned.
        try
        {
            onAfterMark?.Invoke();
        }
        catch
        {
        }

        return false;
    }
    catch (RotaryCc3dOutputHost.HistoryPreflightException)
    {
        // Preflight history failures always go to the caller, not into the general catch below.
        throw;
    }
    catch (Exception)
    {
        // Other failures are rethrown only when the current output owner is a SupRulerController.
        // Otherwise they become false.
        if (RotaryCc3dOutputHost.CurrentOwner is SupRulerController)
            throw;

        return false;
    }
}
        public static async Task<bool> MarkSupplementaryTextPreviewAsync(
            Body bodyItem,
            Func<Body> paramBodyProvider,
            Action onAfterMark,
            CancellationToken ct)
        {
            var hardware = LaserHardwareServiceFactory.Instance;
            if (hardware == null)
                return false;

            // A null body returns false, checked after the hardware check.
            if (bodyItem == null)
                return false;

            var bodies = new Body[] { bodyItem };

            try
            {
                // Builds the groups and also the dynamic text and rotate-hatch states taken from
                // the same body tracks.
                var allGroups = BuildPenGroups(
                    bodies,
                    out var autoTextState,
                    out var autoRotateHatchState);
                // The using declaration disposes the text state on every exit from this block,
                // including the early return just below.
                using var ownedAutoTextState = autoTextState;

                if (allGroups.Count == 0)
                    return false;

                // The vector-point flag comes from the body's pen, or from the body's engraving
                // when it has no pen.
                var vectorPointMode = AnyVectorPointMode(bodies);
                var markCfg = new TELVIBEXMarkingConfig
                {
                    VectorPointMode = vectorPointMode
                };

                // The success callback advances the dynamic state with success set to true and the
                // output attribution. MarkGroupsAsync calls it only on the session and SOLROVIA
                // paths, and only when output is not null.
                var textSuccess = await MarkGroupsAsync(
                    hardware, allGroups, markCfg, ct,
                    autoTextState,
                    output => AdvanceDynamicStateAfterSuccessfulMark(
                        autoTextState, autoRotateHatchState, true, output)
                ).ConfigureAwait(true);
                // For SOLROVIA hardware the dynamic state advances through the success callback inside
                // MarkGroupsAsync. Other hardware advances here, with the mark result passed
                // along.
                if (hardware is not SOLROVIALaserHardwareService)
                {
                    // Here the mark result is passed in directly, with no output attribution.
                    AdvanceDynamicStateAfterSuccessfulMark(
                        autoTextState, autoRotateHatchState, textSuccess, null);
                }

                try
                {
                    // Callback exceptions are swallowed, as in the other marking methods.
                    onAfterMark?.Invoke();
                }
                catch
                {
                }

                // A cancellation seen after marking reports false even if marking succeeded.
                if (ct.IsCancellationRequested)
                    return false;

                return textSuccess;
            }
            catch (OperationCanceledException)
            {
                try
                {
                    // On cancellation the after-mark callback still runs before false is returned.
                    onAfterMark?.Invoke();
                }
                catch
                {
                }

                return false;
            }
            catch (RotaryCc3dOutputHost.HistoryPreflightException)
            {
                throw;
            }
            catch (Exception)
            {
                // Unlike the segment marking methods, every other failure here returns false with
                // no owner check.
                return false;
            }
        }

        public static async Task<bool> MarkSupplementaryWithMoveAsync(
            IReadOnlyList<SupRulerSegmentBatchItem> items,
            Func<Body> paramBodyProvider,
            ExtensionAxisConfig rotaryConfig,
            Func<bool> cylindricalProjectionEnabled,
            Action<double> onMoveCommitted,
            Action onAfterMark,
            CancellationToken ct)
        {
            var hardware = LaserHardwareServiceFactory.Instance;
            if (hardware == null)
                return false;

            try
            {
                // Unlike the preview method, these items pass through no LayerOutputPolicy check.
                // Any item with tracks contributes all of its non-null tracks.
                var segTracks = (items ?? new List<SupRulerSegmentBatchItem>())
                    .Where(i => i?.Tracks?.Count > 0)
                    .SelectMany(i => i.Tracks)
                    .Where(t => t != null)
                    .ToList();

                if (segTracks.Count == 0)
                    return false;

                var paramBody = paramBodyProvider?.Invoke();

                // Fallback pen for tracks without one. It is 0 when there is no parameter body.
                var defaultPenIdx = paramBody?.PenNumber ?? 0;
                var pens = TELVIBEX.Core.CoreContext.Current?.Document?.Pens;
                var groups = new List<TELVIBEX.Core.Laser.TELVIBEXPenGroup>();
                bool vectorPointMode = false;

                // Same clone, pen-key order and ascending grouping as the preview marking path.
                var byPen = segTracks
                    .Select(track => track.DeepClone())
                    .GroupBy(track =>
                        track.FillPenIndex >= 0
                            ? track.FillPenIndex
                            : track.PenIndex >= 0
                                ? track.PenIndex
                                : defaultPenIdx)
                    .OrderBy(group => group.Key);
                foreach (var g in byPen)
                {
                    var penIdx = g.Key;
                    var pen = pens?.GetPen(penIdx);
                    var trackList = g.ToList();
                    ObjectProcessSnapshot.EnsureCaptured(
                        paramBody?.Shape,
                        trackList);
                    // Filtering comes before stitching, so excluded tracks cannot be joined into
                    // kept ones.
                    trackList = ObjectMarkingParticipation.FilterTracks(trackList);
                    trackList = SketchConverter.StitchAdjacentTracks(trackList, 0.01);
                    if (trackList.Count == 0)
                        continue;

                    // Projection is treated as enabled when no enabled-provider is supplied.
                    ApplyCylindricalProjectionIfConfigured(
                        trackList,
                        rotaryConfig,
                        cylindricalProjectionEnabled?.Invoke() ?? true);

                    groups.AddRange(BuildLegacyProcessGroups(
                        trackList,
                        paramBody?.Shape,
                        paramBody?.Shape,
                        pen,
                        LaserDeviceState.CurrentType,
                        $"PowerRuler segment pen {penIdx}"));
                    // One pen group with vector-point mode on enables it for the whole mark.
                    vectorPointMode |= pen?.VectorPointMode
                        ?? ((paramBody?.Shape as IEngravable)?.Engraving?.VectorPointMode ?? false);
                }

                if (groups.Count == 0)
                    return false;

                var markCfg = new TELVIBEXMarkingConfig
                {
                    VectorPointMode = vectorPointMode
                };
                // Marking runs through the same routing as the other methods: session, then
                // SOLROVIA, then the generic hardware service.
                var outcome = await MarkGroupsAsync(
                    hardware, groups, markCfg, ct).ConfigureAwait(true);

                try
                {
                    onAfterMark?.Invoke();
                }
                catch
                {
                }

                // A cancellation seen after marking reports false.
                if (ct.IsCancellationRequested)
                    return false;

                return outcome;
            }
            catch (OperationCanceledException)
            {
                // Unlike the preview method, cancellation here returns false without calling
                // onAfterMark.
                return false;
            }
            catch (RotaryCc3dOutputHost.HistoryPreflightException)
            {
                throw;
            }
            catch (Exception)
            {
                // Other failures are rethrown only when the current output owner is a
                // SupRulerController.
                if (RotaryCc3dOutputHost.CurrentOwner is SupRulerController)
                    throw;

                return false;
            }
        }

        // ── Core TELVIBEXPenGroup construction ─────────────────────────────────
        // Builds TELVIBEXPenGroups from flat-mode LaserTracks. Flat mode never reprojects
        // or re-solves geometry because flat-mode tracks are already in work space.

        /// <summary>
        /// Returns (power%, speed mm/s, freq Hz, pulse μs) from the shape's MarkingParam.
        /// </summary>
        private static (double PowerPercent, double SpeedMmPerS, double FrequencyHz, double? PulseUs) ExtractLegacyProcessParams(
            TELVIBEX.Core.Shapes.Shape shape,
            PenConfig pen = null)
        {
            // A shape that is not engravable, or has no TELVIBEXMarkParameter, returns -1 for
            // power, speed and frequency and null for pulse.
            if (shape is not IEngravable engravable ||
                engravable.Engraving?.CurrentMarkingParam is not TELVIBEXMarkParameter param)
                return (-1, -1, -1, null);

            var power = param.Power;
            var speed = param.Speed;
            var freq = param.Frequency;
            var pulse = param.PulseWidth;
            // Z-axis text starts from the shape's own values and takes layer values only where its
            // Use flags allow and the pen supplies usable numbers.
            if (shape.Type == TELVIBEX.Core.Shapes.ShapeType.Text &&
                engravable.Engraving.Axis == TELVIBEX.Core.Laser.MarkAxis.Z)
            {
                // Layer power applies only when the shape's own power is 0 or less. It is scaled
                // by PowerScale as a percent, for example 80 with a scale of 50 gives 40, then
                // clamped to the range 0 to 100.
                if (engravable.Engraving.UseLayerPower &&
                    pen != null &&
                    power <= 0)
                {
                    var defaultPower = TELVIBEX.Core.Laser.ProcessPenResolver.ReadDouble(
                        pen.MarkingParam,
                        TELVIBEX.Core.Laser.TELVIBEXMarkingParameterKeys.Power);

                    if (defaultPower > 0)
                    {
                        power = Math.Clamp(defaultPower * (pen.PowerScale / 100.0), 0.0, 100.0);
                    }
                }

                // Layer speed replaces the shape's speed only when the pen's speed is positive.
                if (engravable.Engraving.UseLayerSpeed &&
                    pen != null &&
                    pen.Speed > 0)
                {
                    speed = pen.Speed;
                }

                // Frequency and pulse width are each taken from the pen only when that pen value
                // is positive, and only when the pen enables FPK.
                if (engravable.Engraving.UseLayerFPK &&
                    pen != null &&
                    pen.UseFPK)
                {
                    if (pen.Frequency > 0)
                        freq = pen.Frequency;

                    if (pen.PulseWidth > 0)
                        pulse = pen.PulseWidth;
                }
            }
            else if (pen != null)
            {
                var profile = TELVIBEX.Core.Laser.LaserProfileBackend.Instance?.Profile;
                // The coupled estimator needs a loaded profile with the estimator on, a pen with
                // FPK on, and a positive pen frequency and pulse width.
                bool enableCoupled = profile != null && profile.EnableCoupledEnergyEstimator && pen.UseFPK && pen.Frequency > 0 && pen.PulseWidth > 0;
                // The shape's own frequency and pulse width are used only under the coupled
                // estimator, and only when the shape opts in with a positive value. Otherwise the
                // pen's values are used.
                double frequency = enableCoupled && param.UseFrequency && param.Frequency > 0 ? param.Frequency : pen.Frequency;
                double pulseWidth = enableCoupled && param.UsePulseWidth && param.PulseWidth > 0 ? param.PulseWidth : pen.PulseWidth;
                var resolved = TELVIBEX.Core.Laser.ProcessPenResolver.Resolve(
                    param,
                    pen.Speed,
                    frequency,
                    pulseWidth);
                // If resolved power is 0 or less, the pen parameter's power is used instead,
                // scaled by PowerScale as a percent.
                if (resolved.Power <= 0
                    && pen.MarkingParam is TELVIBEXMarkParameter penParam
                    && penParam.Power > 0)
                {
                    resolved.Power = penParam.Power * (pen.PowerScale / 100.0);
                }

                // The resolved Use masks decide the output. Frequency becomes -1 and pulse becomes
                // null when the mask is off. Power is clamped to the range 0 to 100.
                return (
                    Math.Clamp(resolved.Power, 0.0, 100.0),
                    resolved.Speed,
                    resolved.UseFrequency ? resolved.Frequency : -1,
                    resolved.UsePulseWidth ? resolved.PulseWidth : null);
            }

            // Reached by Z-axis text, and by any other shape that has no pen. Only power is
            // clamped, and the other values pass through as read.
            return (Math.Clamp(power, 0.0, 100.0), speed, freq, pulse);
        }

        /// <summary>
        /// Builds flat TELVIBEXPenGroups through the same canonical process pipeline as Outputs:
        /// pen-process → fixed-width text default → shape-custom override → hardware validation.
        /// Injected legacy fields consume these resolved UseFrequency/UsePulseWidth masks.
        /// </summary>
        private static List<TELVIBEX.Core.Laser.TELVIBEXPenGroup> BuildLegacyProcessGroups(
            IReadOnlyList<LaserTrack> tracks,
            TELVIBEX.Core.Shapes.Shape shape,
            TELVIBEX.Core.Shapes.Shape parameterShape,
            PenConfig pen,
            LaserPhysicalType laserType,
            string groupLabel)
        {
            // The bound shape from the workspace isolation lookup is used when present, with the
            // given shape as the fallback. A null parameter shape also falls back to the given
            // shape.
            return TELVIBEX.Core.Laser.LegacyProcessGroupBuilder.BuildGroups(
                           tracks,
                           KeyAndPenWorkspaceIsolation.GetBoundShape(shape) ?? shape,
                           parameterShape ?? shape,
                           pen,
                           laserType,
                           groupLabel);
        }

        /// <summary>
        /// Same canonical process calculation without the Core-specific Label/WorkPartId fields.
        /// Used by SupRuler so user rotary never rewrites or shares Core's Outputs.
        /// </summary>
        private static TELVIBEX.Core.Laser.TELVIBEXPenGroup BuildLegacyInjectionGroup(
            IReadOnlyList<LaserTrack> tracks,
            TELVIBEX.Core.Shapes.Shape shape,
            TELVIBEX.Core.Shapes.Shape parameterShape,
            PenConfig pen,
            LaserPhysicalType laserType,
            string groupLabel)
        {
            // Only the first built group is kept. First throws InvalidOperationException if the
            // builder returns no groups.
            return BuildLegacyProcessGroups(tracks, shape, parameterShape, pen, laserType, groupLabel).First();
        }

        private static async Task<bool> MarkGroupsAsync(
            Func<List<TELVIBEXPenGroup>, CancellationToken, Task<int>> sendGroupsAsync,
            IReadOnlyList<TELVIBEXPenGroup> groups,
            Func<TELVIBEXMarkingConfig, CancellationToken, Task<int>> markAsync,
            TELVIBEXMarkingConfig config,
            CancellationToken ct)
        {
            // The groups are copied into a new list before sending. A nonzero send result returns
            // false, and marking is not attempted.
            var outcome = await sendGroupsAsync(new List<TELVIBEXPenGroup>(groups), ct).ConfigureAwait(true);
            if (outcome != 0)
                return false;

            // Success needs a zero result from the mark call as well.
            return await markAsync(config, ct).ConfigureAwait(true) == 0;
        }

        private static async Task<bool> MarkGroupsAsync(
            ILaserHardwareService hardware,
            IReadOnlyList<TELVIBEXPenGroup> groups,
            TELVIBEXMarkingConfig config,
            CancellationToken ct,
            AutoTextMarkingState autoTextState = null,
            Action<MarkOutputAttribution> onSuccess = null)
        {
            // An active rotary CC3D session takes precedence over any hardware. A non-null output
            // counts as success, and exceptions other than cancellation go to the caller.
            if (RotaryCc3dOutputHost.Session is IRotaryCc3dSession rotarySession)
            {
                MarkOutputAttribution output;
                try
                {
                    output = await rotarySession.MarkAsync(groups, config, ct).ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
                var success = output != null;
                if (success)
                {
                    try
                    {
                        // The success callback runs only after output exists, and its exceptions
                        // do not change the result.
                        onSuccess?.Invoke(output);
                    }
                    catch
                    {
                        // Dynamic state is separate from already-completed hardware output.
                    }
                }
                return success;
            }

            // On SOLROVIA hardware, any failure except an invalid source history, cancellation
            // included, becomes false. Invalid source history is rethrown.
            if (hardware is SOLROVIALaserHardwareService solrovia)
            {
                MarkOutputAttribution output = null;
                try
                {
                    output = await solrovia.MarkGroupsAsync(groups, config, ct).ConfigureAwait(true);
                }
                catch (RotaryCc3dOutputHost.InvalidSourceHistoryException)
                {
                    throw;
                }
                catch (Exception)
                {
                    return false;
                }

                var success = output != null;
                if (success)
                {
                    try
                    {
                        onSuccess?.Invoke(output);
                    }
                    catch
                    {
                        // Dynamic state is separate from completed CC3D output.
                    }
                }

                return success;
            }

            // On the generic path both delegates always return 0, so success means neither
            // hardware call threw. Exceptions from them go to the caller, and onSuccess is never
            // called on this path.
            return await MarkGroupsAsync(
                async (groupsToSend, token) =>
                {
                    await hardware.SendToLaserAsync(groupsToSend).ConfigureAwait(true);
                    return 0;
                },
                groups,
                async (markConfig, token) =>
                {
                    await hardware.MarkAsync(markConfig).ConfigureAwait(true);
                    return 0;
                },
                config,
                ct).ConfigureAwait(true);
        }

        /// <summary>
        /// Type-safe Pnt track clone.
        /// </summary>
        private static LaserTrack DeepClonePntTrack(LaserTrack t)
        {
            // Returns the track's own deep clone.
            return t.DeepClone();
        }

        // ── Internal TELVIBEXPenGroup construction ──────────────────────────────
        // BuildPenGroups: converts body shapes → Core LaserTracks → TELVIBEXPenGroup list.
        // Parameter resolution order:
        //   1. Pen config params (body.PenNumber lookup)
        //   2. Shape custom params
        // All parameters are stored on Bodies; LaserTracks carry only geometry.

        /// <summary>
        /// Converts Bodies to LaserTracks grouped into TELVIBEXPenGroups with resolved
        /// process parameters.
        /// </summary>
        private static List<TELVIBEXPenGroup> BuildPenGroups(
            IReadOnlyList<Body> bodies,
            out AutoTextMarkingState autoTextState,
            out AutoRotateHatchMarkingState autoRotateHatchState)
        {
            // Bodies are grouped by PenNumber in ascending order. Each pen group gets its own
            // parameter resolution.
            var converter = new SketchConverter();
            var pens = TELVIBEX.Core.CoreContext.Current?.Document?.Pens;
            var groups = new List<TELVIBEXPenGroup>();
            var dynamicTracks = new List<(Body Body, List<LaserTrack> Tracks)>();

            foreach (var g in bodies.GroupBy(b => b.PenNumber).OrderBy(g => g.Key))
            {
                var pen = pens?.GetPen(g.Key);
                int penIdx = g.Key;
                var trackList = new List<LaserTrack>();

                foreach (var body in g)
                {
                    // Each body's tracks are also recorded with that body for the dynamic
                    // resources. They are recorded before stitching, so those lists are the
                    // unstitched ones.
                    var track = converter.ConvertBodyToTracks(body);
                    if (track == null || track.Count == 0) continue;
                    trackList.AddRange(track);
                    dynamicTracks.Add((body, track));
                }

                // A pen whose bodies give no tracks produces no group.
                if (trackList.Count == 0) continue;

                trackList = SketchConverter.StitchAdjacentTracks(trackList, 0.01);

                // Process parameters come from the pen's representative body, not from the bodies
                // being marked. The label uses the pen's display name or falls back to "Pen n".
                var representative = pens?.GetRepresentativeBody(g.Key);
                groups.AddRange(BuildLegacyProcessGroups(
                    trackList,
                    representative?.Shape,
                    representative?.Shape,
                    pen,
                    LaserDeviceState.CurrentType,
                    pen?.GetDisplayName() ?? $"Pen {g.Key}"));
            }

            // Dynamic resources are built from the tracks of every body. With the hatch-resource
            // flag set, a missing hatch resource throws to the caller instead of being skipped.
            var resources = SOLROVIARuntimeServices.CreateDynamicResources(
                dynamicTracks,
                KeepText: true,
                KeepHatch: true,
                KeepFill: true,
                ThrowIfHatchResourceMissing: true);
            // When no resources are returned, both dynamic states come back null.
            autoTextState = resources?.Text;
            autoRotateHatchState = resources?.Hatch;
            return groups;
        }

        private static bool AnyVectorPointMode(IReadOnlyList<Body> bodies)
        {
            // Null or empty input means vector-point mode is off.
            if (bodies == null || bodies.Count == 0)
                return false;

            var pens = TELVIBEX.Core.CoreContext.Current?.Document?.Pens;
            foreach (var g in bodies.GroupBy(b => b.PenNumber))
            {
                var pen = pens?.GetPen(g.Key);
                // When a pen exists, its flag alone decides that pen group. The bodies' engraving
                // flags are checked only when no pen is found, and the first true result ends the
                // search.
                if (pen != null)
                {
                    if (pen.VectorPointMode)
                        return true;
                    continue;
                }

                if (g.Any(b => (b.Shape as IEngravable)?.Engraving?.VectorPointMode == true))
                    return true;
            }

            return false;
        }
    }
}
