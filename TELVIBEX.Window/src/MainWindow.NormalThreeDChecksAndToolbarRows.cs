/*
 * Supports the normal (non-rotary, non-extension-axis) 3D marking workflow and the toolbar layout
 * of the main window. Static helpers format field-clip notices, log compilation failures with
 * point bounds, and run the calibration and lens checks that either return or throw
 * InvalidOperationException. Two builders turn visible artwork into pen groups: one for red-light
 * preview and one for the marking trajectory. Each shows an operator notice and returns false when
 * it has nothing to output. The visibility code decides when the 3D workspace and its model
 * toolbar show, and remembers the toolbar state across 3D exits. The row code rebuilds the default
 * toolbar rows and collapses rows with no visible toolbar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class MainWindow : IRotaryCc3dOutput, ITpmMarkingOutput, IReliefDynamicFocusOutput
{
    /// <summary>
    /// Picks one of two localized templates. An empty clip result fills only the field size.
    /// Otherwise the slots are field size, clipped, removed and outside-point counts, in that
    /// order. Current culture is used, so a field of 110.5 shows with the operator's decimal
    /// separator.
    /// </summary>
    internal static string FormatNormalThreeDFieldClipNotice(
        double fieldSizeMm,
        CC3DFieldClipResult result)
    {
        if (result.IsEmpty)
        {
            return string.Format(
                CultureInfo.CurrentCulture,
                CalibrationText.T("NormalFieldClipEmpty"),
                fieldSizeMm);
        }

        return string.Format(
            CultureInfo.CurrentCulture,
            CalibrationText.T("NormalFieldClipApplied"),
            fieldSizeMm,
            result.Statistics.ClippedSegmentCount,
            result.Statistics.RemovedSegmentCount,
            result.Statistics.OutsidePointCount);
    }

    /// <summary>
    /// Can be called from a worker thread. Off the UI thread it posts itself back through
    /// BeginInvoke and returns at once, so the warning appears asynchronously. The posted call then
    /// passes CheckAccess and notifies on the UI thread.
    /// </summary>
    private void NotifyNormalThreeDFieldClipping(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => NotifyNormalThreeDFieldClipping(message));
            return;
        }

        HardwareNotification.Notify(
            message,
            HardwareEventLevel.Warning,
            this);
    }

    /// <summary>
    /// Logging runs in two tiers. The full write includes point bounds built by
    /// CaptureNormalThreeDCompilationFailureData. If building or writing them throws, a second
    /// write records only that the capture failed and the failing exception's type. Both tiers pass
    /// the original exception and its message.
    /// </summary>
    private static void LogNormalThreeDCompilationFailure(
        Exception original,
        IReadOnlyList<TELVIBEXPenGroup> groups,
        double physicalFieldMm,
        double? coordinateSpanMm)
    {
        try
        {
            HardwareRuntimeLog.Write(
                "UI.CC3D.CompilationFailed",
                original.Message,
                CaptureNormalThreeDCompilationFailureData(
                    groups,
                    physicalFieldMm,
                    coordinateSpanMm),
                original);
        }
        catch (Exception logException)
        {
            // Fallback payload avoids touching the groups again, since walking them may be what
            // threw.
            try
            {
                HardwareRuntimeLog.Write(
                    "UI.CC3D.CompilationFailed",
                    original.Message,
                    new Dictionary<string, object?>
                    {
                        ["boundsCaptureFailed"] = true,
                        ["boundsCaptureExceptionType"] = logException.GetType().FullName
                    },
                    original);
            }
            catch
            {
                // Runtime logging must never mask the original machine failure.
            }
        }
    }

    /// <summary>
    /// Walks groups, then tracks, then points, skipping null groups, null tracks and tracks with no
    /// point list. Every point is counted, but a point with any NaN or infinite coordinate only
    /// raises the non-finite count and stays out of the bounds. Example: (1,2,3), (NaN,0,0),
    /// (-4,5,6) gives 3 source points, 2 finite, 1 non-finite, X from -4 to 1, Y from 2 to 5 and Z
    /// from 3 to 6.
    /// </summary>
    internal static IReadOnlyDictionary<string, object?>
        CaptureNormalThreeDCompilationFailureData(
            IReadOnlyList<TELVIBEXPenGroup>? groups,
            double physicalFieldMm,
            double? coordinateSpanMm)
    {
        var invariant = CultureInfo.InvariantCulture;
        long sourcePointCount = 0;
        long finitePoints = 0;
        // Reads finitePoints when called, which is after the loop. With no finite point, the bound
        // keys hold null instead of the untouched infinity seeds.
        string? Bound(double value) => finitePoints == 0
            ? null
            : value.ToString("G17", invariant);

        long nonFinitePointCount = 0;
        // Infinity seeds let the first finite point set both min and max through Math.Min and
        // Math.Max.
        double sourceXMinMm = double.PositiveInfinity, sourceYMinMm = double.PositiveInfinity, sourceZMinMm = double.PositiveInfinity;
        double sourceXMaxMm = double.NegativeInfinity, sourceYMaxMm = double.NegativeInfinity, sourceZMaxMm = double.NegativeInfinity;
        if (groups is not null)
        {
            foreach (var group in groups)
            {
                if (group?.Tracks is null) continue;
                foreach (var track in group.Tracks)
                {
                    if (track?.Points is null) continue;
                    foreach (var point in track.Points)
                    {
                        sourcePointCount++;
                        var x = point.X;
                        var y = point.Y;
                        var z = point.Z;
                        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
                        {
                            nonFinitePointCount++;
                            continue;
                        }

                        finitePoints++;
                        sourceXMinMm = Math.Min(sourceXMinMm, x);
                        sourceXMaxMm = Math.Max(sourceXMaxMm, x);
                        sourceYMinMm = Math.Min(sourceYMinMm, y);
                        sourceYMaxMm = Math.Max(sourceYMaxMm, y);
                        sourceZMinMm = Math.Min(sourceZMinMm, z);
                        sourceZMaxMm = Math.Max(sourceZMaxMm, z);
                    }
                }
            }
        }

        // G17 with invariant culture writes each double so it round-trips exactly, whatever the
        // machine locale. A null span gives a null value and compilationContextReady false.
        return new Dictionary<string, object?>
        {
            ["physicalFieldMmG17"] = physicalFieldMm.ToString("G17", invariant),
            ["coordinateSpanMmG17"] = coordinateSpanMm?.ToString("G17", invariant),
            ["compilationContextReady"] = coordinateSpanMm is not null,
            ["sourceBoundsSpace"] = "SOURCE_TRACK_POINTS_FINITE_XYZ",
            ["sourcePointCount"] = sourcePointCount,
            ["finiteSourcePointCount"] = finitePoints,
            ["nonFiniteSourcePointCount"] = nonFinitePointCount,
            ["sourceXMinMmG17"] = Bound(sourceXMinMm),
            ["sourceXMaxMmG17"] = Bound(sourceXMaxMm),
            ["sourceYMinMmG17"] = Bound(sourceYMinMm),
            ["sourceYMaxMmG17"] = Bound(sourceYMaxMm),
            ["sourceZMinMmG17"] = Bound(sourceZMinMm),
            ["sourceZMaxMmG17"] = Bound(sourceZMaxMm)
        };
    }

    /// <summary>
    /// Throws only for an XY-only lens with no fixed focus value supplied. Every other combination
    /// returns without a check here.
    /// </summary>
    internal static void ValidateNormalThreeDProductionCalibration(
        double fieldMm,
        Mm3dCorGrid? grid,
        bool planeFocusReady,
        bool xyOnly,
        short? fixedFocusS = null)
    {
        if (xyOnly && !fixedFocusS.HasValue)
            throw new InvalidOperationException(
                "\u5f53\u524d XY \u955c\u5934\u672a\u5b9a\u4e49\u56fa\u5b9a\u7126\u70b9\u503c\uff0c\u8bf7\u8865\u5168\u8be5\u955c\u5934\u7684\u7126\u70b9\u8bbe\u7f6e\u3002");
    }

    /// <summary>
    /// Passes when a matching correction file is loaded, or when no lens is assigned, meaning both
    /// path and hash are blank. Any other case throws. The message is built from an optional
    /// field-size prefix, then either the selection errors one per line or a fixed fallback text,
    /// then the assigned path on its own line when there is one.
    /// </summary>
    internal static void ValidateAssignedThreeDLensBinding(
        bool matchingCorLoaded,
        string? assignedLensPath,
        string? assignedLensHash,
        IReadOnlyList<string>? selectionErrors = null,
        int? fieldSizeMm = null)
    {
        if (matchingCorLoaded ||
            (string.IsNullOrWhiteSpace(assignedLensPath) &&
             string.IsNullOrWhiteSpace(assignedLensHash)))
            return;

        // Example: 300 gives "300 mm " with a trailing space, so it sits inline in the message. A
        // null size adds nothing.
        var size = fieldSizeMm is null ? string.Empty : $"{fieldSizeMm.Value} mm ";
        var detail = selectionErrors is { Count: > 0 }
            ? string.Join(Environment.NewLine, selectionErrors)
            : "\u8bf7\u68c0\u67e5\u6821\u6b63\u6587\u4ef6\u662f\u5426\u5b58\u5728\uff0c\u4ee5\u53ca\u5bfc\u5165\u540e\u6587\u4ef6\u5185\u5bb9\u662f\u5426\u88ab\u4fee\u6539\u3002";
        throw new InvalidOperationException(
            $"\u5f53\u524d {size}\u6821\u6b63\u914d\u7f6e\u65e0\u6cd5\u9a8c\u8bc1\uff0c\u672a\u4e0b\u53d1\u8def\u5f84\u3002" + Environment.NewLine +
            detail +
            (string.IsNullOrWhiteSpace(assignedLensPath)
                ? string.Empty
                : Environment.NewLine + "\u6821\u6b63\u6587\u4ef6\uff1a" + assignedLensPath));
    }

    /// <summary>
    /// Rejects any design height other than a finite zero for XY-only lenses.
    /// </summary>
    internal static void ValidateXyOnlyDesignHeight(bool isXyOnly, double sourceZMm, double resolvedZMm)
    {
        // Exact comparison with 0d accepts -0.0, because IEEE treats it as equal to zero. NaN and
        // infinities fail the IsFinite test first. A resolved Z of 0.001 throws even when the
        // source Z is 0.
        if (!isXyOnly) return;
        if (!double.IsFinite(sourceZMm) || !double.IsFinite(resolvedZMm) ||
            sourceZMm != 0d || resolvedZMm != 0d)
        {
            throw new InvalidOperationException(
                "The selected XYOnly lens supports only design Z = 0. " +
                "Calibrate and select a focus-capable lens before processing non-zero heights.");
        }
    }

    /// <summary>
    /// Both the layer's optical height against its anchor, and the confirmed stage travel on its
    /// own, must be exactly zero. An XY-only relief layer that needs any stage movement is
    /// rejected.
    /// </summary>
    internal static void ValidateXyOnlyReliefLayer(
        bool isXyOnly, TELVIBEX.Interaction.Panels.Relief.ReliefDynamicFocusLayerPlan focusPlan)
    {
        ValidateXyOnlyDesignHeight(isXyOnly, focusPlan.LayerOpticalZMm, focusPlan.AnchorOpticalZMm);
        ValidateXyOnlyDesignHeight(isXyOnly, focusPlan.ConfirmedStageTravelMm, 0d);
    }

    /// <summary>
    /// True when the profile provides a height-to-focus calibration.
    /// </summary>
    internal static bool IsNormalThreeDFocusCalibrationUsable(CalibrationProfile profile) =>
        new DynamicFocusMapper(profile).HasHeightCalibration;

    /// <summary>
    /// A correction grid applies only when its configured field size is valid and equals the active one.
    /// </summary>
    internal static bool IsNormalThreeDCorFieldCompatible(double configuredFieldSizeMm, double activeFieldSizeMm)
        => double.IsFinite(configuredFieldSizeMm) && double.IsFinite(activeFieldSizeMm) &&
           configuredFieldSizeMm > 0d && activeFieldSizeMm > 0d &&
           configuredFieldSizeMm == activeFieldSizeMm;

    /// <summary>
    /// A null grid fails through the == true comparison. A grid without Z data also fails, even
    /// when the field sizes match exactly.
    /// </summary>
    internal static bool HasNormalThreeDPlaneFocusCompensation(
        Mm3dCorGrid? corGrid,
        double configuredFieldSizeMm,
        double activeFieldSizeMm)
        => corGrid?.HasZ == true &&
           IsNormalThreeDCorFieldCompatible(configuredFieldSizeMm, activeFieldSizeMm);

    /// <summary>
    /// Maps the design height of a point to its focus signal.
    /// </summary>
    internal static double ResolveNormalThreeDFocusSignal(Pnt point, CalibrationProfile profile)
        => new DynamicFocusMapper(profile).MapHeight(point.Z).FocusSignal;

    /// <summary>
    /// Returns visible artwork bodies in the order of the sort mode (document order without
    /// one). With selectedOnly and no selection the
    /// list is empty, and a null document also gives an empty list.
    /// </summary>
    internal static List<Body> SelectNormalThreeDArtwork(
        Model? document,
        IEnumerable<Body>? selectedBodies,
        bool selectedOnly)
    {
        // With selectedOnly set, a null selection becomes an empty set, so nothing is returned.
        // Membership uses the HashSet's default equality for Body.
        if (document is null) return [];
        var selected = selectedOnly ? new HashSet<Body>(selectedBodies ?? Enumerable.Empty<Body>()) : null;
        // Filtering keeps visible artwork bodies. SelectionSortService.Order then sets the order,
        // so output follows the sort mode and not the raw document order.
        return SelectionSortService.Order(document.OfType<Body>()
            .Where(body => body.IsVisible &&
                ThreeDWorkflowState.IsArtworkBody(body) &&
                (!selectedOnly || selected!.Contains(body))));
    }

    /// <summary>
    /// Falls back to default settings when there is no app context or when loading yields null.
    /// </summary>
    private static ConfigParametersSettings LoadNormalThreeDRedLightSettings() =>
        AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>(
            "ConfigParametersSettings").ResolveRuntimeSettings() ??
        new ConfigParametersSettings();

    /// <summary>
    /// The groups list is never null on return; failures leave it empty. Each failure path shows a
    /// preview notice: no bodies, a build exception, or a build that produced no groups.
    /// </summary>
    private bool _TryBuildNormalThreeDRedLightGroups(
        ConfigParametersSettings settings,
        out List<TELVIBEXPenGroup> groups)
    {
        groups = [];
        var controller = InteractiveContext.Current?.WorkspaceController;
        var document = controller?.Workspace?.Model;
        // Pending 2.5D parameter edits are flushed first, so the preview reflects the values shown
        // in the property panel.
        if (document is not null) TELVIBEX.Interaction.Editors.Shapes.Object25DParametersPropertyPanel.Flush25DParameters(document);
        var selectionOnlyPreview = GlobalProcessingBar?.IsSelectionProcessingEnabled == true;
        var previewBodies = RedLightPreviewHelper.SelectCc3dPreviewBodies(controller, selectionOnlyPreview);
        if (previewBodies.Count == 0)
        {
            _ShowNormalThreeDOutputNotice(
                Tr.T(selectionOnlyPreview ? "MW_SelectAtLeastOneShape" : "MW_DocEmptyNoPreview"), preview: true);
            return false;
        }

        // When the builder throws, groups keeps the empty list assigned above, because the
        // assignment never completes.
        try { groups = RedLightPreviewHelper.BuildCc3dPreviewGroups(settings, previewBodies); }
        catch (Exception ex)
        {
            _ShowNormalThreeDOutputNotice(Tr.F(
                "ThreeDWorkflow_TrajectoryBuildFailed",
                OperatorErrorText.Format(ex)), preview: true);
            return false;
        }
        if (groups.Count > 0) return true;
        _ShowNormalThreeDOutputNotice(Tr.T("MW_RedLightNoOutlineBox"), preview: true);
        return false;
    }

    /// <summary>
    /// Prefers the document the 3D workflow is observing, and falls back to the current one. Both
    /// out lists start empty. Every failure returns false, and the notices honour previewNotice. A
    /// stale document returns false with no notice.
    /// </summary>
    private bool _TryBuildNormalThreeDTrajectory(
            out List<TELVIBEXPenGroup> penGroups,
            out List<LaserTrack> tracks,
            bool previewNotice = true,
            bool respectLayerOutput = true)
    {
        penGroups = [];
        tracks = [];
        var document = (_ObservedThreeDWorkflowDocument ??
            InteractiveContext.Current?.Document) as Model;
        if (document is null) return false;
        TELVIBEX.Interaction.Editors.Shapes.Object25DParametersPropertyPanel.Flush25DParameters(document);
        // Flushing may replace the current document; never build from a stale one.
        if (!ReferenceEquals(
                document,
                InteractiveContext.Current?.Document as Model))
            return false;
        var selectionOnly = GlobalProcessingBar?.IsSelectionProcessingEnabled == true;
        var selected = InteractiveContext.Current?.WorkspaceController?.Selection?.SelectedEntities?
            .OfType<Body>();
        // Reuses SelectNormalThreeDArtwork, so visibility, artwork type, selection-only mode and
        // sort order match the static helper.
        var artwork = SelectNormalThreeDArtwork(document, selected, selectionOnly);
        if (artwork.Count == 0)
        {
            _ShowNormalThreeDOutputNotice(Tr.T(
                selectionOnly ? "MW_SelectAtLeastOneShape" : "MW_DocEmptyNoPreview"),
                previewNotice);
            return false;
        }
        try
        {
            penGroups = MarkJobBuilder.BuildPenGroups(
                artwork,
                document.Pens,
                LaserDeviceState.CurrentType,
                double.PositiveInfinity,
                0d,
                true,
                SelectionSortService.Settings.ReversePath,
                null,
                false,
                null,
                respectLayerOutput);
            // Flattens every group's tracks into one list and drops null groups and null tracks.
            // The empty check below therefore counts only real tracks.
            tracks = [.. penGroups.Where(static group => group is not null)
                                  .SelectMany(group => group.Tracks)
                                  .Where(track => track is not null)];
        }
        catch (Exception ex)
        {
            _ShowNormalThreeDOutputNotice(Tr.F(
                "ThreeDWorkflow_TrajectoryBuildFailed",
                OperatorErrorText.Format(ex)),
                previewNotice);
            return false;
        }
        if (tracks.Count == 0)
        {
            _ShowNormalThreeDOutputNotice(Tr.T("ThreeDWorkflow_EmptyTrajectory"), previewNotice);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The flag stops re-entry while toolbar changes raise events that call back here. wasIn3DMode
    /// is read before IsIn3DMode is overwritten, so the transitions below see the old state. A 3D
    /// view needs an active viewport that is not locked to a plane. Normal 3D also excludes the
    /// extension-axis 2.5D and rotary windows.
    /// </summary>
    private void _Update3DModeVisibility()
    {
        if (_Updating3DModeVisibility) return;
        _Updating3DModeVisibility = true;
        try
        {
        var viewportController = _GetActiveViewportController();
        var wasIn3DMode = IsIn3DMode;
        var viewIn3D = viewportController is not null && !viewportController.LockedToPlane;
        var normalThreeD = viewIn3D && !IsExtensionAxis25DActive &&
            !IsRotaryAxisWindowActive &&
            (InteractiveContext.Current?.WorkspaceController?.IsNormalThreeDModeActive ?? false);
        IsIn3DMode = viewIn3D;
        Docking?.SetNormalThreeDWorkspaceActive(
            normalThreeD,
            !IsExtensionAxis25DActive && !IsRotaryAxisWindowActive);
        // Queues a pending tiling entry only on the change from non-3D into normal 3D.
        if (!wasIn3DMode && normalThreeD && _tilingWorkspaceRequested)
            QueueTilingEntry();
        if (wasIn3DMode && !viewIn3D)
        {
            // Leaving 3D hides a docked Tiling panel.
            if (_TilingPanel?.DockedContent is not null &&
                Docking?.MachiningSettingsContent == _TilingPanel.DockedContent)
            {
                Docking.HideMachiningSettings();
            }
            // On leaving 3D, the model toolbar's current visibility is recorded unless it is
            // suspended. Suspension means the value was already saved before the toolbar was
            // hidden.
            if (!_Model3DToolbarSuspended)
                _Model3DToolbarVisibleIn3D = _IsToolbarShown(Model3DToolbar);
        }
        // Runs before the visibility flags below, so IsModel3DToolbarVisible reads the toolbar
        // after it has been shown or hidden.
        ApplyReferenceModelToolbarMode(normalThreeD);
        _SetDrawingToolbarVisible(_DrawingToolbarRequestedVisible);
        Docking?.RefreshProcessingBarMode();
        IsModel3DToolbarVisible = viewIn3D && _IsToolbarShown(Model3DToolbar);
        IsModelToolboxVisible = Docking?.IsToolAnchorableVisible("VerticalToolbox") ?? false;
        // The 3D context buttons work on a 3D view or on the model bodies of the document.
        if (ThreeDContextToolbar != null)
            ThreeDContextToolbar.Visibility = viewIn3D || ThreeDWorkflowState.ModelBodies(InteractiveContext.Current?.Document).Any()
                ? Visibility.Visible : Visibility.Collapsed;
        _ScheduleThreeDWorkflowRefresh();
        }
        finally { _Updating3DModeVisibility = false; }
    }

    /// <summary>
    /// The lock button: the model bodies of the workspace stop taking picks, so drawing on them
    /// cannot move them; pressed again, they take picks again.
    /// </summary>
    private void ThreeDToggleModelLock_Click(object sender, RoutedEventArgs e)
    {
        var controller = InteractiveContext.Current?.WorkspaceController;
        // A missing or disposed controller makes the click do nothing.
        if (controller is not { IsDisposed: false })
            return;
        var visuals = ThreeDWorkflowState.ModelBodies(controller.Workspace.Model)
            .Select(body => controller.VisualObjects.Get(body)).Where(visual => visual != null).ToList();
        // If any model body is selectable, the click locks them all. Only a fully locked set is
        // unlocked, so a mixed state always resolves to locked.
        bool locking = visuals.Any(visual => visual.IsSelectable);
        foreach (var visual in visuals)
            visual.IsSelectable = !locking;
        if (locking)
            controller.Selection.SelectEntity(null);
        controller.Invalidate();
    }

    /// <summary>
    /// Saves and restores the re-entry flag instead of clearing it. When called from
    /// _Update3DModeVisibility the flag stays true. Leaving normal 3D saves the toolbar's
    /// visibility once, hides it and marks it suspended. Re-entering restores the saved state.
    /// While already in normal 3D, it just refreshes the saved value from the current toolbar.
    /// </summary>
    internal void ApplyReferenceModelToolbarMode(bool normalThreeD)
    {
        var previous = _Updating3DModeVisibility;
        _Updating3DModeVisibility = true;
        try
        {
            if (!normalThreeD)
            {
                // A second exit call while suspended skips the snapshot, so the hidden state does
                // not overwrite what the operator had.
                if (!_Model3DToolbarSuspended)
                    _Model3DToolbarVisibleIn3D = _IsToolbarShown(Model3DToolbar);
                Model3DToolbar?.HideToolbar();
                _Model3DToolbarSuspended = true;
                return;
            }

            if (_Model3DToolbarSuspended)
            {
                if (_Model3DToolbarVisibleIn3D) Model3DToolbar?.ShowToolbar();
                else Model3DToolbar?.HideToolbar();
                _Model3DToolbarSuspended = false;
            }
            else
            {
                _Model3DToolbarVisibleIn3D = _IsToolbarShown(Model3DToolbar);
            }
        }
        finally { _Updating3DModeVisibility = previous; }
    }

    /// <summary>
    /// A WPF element can have only one logical parent, and adding it elsewhere while parented
    /// throws. After removing it from side panels and its row, any remaining Panel, ContentControl
    /// or Decorator parent is cleared too.
    /// </summary>
    private void DisconnectToolbar(UIElement? toolbar)
    {
        if (toolbar is null) return;
        RemoveToolbarFromSidePanels(toolbar);
        RemoveToolbarFromCurrentRow(toolbar);
        if (toolbar is FrameworkElement element && element.Parent is not null)
        {
            if (element.Parent is Panel panel) panel.Children.Remove(toolbar);
            else if (element.Parent is ContentControl contentControl) contentControl.Content = null;
            else if (element.Parent is System.Windows.Controls.Decorator decorator) decorator.Child = null;
        }
    }

    /// <summary>
    /// Resets each toolbar's own state, detaches them all, then rebuilds the default rows. Row 0
    /// holds standard, transform, curve and vector; the curve and vector toolbars start collapsed.
    /// Row 1 holds document, page, model 3D and text property. The text toolbar shows only while
    /// text is selected. The hidden position toolbar goes after the rows. The drawing toolbar moves
    /// vertically into the DocumentExplorer side panel.
    /// </summary>
    public void ResetToolbars()
    {
        StandardToolbar?.Reset();
        IsViewToolbarVisible = true;
        CurveToolbar?.Reset();
        TransformToolbar?.Reset();
        VectorToolbox?.Reset();
        DrawingToolbar?.Reset();
        Model3DToolbar?.Reset();
        TextPropertyToolbar?.Reset();
        PagePropertyToolbar?.Reset();

        // Detaching comes before the clears and adds below, so no toolbar is added while still
        // parented elsewhere.
        DisconnectToolbar(StandardToolbar);
        DisconnectToolbar(CurveToolbar);
        DisconnectToolbar(TransformToolbar);
        DisconnectToolbar(VectorToolbox);
        DisconnectToolbar(DrawingToolbar);
        DisconnectToolbar(Model3DToolbar);
        DisconnectToolbar(TextPropertyToolbar);
        DisconnectToolbar(PagePropertyToolbar);

        ToolbarDockPanel.Children.Clear();
        ToolbarRow0Content.Children.Clear();
        ToolbarRow1Content.Children.Clear();

        ToolbarRow0Content.Children.Add(StandardToolbar);
        ToolbarRow0Content.Children.Add(TransformToolbar);
        ToolbarRow0Content.Children.Add(CurveToolbar);
        ToolbarRow0Content.Children.Add(VectorToolbox);
        ToolbarDockPanel.Children.Add(ToolbarRow0);
        CurveToolbar!.Visibility = Visibility.Collapsed;
        VectorToolbox!.Visibility = Visibility.Collapsed;

        ToolbarRow1Content.Children.Add(DocumentToolbar);
        ToolbarRow1Content.Children.Add(PagePropertyToolbar);
        ToolbarRow1Content.Children.Add(Model3DToolbar);
        ToolbarRow1Content.Children.Add(TextPropertyToolbar);
        ToolbarDockPanel.Children.Add(ToolbarRow1);
        IsModelPositionToolbarVisible = false;
        ToolbarDockPanel.Children.Add(ModelPositionToolbar);
        SetModelImportPanelVisible(false);

        TransformToolbar!.Visibility = Visibility.Visible;
        Model3DToolbar!.Visibility = Visibility.Collapsed;
        _TextToolbarVisibilityOverride = null;
        TextPropertyToolbar!.Visibility = TextPropertyToolbar.HasSelectedText
            ? Visibility.Visible : Visibility.Collapsed;

        // The drawing toolbar is taken off any remaining panel before it goes to the side panel.
        if (DrawingToolbar!.Parent is Panel drawingParent)
            drawingParent.Children.Remove(DrawingToolbar);
        SetToolbarOrientation(DrawingToolbar, Orientation.Vertical);
        Docking!.AddToolbarToPanelSide(DrawingToolbar, "DocumentExplorer", false, -1, 0);
        _DrawingToolbarRequestedVisible = false;
        _DrawingToolboxRequestedVisible = true;
        _SetDrawingToolbarVisible(false);

        // Row visibility is recomputed last, after every toolbar has its final Visibility.
        UpdateToolbarRowsVisibility();
        UpdateSidePanelVisibility();
    }

    /// <summary>
    /// Applies the default window layout and toolbar rows. ResetToolbars collapses the model 3D
    /// toolbar, so in normal 3D this re-shows it, marks it not suspended, and shows the vertical
    /// toolbox. The condition repeats the normal-3D test from _Update3DModeVisibility, but uses the
    /// stored IsIn3DMode.
    /// </summary>
    public void ResetLayout()
    {
        Docking?.LoadWindowLayout("Default");
        Docking?.NormalizeWorkspaceDocumentsToSinglePane();
        ResetToolbars();
        if (IsIn3DMode && !IsExtensionAxis25DActive && !IsRotaryAxisWindowActive &&
            (InteractiveContext.Current?.WorkspaceController?.IsNormalThreeDModeActive ?? false))
        {
            _Model3DToolbarVisibleIn3D = true;
            _Model3DToolbarSuspended = false;
            Model3DToolbar?.ShowToolbar();
            _SetDrawingToolbarVisible(false);
            Docking?.ShowToolAnchorable("VerticalToolbox");
            IsModel3DToolbarVisible = true;
            IsModelToolboxVisible = Docking?.IsToolAnchorableVisible("VerticalToolbox") ?? false;
        }
    }

    /// <summary>
    /// A row shows only if one of its listed toolbars is Visible. GetToolbarsInRow already drops
    /// Collapsed ones, and Hidden ones are listed but not counted. Example: a row holding only
    /// Hidden toolbars collapses.
    /// </summary>
    public void UpdateToolbarRowsVisibility()
    {
        var allRows = GetToolbarRows().Concat(GetBottomToolbarRows()).ToList();
        foreach (var row in allRows)
        {
            var toolbars = GetToolbarsInRow(row);
            bool anyVisible = toolbars.Any(t => t != null && t.Visibility == Visibility.Visible);
            row.Visibility = anyVisible ? Visibility.Visible : Visibility.Collapsed;
        }
        _UpdateWindowPanelToggleStates();
    }



    private List<FrameworkElement> GetToolbarRows()
    {
        return GetToolbarRows(ToolbarDockPanel, "ToolbarRow");
    }

    private List<FrameworkElement> GetBottomToolbarRows()
    {
        return GetToolbarRows(BottomToolbarDockPanel, "BottomToolbarRow");
    }

    /// <summary>
    /// Only direct Grid or StackPanel children whose Name starts with the prefix count as rows. A
    /// null panel gives an empty list.
    /// </summary>
    private List<FrameworkElement> GetToolbarRows(StackPanel? panel, string rowPrefix)
    {
        var rows = new List<FrameworkElement>();
        if (panel == null) return rows;

        foreach (var child in panel.Children)
        {
            if (child is Grid grid && grid.Name.StartsWith(rowPrefix))
                rows.Add(grid);
            else if (child is StackPanel sp && sp.Name.StartsWith(rowPrefix))
                rows.Add(sp);
        }
        return rows;
    }

    /// <summary>
    /// For a Grid row, returns the first StackPanel whose name ends in "Content", taken directly or
    /// from a ScrollViewer. Without one it returns null rather than the grid. Other Panel rows are
    /// their own container.
    /// </summary>
    private Panel? GetToolbarContainer(FrameworkElement row)
    {
        if (row is Grid grid)
        {
            foreach (var child in grid.Children)
            {
                var content = child is ScrollViewer sv ? sv.Content : child;
                if (content is StackPanel sp && sp.Name.EndsWith("Content")) return sp;
            }
            return null;
        }
        return row as Panel;
    }

    /// <summary>
    /// Lists a row's non-collapsed toolbars. In a Grid, these come from the "Content" stack panel,
    /// directly or inside a ScrollViewer, plus any UserControl placed directly in the grid. The
    /// UserControl test looks at the child itself, not scroll viewer content. A StackPanel row
    /// lists its children. Any other row type gives an empty list.
    /// </summary>
    internal static List<UIElement> GetToolbarsInRow(FrameworkElement row)
    {
        var toolbars = new List<UIElement>();
        if (row is Grid grid)
        {
            foreach (var child in grid.Children)
            {
                var content = child is ScrollViewer sv ? sv.Content : child;
                if (content is StackPanel sp && sp.Name.EndsWith("Content"))
                {
                    foreach (var tb in sp.Children)
                        if (tb is UIElement el && el.Visibility != Visibility.Collapsed) toolbars.Add(el);
                }
                else if (child is UserControl uc && uc.Visibility != Visibility.Collapsed)
                {
                    toolbars.Add(uc);
                }
            }
        }
        else if (row is StackPanel sp)
        {
            foreach (var child in sp.Children)
                if (child is UIElement el && el.Visibility != Visibility.Collapsed) toolbars.Add(el);
        }
        return toolbars;
    }
}
