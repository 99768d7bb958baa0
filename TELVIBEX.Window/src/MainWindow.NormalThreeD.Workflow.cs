/*
 * Runs the rotary-surface compile checks and the surface-guide face and boundary workflow in the
 * main window. The static helpers check that the lens calibration has a measured STF height
 * mapping, reject non-finite track points, and compile tracks to a CC3D trace. They also pick out
 * generated terminal tails whose points all map to one X, Y and focus DAC triple, and pair each
 * with its complete source edge. The UI methods start workspace tools whose callbacks first
 * confirm the document and target are unchanged, build boundaries and face projections inside a
 * busy dialog, show a preview as AIS shapes, and apply it. The preview, its workspace and its
 * visuals are owned together and released only through ClearSurfaceFacePreview; long work raises
 * the projection-busy flag and refreshes the workflow in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    /// <summary>
    /// Face chosen on the target body; null means the whole model is mapped, which also re-enables
    /// cylinder mode and the keep-position option.
    /// </summary>
    private SubshapeReference? _surfaceFaceReference;
    /// <summary>
    /// Set by the whole-model button so that a refresh does not reload the face from a layout
    /// already applied to the sources.
    /// </summary>
    private bool _surfaceFaceWholeModelOverride;
    /// <summary>
    /// Body that the face reference belongs to; when a refresh sees a different target, all face
    /// state is reset.
    /// </summary>
    private Body? _surfaceFaceTarget;
    /// <summary>
    /// Projection built by PrepareSurfaceFace and waiting to be applied; it is disposed only by
    /// ClearSurfaceFacePreview or by the failure path that built it.
    /// </summary>
    private SurfaceFaceProjection? _surfaceFacePreview;
    /// <summary>
    /// Workspace the preview visuals were displayed in; they are removed from this workspace even
    /// if the current one has since changed.
    /// </summary>
    private WorkspaceController? _surfaceFacePreviewWorkspace;
    /// <summary>
    /// Preview shapes currently displayed; each one is disposed when the preview is cleared.
    /// </summary>
    private readonly List<AIS_Shape> _surfaceFaceVisuals = new();

    /// <summary>
    /// Fails unless the lens can drive focus from a measured height. The production calibration is
    /// validated first. A mapper is then built without plane correction. It must have ready height
    /// focus, be neither XY-only nor fixed-focus, use the STF piecewise-linear mapping, have a
    /// reference height, and span a finite Z range with minimum below maximum. Any failure throws
    /// InvalidOperationException.
    /// </summary>
    internal static DynamicFocusMapper CreateRotarySurfaceFocusMapper(NormalThreeDCompilationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        ValidateNormalThreeDProductionCalibration(
            context.FieldSizeMm,
            context.CorGrid,
            context.PlaneFocusReady,
            context.IsXyOnly,
            context.FixedFocusS);
        // planeCorrection is null, so the checks below judge the lens height mapping alone;
        // QualifyRotarySurfaceTails builds a separate mapper that includes the correction grid.
        var mapper = new DynamicFocusMapper(
            context.Profile,
            planeCorrection: null,
            context.LensAffine,
            context.CoordinateSpanMm,
            context.AreaCorrection);
        // For example, a calibrated range of 0 to 0 mm fails the minimum-below-maximum check, and
        // a NaN bound fails the finiteness check, so either one throws.
        if (!context.HeightFocusReady || context.IsXyOnly || context.FixedFocusS.HasValue
            || mapper.HeightMappingKind != DynamicFocusHeightMappingKind.Mm3dStfPiecewiseLinear
            || !mapper.HasReferenceHeight
            || !double.IsFinite(mapper.MinimumCalibratedZMm)
            || !double.IsFinite(mapper.MaximumCalibratedZMm)
            || mapper.MinimumCalibratedZMm >= mapper.MaximumCalibratedZMm)
        {
            throw new InvalidOperationException(
                "旋转曲面需要带有实测高度映射的 3D 镜头配置；当前镜头没有可用的 STF 动态焦点映射。");
        }

        return mapper;
    }

    /// <summary>
    /// Compiles one rotary-surface segment for output. The focus-mapper check and the point check
    /// both run before compiling, so a bad lens or a bad coordinate throws before the protocol
    /// compiler is called. The compiler gets fixed options: not a preview, red light included, no
    /// layer optimization or dynamic focus, and the protocol retained.
    /// </summary>
    internal CC3DProtocolTraceDocument CompileRotarySurfaceFocusSegment(
        IReadOnlyList<TELVIBEXPenGroup> groups,
        NormalThreeDCompilationContext context,
        LaserPhysicalType laserType,
        CancellationToken ct = default,
        RotarySurfaceTailQualification? tailQualification = null,
        ObjectEngravingStageIteration? engravingStageIteration = null)
    {
        ct.ThrowIfCancellationRequested();
        // Only the mapper's checks matter here; the mapper itself is discarded.
        _ = CreateRotarySurfaceFocusMapper(context);
        if (groups == null || groups.Count == 0)
        {
            throw new InvalidOperationException("旋转曲面段没有可加工轨迹。");
        }

        // Null groups and null tracks are skipped, not rejected; only the coordinates of the
        // remaining points are checked.
        foreach (TELVIBEX.Occt.Pnt point in groups.Where(g => g != null).SelectMany(g => g.Tracks)
            .Where(track => track != null).SelectMany(track => track.Points))
        {
            // Cancellation is checked on every point, so a long track list can be stopped partway
            // through.
            ct.ThrowIfCancellationRequested();
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z))
            {
                throw new InvalidOperationException("旋转曲面轨迹包含无效的 XYZ 坐标，未下发路径。");
            }
        }

        // The tail qualification is rebound to this context with ForContext; a null qualification
        // stays null. The list is capped at 500,000 records, and a false return becomes an
        // InvalidOperationException.
        if (!_TryCompileNormalThreeDProtocol(
                out CC3DProtocolTraceDocument trace,
                out _,
                preview: false,
                groups,
                context,
                focusHeightResolver: null,
                canOptimizeLayer: false,
                includeRedLight: true,
                laserType: laserType,
                retainProtocol: true,
                repeatable: false,
                ignoreLayerFileIntervals: false,
                noFieldContent: null,
                maxTotalListRecords: 500_000,
                cancellationToken: ct,
                allowDynamicFocus: false,
                separateContours: false,
                reportProgress: false,
                producer: null,
                compiledFieldClipNotice: null,
                rotarySurfaceTailQualification: tailQualification?.ForContext(context),
                forceFusionStrokeBoundaries: false,
                compiledOutputSources: null,
                engravingStageIteration: engravingStageIteration,
                initialSourcePositionMm: null,
                initialSourcePositionIsTransformed: true))
        {
            throw new InvalidOperationException("旋转曲面轨迹无法编译，未下发路径。");
        }

        return trace;
    }

    /// <summary>
    /// Finds terminal tails that may be compiled as part of their source edge. Each candidate tail
    /// must lie on a single focus plane: every point must map through the corrected mapper to
    /// exactly the same X, Y and focus DAC values as its first point. Qualifying tails are recorded
    /// together with the complete observation of the same source edge.
    /// </summary>
    internal static RotarySurfaceTailQualification QualifyRotarySurfaceTails(
        IReadOnlyList<SegmentedRotaryMarkSegment> segments,
        NormalThreeDCompilationContext context,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(segments);
        // Called only so that an unusable lens throws before any track is examined; the mapper
        // itself goes unused.
        DynamicFocusMapper mapper = CreateRotarySurfaceFocusMapper(context);
        var effective = new DynamicFocusMapper(
            context.Profile,
            context.CorGrid,
            context.LensAffine,
            context.CoordinateSpanMm,
            context.AreaCorrection);
        // Distinct drops repeated tracks, so a track shared by several segments or groups is
        // judged once.
        LaserTrack[] surfaceTracks = segments
            .Where(segment => segment is not null)
            .SelectMany(segment => segment.Groups)
            .Where(group => group is not null)
            .SelectMany(group => group.Tracks)
            .Where(track => track is not null)
            .Distinct()
            .ToArray();
        // Each surviving track's own edge identity becomes a key, so the dictionary lookup for a
        // candidate below cannot miss.
        var originals = surfaceTracks
            .GroupBy(track => track.RotarySurfaceCut.SourceEdgeIdentity)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var qualification = new RotarySurfaceTailQualification(context);
        // Exact equality, no tolerance.
        static bool SamePoint(TELVIBEX.Occt.Pnt a, TELVIBEX.Occt.Pnt b) => a.SquareDistance(b) == 0;
        // The X, Y and final focus the effective mapper (with the correction grid) commands for the
        // point; a clamped height, a saturated focus or a point outside the field resolves to
        // nothing.
        bool TryCanonicalFocus(TELVIBEX.Occt.Pnt point, out (short X, short Y, short Z) focus)
        {
            focus = default;
            DynamicFocusPointResult mapped;
            // Only InvalidOperationException counts as an unmappable point; any other exception
            // propagates out of the method.
            try { mapped = effective.MapPointMm(point.X, point.Y, point.Z); }
            catch (InvalidOperationException) { return false; }
            if (mapped.HeightWasClamped || mapped.FocusWasSaturated) return false;
            focus = (mapped.XDac, mapped.YDac, mapped.FinalFocusDac);
            return true;
        }
        foreach (LaserTrack track in surfaceTracks)
        {
            ct.ThrowIfCancellationRequested();
            // A candidate must be a generated terminal tail that starts strictly inside the source
            // edge and ends exactly at it. For example, fractions 0.8 to 1 pass, while 0 to 1 or
            // 0.5 to 0.9 are skipped. It needs two or more points, its ends must equal the
            // retained edge ends exactly, and the original edge's start and end must coincide at
            // this pose.
            if (!track.RotarySurfaceCut.IsGeneratedTerminalTail
                || track.RotarySurfaceCut.SourceStartFraction <= 0d
                || track.RotarySurfaceCut.SourceStartFraction >= 1d
                || track.RotarySurfaceCut.SourceEndFraction != 1d
                || track.Points.Count < 2
                || track.Points[0].SquareDistance(track.RotarySurfaceCut.RetainedEdgeStartAtThisPose) != 0
                || track.Points[^1].SquareDistance(track.RotarySurfaceCut.RetainedEdgeEndAtThisPose) != 0
                || !SamePoint(
                    track.RotarySurfaceCut.OriginalEdgeStartAtThisPose,
                    track.RotarySurfaceCut.OriginalEdgeEndAtThisPose))
            {
                continue;
            }

            // If several tracks are complete observations of the edge, the first one in track
            // order is used.
            LaserTrack? original = originals[track.RotarySurfaceCut.SourceEdgeIdentity]
                .FirstOrDefault(candidate => candidate.RotarySurfaceCut.IsCompleteSourceEdgeObservation);
            // The first point's DAC triple is the reference; if that point cannot be mapped, the
            // tail is skipped.
            if (original is null || !TryCanonicalFocus(track.Points[0], out (short X, short Y, short Z) finalFocus))
            {
                continue;
            }
            // A single differing value ends the scan. For example, focus values 1200, 1200, 1201
            // fail, and so does a point that cannot be mapped.
            bool samePlane = true;
            foreach (TELVIBEX.Occt.Pnt point in track.Points)
            {
                if (!TryCanonicalFocus(point, out (short X, short Y, short Z) focus)
                    || focus.X != finalFocus.X || focus.Y != finalFocus.Y || focus.Z != finalFocus.Z)
                {
                    samePlane = false;
                    break;
                }
            }
            if (samePlane)
            {
                qualification.Add(track, original);
            }
        }
        return qualification;
    }

    /// <summary>
    /// Starts boundary selection on the chosen target. The document is captured now so that the
    /// tool's callback does nothing if the document was replaced or the target was removed while
    /// the tool was active.
    /// </summary>
    private void DrawSurfaceBoundary_Click(object sender, RoutedEventArgs e)
    {
        if (!(CanUseSurfaceGuide()
            && ThreeDProjectionTarget.SelectedItem is Body target))
        {
            return;
        }
        var context = InteractiveContext.Current;
        Model document = context.Document;
        // Any open face preview is dropped first, so its visuals and its projection do not outlive
        // the boundary edit.
        ClearSurfaceFacePreview();
        context.WorkspaceController.StartTool(new SelectSurfaceBoundaryTool(
            target,
            references =>
            {
                if (!ReferenceEquals(context.Document, document)
                    || !document.Contains(target))
                {
                    return;
                }
                GenerateSurfaceBoundary(target, references);
            }));
        SetSurfaceGuideNotice(SurfaceMappingText.T("BoundarySelect"));
    }

    /// <summary>
    /// Builds a boundary body from the chosen subshapes. The projection-busy flag is raised and the
    /// guide refreshed so that its controls disable. The heavy Build step runs in the busy dialog,
    /// then Apply runs here and returns the new body. Cancellation clears the notice; any other
    /// error is logged and shown. Both of those paths return null.
    /// </summary>
    internal Body? GenerateSurfaceBoundary(
        Body target,
        SubshapeReference[] references)
    {
        _surfaceGuideProjectionBusy = true;
        try
        {
            RefreshSurfaceGuide();
            // The preparation is disposed when the method leaves, after Apply or after a failure.
            using var prepared = new SurfaceBoundaryPreparation(
                InteractiveContext.Current.Document,
                target,
                references);
            var dialog = new ImportBusyDialog(
                this,
                SurfaceMappingText.T("BoundaryPreparing"),
                target.Name) { Title = SurfaceMappingText.T("BoundaryDraw") };
            // In background UI tests, the dialog opens off-screen and never takes focus.
            if (AppContext.CommandLine?.EnableBackgroundUiTest == true)
            {
                dialog.ShowActivated = false;
                dialog.WindowStartupLocation = WindowStartupLocation.Manual;
                dialog.Left = -20000d;
                dialog.Top = -20000d;
                dialog.SourceInitialized += (_, _) => App.ApplyUiPipelineNoActivateStyle(dialog);
            }
            // The callback receives the dialog's token and progress reporter. An
            // OperationCanceledException raised here or by Apply is caught below and only clears
            // the notice.
            _ = dialog.Run(
                (token, progress) =>
                {
                    prepared.Build(token, progress);
                    return true;
                },
                CancellationToken.None);
            Body created = prepared.Apply();
            SetSurfaceGuideNotice(SurfaceMappingText.F(
                "BoundaryDone", prepared.LoopCount));
            return created;
        }
        catch (OperationCanceledException)
        {
            SetSurfaceGuideNotice(null);
            return null;
        }
        catch (Exception ex)
        {
            HardwareRuntimeLog.Write(
                "SurfaceBoundary.CreateFailed",
                ex + "\n" + ex.Data["SurfaceBoundary.Details"]);
            SetSurfaceGuideNotice(OperatorErrorText.ForDisplay(ex.Message));
            return null;
        }
        finally
        {
            _surfaceGuideProjectionBusy = false;
            _RefreshThreeDWorkflow();
        }
    }

    /// <summary>
    /// Removes each preview visual from the workspace where it was shown, without an immediate
    /// redraw. Each visual is disposed in a finally block, even if Remove throws or no workspace is
    /// recorded. The projection is then disposed and the ownership fields are cleared.
    /// </summary>
    private void ClearSurfaceFacePreview()
    {
        foreach (AIS_Shape visual in _surfaceFaceVisuals)
        {
            try
            {
                _surfaceFacePreviewWorkspace?.AisContext?.Remove(
                    visual,
                    false);
            }
            finally
            {
                visual.Dispose();
            }
        }
        _surfaceFaceVisuals.Clear();
        _surfaceFacePreview?.Dispose();
        _surfaceFacePreview = null;
        // The removals passed false, so the view is invalidated once here, after all of them.
        _surfaceFacePreviewWorkspace?.Invalidate(false, false);
        _surfaceFacePreviewWorkspace = null;
    }

    /// <summary>
    /// Besides clearing the preview, this forgets the target, the face and the whole-model choice,
    /// so the next refresh may adopt a layout from the sources again.
    /// </summary>
    private void ResetSurfaceFace()
    {
        ClearSurfaceFacePreview();
        _surfaceFaceTarget = null;
        _surfaceFaceReference = null;
        _surfaceFaceWholeModelOverride = false;
    }

    /// <summary>
    /// Syncs face state and controls with the current target and sources. Returns early if the face
    /// controls do not exist yet. When whole-model mode is not forced, it can adopt the face and
    /// size from the layout already applied to a source, then sets which buttons are enabled and
    /// visible.
    /// </summary>
    private void RefreshSurfaceFace(Body? target, Body[] sources,
        bool busy, bool editing)
    {
        if (MappingPickFace is null)
        {
            return;
        }
        if (_surfaceFaceTarget is not null && !ReferenceEquals(target, _surfaceFaceTarget))
        {
            ResetSurfaceFace();
        }
        if (target is not null && !_surfaceFaceWholeModelOverride)
        {
            // Uses the first source whose 3D engraving model is a CustomBackingModel aimed at this
            // target and carrying a face layout.
            var sourceLayout = sources
                .Select(body => (body.Shape as IEngravable)?.Engraving?.Model3D)
                .OfType<CustomBackingModel>()
                .FirstOrDefault(model => model.TargetBodyGuid == target.Guid &&
                                         model.FaceLayout is not null);
            // Selecting the same face again must preserve in-progress offsets, so a
            // refresh from the already-applied source must never overwrite this
            // editable local draft.
            if (sourceLayout is not null &&
                (_surfaceFaceReference is null ||
                 (!_surfaceMappingDraftDirty && _surfaceFacePreview is null)))
            {
                _surfaceFaceTarget = target;
                _surfaceFaceReference = sourceLayout.FaceLayout!.Face;
                // The previous value is restored rather than cleared, so a call made during an
                // outer refresh leaves the flag set.
                bool refreshing = _surfaceMappingRefreshing;
                _surfaceMappingRefreshing = true;
                try
                {
                    // Written with G9 in the current culture, matching the current-culture parse
                    // in PrepareSurfaceFace.
                    MappingFaceSize.Text = sourceLayout.FaceLayout.SizePercent
                        .ToString("G9", System.Globalization.CultureInfo.CurrentCulture);
                }
                finally
                {
                    _surfaceMappingRefreshing = refreshing;
                }
            }
        }
        MappingPickFace.IsEnabled = !busy && !editing && target is not null;
        MappingDrawBoundary.IsEnabled = !busy && !editing && target is not null;
        // The face index is shown one-based: index 0 appears as F1.
        MappingFaceStatus.Text = _surfaceFaceReference is null
            ? SurfaceMappingText.T("WholeModel")
            : SurfaceMappingText.T("FaceSelected") + " F" +
              (_surfaceFaceReference.Index + 1).ToString();
        MappingFaceFit.Visibility = _surfaceFaceReference is null
            ? Visibility.Collapsed : Visibility.Visible;
        // A preview needs a chosen face and at least one source. Cancel needs only an open
        // preview, and stays enabled while a drawing tool is in use.
        MappingFacePreviewButton.IsEnabled = !busy && !editing &&
            _surfaceFaceReference is not null && sources.Length > 0;
        MappingFaceCancelButton.IsEnabled = !busy && _surfaceFacePreview is not null;
        MappingCylinder.IsEnabled = _surfaceFaceReference is null;
        MappingKeepPosition.Visibility = _surfaceFaceReference is null
            ? Visibility.Visible : Visibility.Collapsed;
        MappingFaceWrapNote.Visibility = _surfaceFaceReference is not null &&
                                         MappingWrap.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
        UpdateSurfaceMappingVisibility();
    }

    /// <summary>
    /// Starts face picking on the chosen target. The sources are computed at click time and
    /// captured by the callback, which reselects exactly those sources. A pick resets the size to
    /// 100 and the offsets and rotation to 0, then marks the draft dirty.
    /// </summary>
    private void PickSurfaceFace_Click(object sender, RoutedEventArgs e)
    {
        if (!(CanUseSurfaceGuide()
            && ThreeDProjectionTarget.SelectedItem is Body target))
        {
            return;
        }
        var context = InteractiveContext.Current;
        Model document = context.Document;
        var sources = SurfaceGuideSources(document,
            out bool loadedSourceChanged, out bool projectionChanged);
        ClearSurfaceFacePreview();
        context.WorkspaceController.StartTool(new SelectSurfaceFaceTool(target,
            reference =>
            {
                if (!ReferenceEquals(context.Document, document)
                    || !document.Contains(target))
                {
                    return;
                }
                _surfaceFaceTarget = target;
                _surfaceFaceReference = reference;
                MappingFaceSize.Text = "100";
                _surfaceFaceWholeModelOverride = false;
                MappingOffsetU.Text = "0";
                MappingOffsetV.Text = "0";
                MappingRotation.Text = "0";
                // Cylinder mode is disabled once a face is set, so a pick switches a checked
                // cylinder option over to projection.
                if (MappingCylinder.IsChecked == true)
                {
                    MappingProjection.IsChecked = true;
                }
                // The 3D inventory can be another loaded model on another plane.
                // Surface-face picking must never retarget that unrelated model.
                context.WorkspaceController.Selection.SelectEntities(
                    sources,
                    SelectionManager.SelectionMode.Replace);
                _surfaceMappingDraftDirty = true;
                SetSurfaceGuideNotice(SurfaceMappingText.T("FaceReady"));
                _RefreshThreeDWorkflow();
            }));
    }

    /// <summary>
    /// Forces whole-model mapping for the current target. The override flag stops
    /// RefreshSurfaceFace from pulling the face back from an applied layout.
    /// </summary>
    private void WholeSurfaceModel_Click(object sender, RoutedEventArgs e)
    {
        ResetSurfaceFace();
        _surfaceFaceTarget = ThreeDProjectionTarget.SelectedItem as Body;
        _surfaceFaceWholeModelOverride = true;
        _surfaceMappingDraftDirty = true;
        _RefreshThreeDWorkflow();
    }

    /// <summary>
    /// Builds and shows a face preview; it returns false when no face or target is set. Any earlier
    /// preview is cleared first. On any exception the new projection is disposed, through
    /// ClearSurfaceFacePreview if it was already stored and directly otherwise, and the exception
    /// is rethrown. The busy flag is lowered and the workflow refreshed in every case.
    /// </summary>
    private bool PrepareSurfaceFace()
    {
        ClearSurfaceFacePreview();
        var context = InteractiveContext.Current;
        var target = ThreeDProjectionTarget.SelectedItem as Body;
        var sources = SurfaceGuideSources(context.Document,
            out bool loadedSourceChanged, out bool projectionChanged);
        if (_surfaceFaceReference is null || target is null)
        {
            return false;
        }
        // The size text is parsed in the current culture and must be finite and above zero. For
        // example, "0", "-5" or non-numeric text throws a SurfaceMappingException before anything
        // is built.
        if (!double.TryParse(MappingFaceSize.Text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture,
                out double spanMm) || !double.IsFinite(spanMm) || spanMm <= 0d)
        {
            throw new Core.Auxiliary.SurfaceMappingException(
                SurfaceMappingText.T("Invalid"));
        }
        // Created before the try block, so the catch can dispose it if building or display fails.
        var prepared = new SurfaceFaceProjection(
            context.Document,
            target,
            sources,
            _surfaceFaceReference,
            ReadSurfaceMappingOptions(),
            spanMm);
        _surfaceGuideProjectionBusy = true;
        try
        {
            RefreshSurfaceGuide();
            var dialog = new ImportBusyDialog(
                this,
                SurfaceMappingText.T("FacePreparing"),
                target.Name) { Title = SurfaceMappingText.T("FacePreview") };
            if (AppContext.CommandLine?.EnableBackgroundUiTest == true)
            {
                dialog.ShowActivated = false;
                dialog.WindowStartupLocation = WindowStartupLocation.Manual;
                dialog.Left = -20000d;
                dialog.Top = -20000d;
                dialog.SourceInitialized += (_, _) => App.ApplyUiPipelineNoActivateStyle(dialog);
            }
            _ = dialog.Run(
                (token, progress) =>
                {
                    prepared.Build(token, progress);
                    return true;
                },
                CancellationToken.None);
            // A projection that reports it is no longer current raises FaceChanged; the catch then
            // disposes it.
            if (!prepared.IsCurrent())
            {
                throw new Core.Auxiliary.SurfaceMappingException(
                    SurfaceMappingText.T("FaceChanged"));
            }
            _surfaceFacePreview = prepared;
            _surfaceFacePreviewWorkspace = context.WorkspaceController;
            // Each world shape is disposed once it has been wrapped. Its visual is displayed
            // without a redraw and deactivated so it cannot be picked.
            foreach (TopoDS_Shape worldPreview in prepared.WorldPreview)
            {
                using (worldPreview)
                {
                    var visual = new AIS_Shape(worldPreview);
                    visual.SetColor(new Quantity_Color(0.9, 0.16, 0.08,
                        Quantity_TypeOfColor.Quantity_TOC_RGB));
                    visual.SetWidth(2);
                    visual.SetZLayer(-2);
                    context.WorkspaceController.AisContext.Display(
                        visual, false);
                    context.WorkspaceController.AisContext.Deactivate(visual);
                    _surfaceFaceVisuals.Add(visual);
                }
            }
            // Guards the rotation write with the refreshing flag, then resets the flag to false
            // instead of restoring its earlier value.
            _surfaceMappingRefreshing = true;
            try
            {
                MappingRotation.Text = prepared.Options.RotationDegrees
                    .ToString("G9", System.Globalization.CultureInfo.CurrentCulture);
            }
            finally
            {
                _surfaceMappingRefreshing = false;
            }
            var viewport = context.ViewportController;
            if (viewport?.V3dView is not null)
            {
                // Unlocks the view from its plane, turns it to the projection's view direction and
                // up vector, and fits it to the face bounds with a 0.12 margin.
                viewport.LockedToPlane = false;
                Dir viewDir = prepared.ViewDirection;
                Dir viewUp = prepared.ViewUp;
                viewport.V3dView.SetProj(viewDir.X, viewDir.Y, viewDir.Z);
                viewport.V3dView.SetUp(viewUp.X, viewUp.Y, viewUp.Z);
                using TopoDS_Shape faceShape = prepared.WorldFace;
                using var bounds = new Bnd_Box();
                BRepBndLib.AddOptimal(faceShape, bounds, false, false);
                viewport.V3dView.FitAll(bounds, 0.12);
            }
            SetSurfaceGuideNotice(SurfaceMappingText.T("FacePreviewReady"));
            context.WorkspaceController.Invalidate(false, false);
            return true;
        }
        catch
        {
            // If the preview was already stored it is cleared along with its visuals; otherwise
            // only the projection is disposed.
            if (ReferenceEquals(_surfaceFacePreview, prepared))
            {
                ClearSurfaceFacePreview();
            }
            else
            {
                prepared.Dispose();
            }
            throw;
        }
        finally
        {
            _surfaceGuideProjectionBusy = false;
            _RefreshThreeDWorkflow();
        }
    }

    /// <summary>
    /// Runs the preview and reports failures as a notice. A false return, meaning no face or
    /// target, changes nothing.
    /// </summary>
    private void PreviewSurfaceFace_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseSurfaceGuide())
        {
            return;
        }
        try
        {
            _ = PrepareSurfaceFace();
        }
        catch (OperationCanceledException)
        {
            SetSurfaceGuideNotice(null);
        }
        catch (Exception ex)
        {
            HardwareRuntimeLog.Write("SurfaceFace.PreviewFailed", ex.ToString());
            SetSurfaceGuideNotice(OperatorErrorText.ForDisplay(ex.Message));
        }
    }

    private void CancelSurfaceFacePreview_Click(object sender, RoutedEventArgs e)
    {
        ClearSurfaceFacePreview();
        SetSurfaceGuideNotice(null);
        _RefreshThreeDWorkflow();
    }

    /// <summary>
    /// Commits the open preview, or builds one first. If preparation returns false, the method
    /// returns quietly, but the finally block still refreshes the workflow. Every failure clears
    /// the preview so that a failed projection is not applied later.
    /// </summary>
    private void ApplySurfaceFace()
    {
        try
        {
            if (_surfaceFacePreview is null && !PrepareSurfaceFace())
            {
                return;
            }
            _surfaceGuideProjectionBusy = true;
            // The busy flag is raised only after preparation, because PrepareSurfaceFace raises
            // and lowers it itself.
            int count = _surfaceFacePreview!.Apply();
            ClearSurfaceFacePreview();
            // A clean draft lets the next refresh adopt the newly applied layout from the sources.
            _surfaceMappingDraftDirty = false;
            SetSurfaceGuideNotice(SurfaceMappingText.F("Done", count));
        }
        catch (OperationCanceledException)
        {
            ClearSurfaceFacePreview();
            SetSurfaceGuideNotice(null);
        }
        catch (Exception ex)
        {
            HardwareRuntimeLog.Write("SurfaceFace.ApplyFailed", ex.ToString());
            ClearSurfaceFacePreview();
            SetSurfaceGuideNotice(OperatorErrorText.ForDisplay(ex.Message));
        }
        finally
        {
            _surfaceGuideProjectionBusy = false;
            _RefreshThreeDWorkflow();
        }
    }

    /// <summary>
    /// Unsubscribes from the old workspace so its events stop reaching this window, then forgets
    /// the workspace and the document.
    /// </summary>
    private void DetachSurfaceGuide()
    {
        ClearSurfaceFacePreview();
        if (_surfaceGuideWorkspace is not null)
        {
            _surfaceGuideWorkspace.Selection.SelectionChanged -=
                SurfaceGuideSelectionChanged;
            _surfaceGuideWorkspace.PropertyChanged -=
                SurfaceGuideWorkspaceChanged;
        }
        _surfaceGuideWorkspace = null;
        _surfaceGuideDocument = null;
        ClearSurfaceModelImportHint();
    }

    /// <summary>
    /// Brings the surface guide up to the current workspace and document: it follows that
    /// workspace's selection and tool, lists the document's models as projection targets (one
    /// model is shown by name, several in the picker), and refreshes the mapping editor, the face
    /// controls and the guide's buttons. A drawing tool in use counts as editing.
    /// </summary>
    private void RefreshSurfaceGuide()
    {
        var context = InteractiveContext.Current;
        var workspace = context?.WorkspaceController;
        var document = context?.Document as Model;
        // Handlers are rebound only when the workspace or document actually changes, which avoids
        // duplicate subscriptions on repeated refreshes.
        if (!ReferenceEquals(workspace, _surfaceGuideWorkspace)
            || !ReferenceEquals(document, _surfaceGuideDocument))
        {
            DetachSurfaceGuide();
            if (workspace is not null)
            {
                workspace.Selection.SelectionChanged += SurfaceGuideSelectionChanged;
                workspace.PropertyChanged += SurfaceGuideWorkspaceChanged;
            }
            _surfaceGuideWorkspace = workspace;
            _surfaceGuideDocument = document;
        }
        if (ThreeDProjectionTarget is null)
        {
            return;
        }
        IReadOnlyList<Body> models = ThreeDWorkflowState.ModelBodies(document);
        var target = ThreeDProjectionTarget.SelectedItem as Body;
        // The list is rebuilt only when its order or content differs. The old selection is kept if
        // it is still listed, otherwise the only model is selected, otherwise nothing is.
        if (!ThreeDProjectionTarget.Items.Cast<object>().SequenceEqual(models))
        {
            // The flag keeps the target change from clearing the import hint.
            _surfaceGuideUpdatingTarget = true;
            try
            {
                ThreeDProjectionTarget.Items.Clear();
                foreach (Body model in models)
                {
                    ThreeDProjectionTarget.Items.Add(model);
                }
                ThreeDProjectionTarget.SelectedItem = target is not null && models.Contains(target)
                    ? target
                    : models.Count == 1 ? models[0] : null;
            }
            finally
            {
                _surfaceGuideUpdatingTarget = false;
            }
            target = ThreeDProjectionTarget.SelectedItem as Body;
        }
        ThreeDProjectionTargetPicker.Visibility = models.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        ThreeDSingleProjectionTarget.Text = models.Count == 1
            ? SurfaceModelLabelConverter.DisplayName(models[0]) : string.Empty;
        ThreeDModelHint.Text = _surfaceGuideModelImportHint ?? string.Empty;
        ThreeDSurfaceImportProgress.Visibility = _surfaceGuideImportBusy ? Visibility.Visible : Visibility.Collapsed;

        // Any editing lock, projection or import work, busy model controls or a held laser launch
        // gate disables the guide's editing actions.
        bool busy = _surfaceGuideEditingLocked || _surfaceGuideProjectionBusy || _surfaceGuideImportBusy
            || ThreeDSurfaceModelControls?.IsBusy == true || TELVIBEX.Common.LaserOperationLaunchGate.IsHeld;
        bool drawing = workspace?.CurrentTool is not null;
        var sources = SurfaceGuideSources(document, out _, out _);
        RefreshSurfaceMappingEditor(target, sources, busy, drawing);
        RefreshSurfaceFace(target, sources, busy, drawing);
        ThreeDImportModelButton.IsEnabled = !busy;
        ThreeDExitDrawingButton.IsEnabled = drawing;
        ThreeDUngroupArtworkButton.IsEnabled = !busy && !drawing
            && sources.Any(body => body.Shape is Group2D);
        ThreeDAutoProjectButton.IsEnabled = !busy
            && ModelCommands.CanAssignSurfaceProjection(document, target, sources);
    }

    /// <summary>
    /// The artwork the guide maps: the selected visible artwork when any is selected, else all of
    /// it. The mapping editor keeps what it last loaded (its scope, the target and these sources,
    /// and its settings, the sources' applied options): loadedSourceChanged tells that these
    /// sources are not the ones it loaded, projectionChanged that their applied options differ.
    /// </summary>
    private Body[] SurfaceGuideSources(Model? document, out bool loadedSourceChanged,
        out bool projectionChanged)
    {
        Body[] artwork = SurfaceGuideArtwork(document);
        var selected = new HashSet<Body>(InteractiveContext.Current?.WorkspaceController?.Selection?
            .SelectedEntities.OfType<Body>() ?? Enumerable.Empty<Body>());
        Body[] chosen = artwork.Where(selected.Contains).ToArray();
        Body[] sources = chosen.Length > 0 ? chosen : artwork;
        // The loaded scope is compared by its suffix. For example, sources A and B must match a
        // scope ending in ":A;B" in that order.
        loadedSourceChanged = _surfaceMappingScope is null || !_surfaceMappingScope.EndsWith(
            ":" + string.Join(";", sources.Select(source => source.Guid)), StringComparison.Ordinal);
        // The settings key joins the hash codes of each source's mapping options with semicolons.
        // A source without an enabled custom backing model contributes the hash of default
        // options.
        projectionChanged = _surfaceMappingSettings != string.Join(";", sources
            .Select(source => source.Shape is IEngravable { Engraving: { Enable3D: true } } engravable
                ? engravable.Engraving.Model3D as CustomBackingModel
                : null)
            .Select(model => (model?.Mapping ?? new Core.Auxiliary.SurfaceMappingOptions()).GetHashCode()));
        return sources;
    }

    /// <summary>
    /// Only a change of the current tool schedules a refresh, so the exit-drawing and editing
    /// buttons follow tool start and end.
    /// </summary>
    private void SurfaceGuideWorkspaceChanged(object? sender,
        PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WorkspaceController.CurrentTool))
        {
            _ScheduleThreeDWorkflowRefresh();
        }
    }
}
