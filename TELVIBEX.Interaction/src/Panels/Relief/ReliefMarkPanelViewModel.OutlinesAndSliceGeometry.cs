/*
 * Builds the red-light outlines, which are closed XY polylines at z 0 with a height and an
 * optional focus Z, for the workspace and for screen preview, and handles slice dimension and
 * layer height editing. BuildWorkspaceRedLightOutlines and BuildScreenPreviewOutlines pick a
 * source of bodies, and ModelOrStockPreviewOutline turns each body into an outline. That outline
 * comes from the model footprint, the slice's own stock contours, configured stock contours, or a
 * stock frame sized by ResolveStockDimensions. The low-level helpers project triangles or rings
 * and close each path by repeating its first point. The rest keeps layer height parameters in step
 * with the observed slice shape through its PropertyChanged events, using the _restoring flag to
 * mark updates that are not user edits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Panels.Relief
{
    public sealed partial class ReliefMarkPanelViewModel : BaseObject
    {
        /// <summary>
        /// Returns one outline at height 0 only when the path has at least two points; a null,
        /// empty or single-point path gives an empty list.
        /// </summary>
        private static IReadOnlyList<ReliefRedLightOutline> FlatRedLightOutline(
            IReadOnlyList<Pnt>? path)
            => path is { Count: > 1 }
                ? [new ReliefRedLightOutline([path], 0)]
                : [];

        /// <summary>
        /// Sources are tried in a fixed order and the first that applies wins: crystal bodies, the
        /// photo outline, captured relief sources, a lone layered slice, selected merge bodies, the
        /// target body, then unbound world triangles.
        /// </summary>
        internal IReadOnlyList<ReliefRedLightOutline> BuildWorkspaceRedLightOutlines()
        {
            if (IsCrystalWorkspaceActive)
                return OutlinesForBodies(CrystalArtworkBodies());

            if (IsPhotoPanel)
                return FlatRedLightOutline(_WorldXyOutline());

            // The captured sources are disposed when the method returns, so every use of them
            // below is materialized first; OutlinesForBodies does this with ToArray.
            using var sources = CaptureOrdinaryReliefSources();
            // A single unselected layered slice is previewed only when no sources were captured,
            // batch controls are supported and marking is selected.
            if ((sources is null || sources.IsEmpty) &&
                SupportsBatchControls &&
                SelectMark &&
                FindSingleUnselectedSliceForPreview() is { } sliceTarget)
                return OutlinesForBodies([sliceTarget]);
            // Owners of polishing sources are added to the bodies, and Distinct gives a body that
            // appears in both lists only one outline.
            if (sources is not null)
                return OutlinesForBodies(
                    sources.Bodies.Concat(sources.PolishingSources.Select(
                        source => source.Owner)).Distinct());

            // Grayscale panels skip the merge selection and go straight to the target body.
            var selectedBodies = IsGrayscalePanel
                ? null
                : _SelectedMergeBodies();
            if (selectedBodies is not null)
                return OutlinesForBodies(selectedBodies);

            var target = _TargetBody();
            // With no target body the unbound outline gets its focus height with a null body, so
            // only the panel's dot mode can decide it.
            return target is not null
                ? OutlinesForBodies([target])
                : WithModelRedLightHeight(UnboundPreviewOutline(), null) is { } outline
                    ? [outline]
                    : [];
        }

        /// <summary>
        /// Returns a body only when the workspace selection is empty, there is no polishing browser
        /// selection, and exactly one visible ordinary relief body has enabled layered settings
        /// with layer output on.
        /// </summary>
        private Body? FindSingleUnselectedSliceForPreview()
        {
            var context = InteractiveContext.Current;
            var document = context?.Document;
            if (document is null ||
                context!.WorkspaceController?.Selection?.SelectedEntities is not { Count: 0 } ||
                TryGetPolishingBrowserSelection(out _))
                return null;

            // Take(2) stops the scan at a second match, which is enough to know the choice is
            // ambiguous.
            var bodies = document.OfType<Body>()
                .Where(body => body.IsVisible &&
                    IsOrdinaryReliefBody(body) &&
                    body.FindComponent<ReliefSettingsComponent>() is { Enabled: true } settings &&
                    settings.ProcessModeIndex ==
                        (int)ReliefProcessMode.Layered &&
                    LayerOutputPolicy.IsEnabled(body)).Take(2)
                .ToArray();
            // The single candidate must also be a slice shape with at least one layer; otherwise
            // null.
            return bodies.Length == 1 &&
                bodies[0].Shape is ReliefSliceShape slice &&
                slice.LayerCount > 0 ? bodies[0] : null;
        }

        /// <summary>
        /// Each body uses its own settings component and its own focus height rule; bodies with no
        /// outline are dropped, which makes the null-forgiving cast after Where hold.
        /// </summary>
        private IReadOnlyList<ReliefRedLightOutline> OutlinesForBodies(
            IEnumerable<Body> bodies)
            => bodies.Select(body => WithModelRedLightHeight(
                ModelOrStockPreviewOutline(
                    body,
                    body.FindComponent<ReliefSettingsComponent>()),
                body)).Where(static outline => outline is not null).ToArray()!;

        /// <summary>
        /// Unlike the workspace path, only outlines flagged UseExactContour are kept, and settings
        /// come from sources.SettingsFor rather than from each body's component.
        /// </summary>
        internal IReadOnlyList<ReliefRedLightOutline> BuildScreenPreviewOutlines(
            ReliefExecutionSources? sources,
            Body? target)
        {
            if (sources is not null)
            {
                // A null result or one without an exact contour is filtered out, so a body can
                // contribute nothing to the preview.
                return sources.Bodies.Select(body => ModelOrStockPreviewOutline(
                        body,
                        sources.SettingsFor(body)))
                    .Where(static outline => outline is not null &&
                        outline.UseExactContour)
                    .ToArray()!;
            }

            var outline = target is not null
                ? ModelOrStockPreviewOutline(
                    target,
                    target.FindComponent<ReliefSettingsComponent>())
                : UnboundPreviewOutline();
            return outline is not null && outline.UseExactContour
                ? [outline]
                : [];
        }

        /// <summary>
        /// The projected outline is marked as an exact contour except on a dot panel or in dot
        /// mode.
        /// </summary>
        private ReliefRedLightOutline? UnboundPreviewOutline()
        {
            var outline = ProjectRedLightOutline(_WorldTriangles());
            return outline is null || IsDotPanel || IsDotMode
                ? outline
                : outline with { UseExactContour = true };
        }

        /// <summary>
        /// Crystal workspace or dot mode returns the plain model outline. A relief slice with stock
        /// contours returns those rings at the stock top. Otherwise the model outline is marked
        /// exact and is either returned directly, replaced by configured stock contours (index 3),
        /// or replaced by a frame built around stock dimensions.
        /// </summary>
        private ReliefRedLightOutline? ModelOrStockPreviewOutline(
            Body body,
            ReliefSettingsComponent? settings)
        {
            // Settings values win when present; without settings the panel's own ProcessModeIndex,
            // Relief and StockShapeIndex are used.
            if (IsCrystalWorkspaceActive ||
                (!IsGrayscalePanel &&
                 (settings?.ProcessModeIndex ?? ProcessModeIndex) ==
                 (int)ReliefProcessMode.Dot))
                return ModelRedLightOutline(body);

            var relief = settings?.Relief ?? Relief;
            var stockShapeIndex = settings?.StockShapeIndex ?? StockShapeIndex;
            if (relief &&
                body.Shape is ReliefSliceShape slice &&
                slice.StockContours is { Length: > 0 } contours)
            {
                // If the world stock rings give no path or a non-finite top Z, the code falls
                // through to the model outline below.
                var exact = StockRedLightOutline(
                    slice.GetStockContours(world: true),
                    slice.GetStockTopZ());
                if (exact is not null)
                    return exact;
            }

            var modelOutline = ModelRedLightOutline(body);
            if (modelOutline is null)
                return null;
            modelOutline = modelOutline with { UseExactContour = true };
            // Without relief, or with stock index 2, the model footprint itself is the outline.
            if (!relief || stockShapeIndex == 2)
                return modelOutline;
            // Configured contours are drawn at the model's height; with no settings or no usable
            // rings the model outline is kept.
            if (stockShapeIndex == 3)
                return StockRedLightOutline(
                    settings?.StockOutline.CopyContours() ?? Array.Empty<double[]>(),
                    modelOutline.HeightMm) ?? modelOutline;

            var stockSphere = stockShapeIndex == 1;
            var (px, py, pz, center) = ResolveStockDimensions(
                body,
                stockSphere,
                settings);
            // Stock counts only when all three sizes exceed the tolerance; for example px 40, py
            // 30, pz 0 gives no stock, so a Circle frame of this.FrameRadiusMm is centered on the
            // model's bounding box.
            var hasStock = px > SurfaceFocusMatchToleranceMm &&
                py > SurfaceFocusMatchToleranceMm &&
                pz > SurfaceFocusMatchToleranceMm;

            // Index 1 sets stockSphere, which selects a Cylinder frame with radius px / 2 and zero
            // rectangle halves; a box stock gives a Rectangle with half sizes px / 2 and py / 2.
            var panel = new ReliefSliceOptions
            {
                FrameShape = stockSphere
                    ? ReliefFrameShape.Cylinder
                    : hasStock
                        ? ReliefFrameShape.Rectangle
                        : ReliefFrameShape.Circle,
                FrameRadiusMm = hasStock ? px / 2 : this.FrameRadiusMm,
                FrameRectHalfXMm = !stockSphere && hasStock ? px / 2 : 0,
                FrameRectHalfYMm = !stockSphere && hasStock ? py / 2 : 0
            };
            // The bounds span all model paths; e.g. X from -10 to 30 gives modelCenterX 10 when
            // there is no stock.
            var points = modelOutline.Paths.SelectMany(static path => path).ToArray();
            var modelMinimumX = points.Min(static point => point.X);
            var modelMaximumX = points.Max(static point => point.X);
            var modelMinimumY = points.Min(static point => point.Y);
            var modelMaximumY = points.Max(static point => point.Y);
            var modelCenterX = hasStock ? center.X : (modelMinimumX + modelMaximumX) / 2;
            var modelCenterY = hasStock ? center.Y : (modelMinimumY + modelMaximumY) / 2;
            var frame = ReliefSlicer.BuildStockFrameOutline(
                panel, modelMinimumX, modelMaximumX,
                modelMinimumY, modelMaximumY,
                modelCenterX, modelCenterY);
            // With stock the height is the stock top, center Z plus half its height; e.g. center Z
            // 5 and pz 10 give 10.
            return new ReliefRedLightOutline(
                [ClosedRedLightPath(frame)],
                hasStock ? center.Z + pz / 2 : modelOutline.HeightMm)
            {
                UseExactContour = true
            };
        }

        /// <summary>
        /// Each exterior ring becomes a closed path; the result is null when there are no rings or
        /// the height is NaN or infinite.
        /// </summary>
        private static ReliefRedLightOutline? StockRedLightOutline(
            double[][]? rings,
            double height)
        {
            var paths = ReliefSlicer.PreviewExteriorRings(rings)
                .Select(ring => ClosedRedLightPath(ring)).ToArray();
            return paths.Length <= 0 || !double.IsFinite(height)
                ? null
                : new ReliefRedLightOutline(
                    paths,
                    height)
                {
                    UseExactContour = true
                };
        }

        /// <summary>
        /// Starts from the model's world center with zero sizes, then reads the live stock body;
        /// any exception there is swallowed and leaves those defaults.
        /// </summary>
        private (double X, double Y, double Z, Pnt Center) ResolveStockDimensions(
            Body geometryTarget,
            bool stockSphere,
            ReliefSettingsComponent? settings,
            ReliefSettingsComponent? settingsOverride = null)
        {
            var stock = _StockBodyLive();
            var modelCenter = _ModelCenterWorld(geometryTarget);
            var px = 0.0;
            var py = 0.0;
            var pz = 0.0;
            var centerX = modelCenter.X;
            var centerY = modelCenter.Y;
            var centerZ = modelCenter.Z;
            try
            {
                // Override sizes replace the box dimensions, but the center is still the box
                // position plus half the box's own dimensions.
                if (!stockSphere && stock?.Shape is Box box)
                {
                    px = settingsOverride?.StockXMm ?? box.DimensionX;
                    py = settingsOverride?.StockYMm ?? box.DimensionY;
                    pz = settingsOverride?.StockZMm ?? box.DimensionZ;
                    var stockPosition = stock.Position;
                    centerX = stockPosition.X + box.DimensionX / 2;
                    centerY = stockPosition.Y + box.DimensionY / 2;
                    centerZ = stockPosition.Z + box.DimensionZ / 2;
                }
                else if (stockSphere && stock?.Shape is Sphere sphere)
                {
                    // A sphere stock's diameter fills all three sizes, and its position is used
                    // directly as the center.
                    var diameter = settingsOverride?.StockSizeMm ??
                        (sphere.Radius * 2);
                    pz = diameter;
                    py = diameter;
                    px = diameter;
                    var stockPosition = stock.Position;
                    centerX = stockPosition.X;
                    centerY = stockPosition.Y;
                    centerZ = stockPosition.Z;
                }
            }
            catch
            {
            }

            // When no stock size was found, sizes fall back to settings values above the
            // tolerance, then to the panel's properties, while the center stays at the model
            // center; e.g. no stock body, settings StockXMm 0 and panel StockXMm 50 give px 50.
            if (px <= SurfaceFocusMatchToleranceMm)
            {
                if (stockSphere)
                {
                    var diameter = settings?.StockSizeMm is > SurfaceFocusMatchToleranceMm and var configuredDiameter
                        ? configuredDiameter
                        : StockSizeMm;
                    pz = diameter;
                    py = diameter;
                    px = diameter;
                }
                else
                {
                    px = settings?.StockXMm is > SurfaceFocusMatchToleranceMm and var xMillimeters
                        ? xMillimeters
                        : StockXMm;
                    py = settings?.StockYMm is > SurfaceFocusMatchToleranceMm and var yMillimeters
                        ? yMillimeters
                        : StockYMm;
                    pz = settings?.StockZMm is > SurfaceFocusMatchToleranceMm and var zMillimeters
                        ? zMillimeters
                        : StockZMm;
                }
            }

            return (px, py, pz, new Pnt(centerX, centerY, centerZ));
        }
        /// <summary>
        /// The focus Z is set to the outline height only in optical focus mode outside the crystal
        /// workspace, and only when the outline has a world height.
        /// </summary>
        private ReliefRedLightOutline? WithModelRedLightHeight(
            ReliefRedLightOutline? outline,
            Body? body)
        {
            if (outline is null || !IsOpticalFocus || IsCrystalWorkspaceActive)
                return outline;
            // A slice decides through HasWorldHeight; any other body, or no body, counts only when
            // the panel is not grayscale and the resolved mode is dot.
            var hasWorldHeight = body?.Shape is ReliefSliceShape slice
                ? slice.HasWorldHeight
                : !IsGrayscalePanel &&
                    (body?.FindComponent<ReliefSettingsComponent>()?.ProcessModeIndex ??
                        ProcessModeIndex) ==
                    (int)ReliefProcessMode.Dot;
            return hasWorldHeight
                ? outline with { FocusZMm = outline.HeightMm }
                : outline;
        }

        /// <summary>
        /// Outlines that all carry a focus Z are returned as they are; otherwise a confirmed,
        /// finite height read from the optical focus host is applied to the whole set.
        /// </summary>
        private IReadOnlyList<ReliefRedLightOutline> ResolveWorkspaceRedLightFocus(
            IReadOnlyList<ReliefRedLightOutline> outlines)
        {
            if (outlines.All(static outline => outline.FocusZMm is not null))
                return outlines;

            double? currentHeight = null;
            if (IsOpticalFocus)
            {
                try
                {
                    var focus = ReliefOpticalFocusHost.Current;
                    var snapshot = focus?.Inspect();
                    if (snapshot?.CommandConfirmed == true &&
                        double.IsFinite(snapshot.HeightMm))
                        currentHeight = snapshot.HeightMm;
                }
                catch (InvalidOperationException exception)
                {
                    // An unavailable focus host is logged and treated as having no current height.
                    TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write("Relief.RedLight.FocusUnavailable", exception: exception);
                }
            }
            // With no measured height and no outline carrying a focus, nothing changes.
            if (currentHeight is null &&
                !outlines.Any(static outline => outline.FocusZMm is not null))
                return outlines;

            // Every outline gets the same value here, including outlines that already had one;
            // when no height was read, that value is null.
            return outlines.Select(outline => outline with { FocusZMm = currentHeight }).ToArray();
        }

        /// <summary>
        /// A slice whose transformed up vector is flipped or tilted is projected from its captured
        /// surface mesh; an upright slice uses its footprint rings mapped to world space at the
        /// transformed origin's Z. Meshes and compounds are projected from world triangles, and
        /// anything left falls back to a world bounding rectangle.
        /// </summary>
        private static ReliefRedLightOutline? ModelRedLightOutline(Body body)
        {
            var transform = body.GetTransformation();
            if (body.Shape is ReliefSliceShape slice)
            {
                var atlasNormal = new Vec(0, 0, 1).Transformed(transform);
                // For example, a 90 degree turn about X maps (0,0,1) to (0,-1,0), whose Z is 0, so
                // the mesh branch is taken.
                if (atlasNormal.Z <= 0 ||
                    Math.Abs(atlasNormal.X) + Math.Abs(atlasNormal.Y) > 1e-12)
                {
                    var sourceSurface = ReliefPolishingGeometry.CaptureSurfaceMesh(slice);
                    if (sourceSurface is not null)
                        return ProjectRedLightOutline(sourceSurface(
                            CancellationToken.None));
                }
                var map = slice.CaptureMap(world: true);
                var height = new Pnt(0, 0, 0).Transformed(transform).Z;
                var paths = ReliefSlicer.PreviewExteriorRings(slice.ModelFootprint)
                    .Select(r => ClosedRedLightPath(r, map)).ToArray();
                if (paths.Length != 0)
                    return new ReliefRedLightOutline(paths, height);
            }
            else if (body.Shape is MeshShape { Triangles.Count: > 0 } mesh)
            {
                var outline = ProjectRedLightOutline(mesh.Triangles.Select(
                    triangle => (
                        triangle.Item1.Transformed(transform),
                        triangle.Item2.Transformed(transform),
                        triangle.Item3.Transformed(transform))));
                if (outline is not null)
                    return outline;
            }
            else if (body.Shape?.ShapeType == ShapeType.Compound)
            {
                using var snapshot = ReliefGeometrySnapshot.Capture(body);
                if (ProjectRedLightOutline(snapshot?.ExtractTriangles()) is { } outline)
                    return outline;
            }

            // The bounds are rejected only if they are flat in both X and Y; a box with width in X
            // alone still gives a rectangle.
            if (!CrystalModelPlacement.TryGetWorldBounds(body, out var minimum, out var maximum) ||
                (maximum.X <= minimum.X && maximum.Y <= minimum.Y))
                return null;

            var rectangle = new[]
            {
                new Pnt(minimum.X, minimum.Y, 0), new Pnt(maximum.X, minimum.Y, 0),
                new Pnt(maximum.X, maximum.Y, 0), new Pnt(minimum.X, maximum.Y, 0),
                new Pnt(minimum.X, minimum.Y, 0)
            };
            // The rectangle lies at z 0 and takes the top of the bounds as its height.
            return new ReliefRedLightOutline([rectangle], maximum.Z);
        }

        /// <summary>
        /// Returns null for null input or when the projection yields no paths.
        /// </summary>
        private static ReliefRedLightOutline? ProjectRedLightOutline(
            IEnumerable<(Pnt P0, Pnt P1, Pnt P2)>? triangles)
        {
            if (triangles is null) return null;
            var top = double.NegativeInfinity;
            var projected = ReliefSlicer.ProjectModelOutline(triangles.Select(triangle =>
            {
                // The top Z is collected as a side effect while ProjectModelOutline enumerates the
                // triangles, so it must be read only after that call returns.
                top = Math.Max(top, Math.Max(triangle.P0.Z,
                    Math.Max(triangle.P1.Z, triangle.P2.Z)));
                return triangle;
            }), Trsf.Identity);
            return projected.Count == 0 ? null : new ReliefRedLightOutline(projected
                .Select(path => ClosedRedLightPath(path.Coordinates)).ToArray(), top);
        }

        /// <summary>Close projected TELVIBEX coordinates for MARK preview and Red Light.</summary>
        private static IReadOnlyList<Pnt> ClosedRedLightPath(
            double[] coordinates,
            Func<double, double, Pnt2d>? map = null)
        {
            // Coordinates are x,y pairs; an odd trailing value is ignored. For example, 6 values
            // give 3 points plus a closing point, 4 in all.
            var count = coordinates.Length / 2;
            var points = new Pnt[count + 1];
            for (var index = 0; index < count; index++)
            {
                var worldX = coordinates[2 * index];
                var worldY = coordinates[2 * index + 1];
                // When a map is given it converts each world XY pair; z is always set to 0.
                var mapped = map?.Invoke(worldX, worldY) ??
                    new Pnt2d(worldX, worldY);
                points[index] = new Pnt(mapped.X, mapped.Y, 0);
            }
            // The closing point repeats the first so that the path is drawn as a loop.
            points[count] = points[0];
            return points;
        }
        /// <summary>
        /// Falls back to the selected slice body and does nothing for non-slice bodies or while
        /// marking, previewing, running a model operation or finding focus; the dialog is modal and
        /// owned by the main window.
        /// </summary>
        public void ShowSliceDimensions(Body? body = null)
        {
            body ??= SelectedSliceBody;
            if (body?.Shape is not ReliefSliceShape ||
                IsMarking || IsPreviewing || IsModelOperationBusy ||
                IsFocusFinding)
                return;
            new ReliefSliceDimensionsWindow(body, this)
            {
                Owner = Application.Current?.MainWindow
            }.ShowDialog();
        }
        /// <summary>
        /// The selected slice takes precedence over the panel's target body.
        /// </summary>
        internal Body? GetLayerHeightEditTarget() =>
            SelectedSliceBody ?? _TargetBody();
        /// <summary>
        /// Returns true without changing anything while restoring or on dot or grayscale panels,
        /// and false when the body is no longer the edit target; a failed resize shows a message
        /// only if the owner window is visible.
        /// </summary>
        internal async Task<bool> ApplyLayerHeightEditAsync(
            Body body,
            double layerHeight,
            Window? owner = null)
        {
            if (_restoring || IsDotPanel || IsGrayscalePanel)
                return true;

            if (!ReferenceEquals(GetLayerHeightEditTarget(), body))
                return false;
            var result = await ResizeSliceByLayerHeightAsync(
                body, layerHeight);
            if (!result && owner is { IsVisible: true })
            {
                MessageBox.Show(
                    owner, "Unable to update the layer height.",
                    "Layer Height", MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            return result;
        }
        internal Task<bool> ResizeSliceByLayerHeightAsync(
            Body body,
            double layerHeight,
            string? replacementPath = null,
            bool invert = false)
        {
            // The slice's current total thickness is read before regeneration and passed along;
            // non-slice bodies pass 0.
            var restoreThickness = body?.Shape is ReliefSliceShape slice ? slice.TotalThicknessMm : 0;
            return RegenerateStackAsync(body!, replacementPath, restoreThickness, invert, layerHeight, 0, showProgress: true);
        }
        /// <summary>
        /// Switching slices cancels the pending world slice and moves the single PropertyChanged
        /// handler from the old shape to the new one; parameters are refreshed on every call, even
        /// for the same slice.
        /// </summary>
        private void ObserveSliceGeometry(ReliefSliceShape? slice)
        {
            if (!ReferenceEquals(_observedSliceGeometry, slice))
            {
                CancelSelectedWorldSlice();
                if (_observedSliceGeometry is not null)
                    _observedSliceGeometry.PropertyChanged -= OnSliceGeometryChanged;
                _observedSliceGeometry = slice;
                if (slice is not null)
                    slice.PropertyChanged += OnSliceGeometryChanged;
            }

            if (slice is not null)
                RefreshSliceGeometryParameters(slice);
            RaisePropertyChanged(nameof(HasSelectedSlice));
            RaisePropertyChanged(nameof(SliceLayerText));
        }
        private void OnSliceGeometryChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Events from a slice that is no longer the selected body's shape, or for other
            // properties, are ignored.
            if (sender is not ReliefSliceShape slice
                || !ReferenceEquals(SelectedSliceBody?.Shape, slice)
                || e.PropertyName is not (nameof(ReliefSliceShape.Sections)
                    or nameof(ReliefSliceShape.SliceHeight)
                    or nameof(ReliefSliceShape.ThicknessMm)))
                return;
            RefreshSliceGeometryParameters(slice);
        }
        /// <summary>
        /// _restoring is held true while the layer height is pushed from the shape, so handlers
        /// that check it treat the update as a restore rather than an edit; the previous value is
        /// put back afterwards, which keeps nested calls correct.
        /// </summary>
        private void RefreshSliceGeometryParameters(ReliefSliceShape slice)
        {
            var wasRestoring = _restoring;
            _restoring = true;
            try
            {
                _SetLayerHeight(slice.SliceHeight, explicitChange: false);
                RaisePropertyChanged(nameof(ModelTotalHeightMm));
                RaisePropertyChanged(nameof(ModelTotalHeightText));
                RaisePropertyChanged(nameof(EstimatedLayerCount));
                RaisePropertyChanged(nameof(EstimatedLayerCountText));
            }
            finally { _restoring = wasRestoring; }
        }
    }
}
