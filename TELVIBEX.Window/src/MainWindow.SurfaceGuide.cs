/*
 * Drives the 3D surface guide panel of the main window, plus a few helpers for tiled laser output.
 * Workspace selection changes are copied into the ThreeDProjectionTarget list. The
 * _surfaceGuideUpdatingTarget flag stops that list's own SelectionChanged handler from treating
 * the copy as a user choice. Every guide action first passes CanUseSurfaceGuide, which refuses
 * while any busy flag, busy model control or held launch gate is set. The mapping editor works as
 * a draft: control edits set _surfaceMappingDraftDirty, ApplySurfaceGuideProjection reads the
 * controls and assigns them, and RefreshSurfaceMappingEditor writes assigned options back into the
 * controls only when no draft is pending.
 */
using Fluent;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.IO.Pipes;
using TELVIBEX.Core;
using TELVIBEX.Common;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Exchange;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Interaction.Tools;
using Application = System.Windows.Application;
using MenuItem = Fluent.MenuItem;
using SystemSelectionMode = System.Windows.Controls.SelectionMode;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Presentation;
using SkiaSharp;
using TELVIBEX.Occt;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Resources.Localization;
using Fluent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinThickness = System.Windows.Thickness;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Text.Json;
using System.Threading;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using ControlKeyEventArgs = System.Windows.Input.KeyEventArgs;
using UserControl = System.Windows.Controls.UserControl;
using TextBox = System.Windows.Controls.TextBox;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using Orientation = System.Windows.Controls.Orientation;
using TELVIBEX.Resources;

namespace TELVIBEX.Window;

public partial class MainWindow : IRotaryCc3dOutput, TELVIBEX.Interaction.Dialogs.Tpm.ITpmMarkingOutput, IReliefDynamicFocusOutput
{
    /// <summary>
    /// A busy change only schedules a refresh, so panel state is recomputed later rather than here.
    /// </summary>
    private void SurfaceModelControlsBusyChanged(object sender, EventArgs e) => _ScheduleThreeDWorkflowRefresh();

    private void SurfaceModelControlsNoticeChanged(string message) => SetSurfaceGuideNotice(message);

    private void SurfaceGuideSelectionChanged(TELVIBEX.Interaction.SelectionManager selection)
    {
        // Calls from other threads are re-posted to the UI thread and this call returns; the
        // re-posted call runs every check again.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => SurfaceGuideSelectionChanged(selection))); return; }
        // Selection managers other than the current surface guide workspace's are ignored.
        if (!ReferenceEquals(selection, _surfaceGuideWorkspace?.Selection)) return;
        // Any selection change drops the face preview, except while a projection is being applied.
        if (!_surfaceGuideProjectionBusy) ClearSurfaceFacePreview();
        if (!_surfaceGuideUpdatingTarget)
        {
            // Only model bodies count. The target list follows only when exactly one is selected
            // and it is already a list entry; with two bodies selected, or none, the list is left
            // alone.
            var body = selection.SelectedEntities.OfType<TELVIBEX.Core.Topology.Body>().Where(TELVIBEX.Interaction.Tools.Laser.ThreeDWorkflowState.IsModelBody).ToArray();
            if (body.Length == 1 && ThreeDProjectionTarget.Items.Contains(body[0]))
            {
                // Picking any body other than the one just imported drops the import hint.
                if (!ReferenceEquals(body[0], _surfaceGuideImportedBody)) ClearSurfaceModelImportHint();
                // The flag makes ThreeDProjectionTarget_SelectionChanged skip this code-driven
                // change, which would otherwise clear the hint. The finally block resets the flag
                // even if setting the item throws.
                _surfaceGuideUpdatingTarget = true;
                try { ThreeDProjectionTarget.SelectedItem = body[0]; }
                finally { _surfaceGuideUpdatingTarget = false; }
            }
        }
        _ScheduleThreeDWorkflowRefresh();
    }

    /// <summary>
    /// Returns visible artwork bodies; a null document gives an empty array, so callers can always
    /// enumerate the result.
    /// </summary>
    private static TELVIBEX.Core.Topology.Body[] SurfaceGuideArtwork(TELVIBEX.Core.Topology.Model document) => document?.OfType<TELVIBEX.Core.Topology.Body>().Where(body => body.IsVisible && TELVIBEX.Interaction.Tools.Laser.ThreeDWorkflowState.IsArtworkBody(body)).ToArray() ?? Array.Empty<TELVIBEX.Core.Topology.Body>();

    private void ClearSurfaceModelImportHint()
    {
        _surfaceGuideImportedBody = null;
        _surfaceGuideModelImportHint = null;
    }

    private void SetSurfaceGuideNotice(string text)
    {
        // If the notice element is null, the message is dropped.
        if (ThreeDSurfaceGuideNotice is null) return;
        ThreeDSurfaceGuideNotice.Text = OperatorErrorText.ForDisplay(text);
        // A null or empty text collapses the notice instead of showing an empty box.
        ThreeDSurfaceGuideNotice.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private bool CanUseSurfaceGuide()
    {
        // Any operation in progress blocks the guide and shows the busy notice.
        if (_surfaceGuideEditingLocked || _surfaceGuideProjectionBusy || _surfaceGuideImportBusy || (ThreeDSurfaceModelControls?.IsBusy == true) || LaserOperationLaunchGate.IsHeld)
        {
            SetSurfaceGuideNotice(Tr.T("SurfaceGuide_Busy"));
            return false;
        }
        // When nothing is busy, the result is true only with an open document and normal 3D mark
        // mode, and no notice is set on refusal here.
        return InteractiveContext.Current?.Document is not null && IsNormalThreeDMarkModeActive;
    }

    private void ThreeDProjectionTarget_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Code-driven changes from SurfaceGuideSelectionChanged end here, so only a user's choice
        // clears the import hint.
        if (_surfaceGuideUpdatingTarget) return;
        ClearSurfaceModelImportHint();
        _ScheduleThreeDWorkflowRefresh();
    }

    private void ThreeDGuideDrawArtwork_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The command comes from the button's Tag; a sender without an ActionCommand tag does
        // nothing.
        if (!CanUseSurfaceGuide() || (sender as FrameworkElement)?.Tag is not ActionCommand command) return;
        if (!command.CanExecute()) { SetSurfaceGuideNotice(Tr.T("ThreeDWorkflow_ProjectUnavailable")); return; }
        // The top view is set before the draw command runs, so drawing starts in that view.
        SetSurfaceGuideView(TELVIBEX.Interaction.ViewportController.PredefinedViews.Top);
        SetSurfaceGuideNotice(null);
        command.Execute();
        _ScheduleThreeDWorkflowRefresh();
    }

    private void ThreeDGuideTopView_Click(object sender, System.Windows.RoutedEventArgs e)
    { if (CanUseSurfaceGuide()) SetSurfaceGuideView(TELVIBEX.Interaction.ViewportController.PredefinedViews.Top); }

    private void ThreeDGuideViewEffect_Click(object sender, System.Windows.RoutedEventArgs e)
    { if (CanUseSurfaceGuide()) SetSurfaceGuideView(TELVIBEX.Interaction.ViewportController.PredefinedViews.Axo); }

    internal void ShowSurfaceProjectionView(bool top)
    { if (CanUseSurfaceGuide()) SetSurfaceGuideView(top ? TELVIBEX.Interaction.ViewportController.PredefinedViews.Top : TELVIBEX.Interaction.ViewportController.PredefinedViews.Axo); }

    /// <summary>
    /// Reuses the trajectory export click handler with null arguments.
    /// </summary>
    internal void ExportSurfaceProjectionTrajectory()
    { if (CanUseSurfaceGuide()) ThreeDExportTrajectory_Click(null, null); }

    private static void SetSurfaceGuideView(TELVIBEX.Interaction.ViewportController.PredefinedViews view)
    {
        var viewport = TELVIBEX.Interaction.InteractiveContext.Current?.ViewportController;
        // The view changes only when a native 3D view exists and IfWindow reports true; otherwise
        // the call silently does nothing.
        if (viewport?.V3dView is { } nativeView && nativeView.IfWindow()) viewport.SetPredefinedView(view);
    }

    private void ThreeDGuideExitDrawing_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!CanUseSurfaceGuide()) return;
        // Escape ends the drawing mode, then the panel is refreshed.
        WorkspaceCommands.Escape.Execute();
        _ScheduleThreeDWorkflowRefresh();
    }

    private void ThreeDGuideUngroup_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!CanUseSurfaceGuide()) return;
        // Current is non-null here because CanUseSurfaceGuide already required its Document.
        var context = InteractiveContext.Current;
        var groups = SurfaceGuideSources(context.Document, out _, out _).Where(body => body.Shape is TELVIBEX.Core.Shapes.Group2D).ToArray();
        if (groups.Length == 0) return;
        // The selection is replaced with exactly the source group bodies so that Ungroup acts on
        // them alone.
        context.WorkspaceController.Selection.SelectEntities(groups, TELVIBEX.Interaction.SelectionManager.SelectionMode.Set);
        if (WorkspaceCommands.UngroupObjects.CanExecute()) WorkspaceCommands.UngroupObjects.Execute();
        else SetSurfaceGuideNotice(Tr.T("SurfaceGuide_SelectWholeGroup"));
        _ScheduleThreeDWorkflowRefresh();
    }

    private void ApplySurfaceGuideProjection()
    {
        if (!CanUseSurfaceGuide()) return;
        // With a face reference set, face-based application takes over completely.
        if (_surfaceFaceReference is not null) { ApplySurfaceFace(); return; }
        var document = InteractiveContext.Current?.Document;
        var target = ThreeDProjectionTarget.SelectedItem as TELVIBEX.Core.Topology.Body;
        var sources = SurfaceGuideSources(document, out _, out _);
        // Invalid input is refused with a notice that asks for a target when none is chosen.
        if (!TELVIBEX.Interaction.ModelCommands.CanAssignSurfaceProjection(document, target, sources))
        {
            SetSurfaceGuideNotice(target == null ? Tr.T("SurfaceGuide_ChooseTarget") : Tr.T("ThreeDWorkflow_ProjectUnavailable"));
            return;
        }
        // While this flag is set, CanUseSurfaceGuide refuses re-entry and selection changes keep
        // the face preview. The finally block clears the flag and refreshes even after a failure.
        // ReadSurfaceMappingOptions throws ArgumentException on bad text. The generic handler
        // catches it and also clears _surfaceMappingSettings, so the next refresh reloads the
        // editor from the model.
        _surfaceGuideProjectionBusy = true;
        try
        {
            RefreshSurfaceGuide();
            var options = ReadSurfaceMappingOptions();
            // The last argument is true when MappingKeepPosition is unchecked or indeterminate.
            var assigned = TELVIBEX.Interaction.ModelCommands.AssignSurfaceProjection(document, target, sources, options, MappingKeepPosition.IsChecked != true);
            // The draft is now applied, so the next editor refresh may load the assigned values.
            _surfaceMappingDraftDirty = false;
            // If any source's backing model reports points outside the projection, that message
            // replaces the count of assigned sources.
            var outside = sources.Any(source => source.Shape is TELVIBEX.Core.Shapes.IEngravable { Engraving.Model3D: TELVIBEX.Core.Shapes.CustomBackingModel backing } && backing.ProjectionHasOutsidePoints);
            SetSurfaceGuideNotice(outside ? SurfaceMappingText.T("OutsideRetained") : SurfaceMappingText.F("Done", assigned));
            SetSurfaceGuideView(TELVIBEX.Interaction.ViewportController.PredefinedViews.Axo);
        }
        catch (OperationCanceledException) { SetSurfaceGuideNotice(""); }
        catch (Exception ex) { _surfaceMappingDraftDirty = false; _surfaceMappingSettings = null; SetSurfaceGuideNotice(ex is TELVIBEX.Core.Auxiliary.SurfaceMappingException ? OperatorErrorText.ForDisplay(ex.Message) : SurfaceMappingText.F("FailedRetained", OperatorErrorText.Format(ex))); }
        finally { _surfaceGuideProjectionBusy = false; _RefreshThreeDWorkflow(); }
    }

    private void SurfaceMappingSelectionChanged(object sender, SelectionChangedEventArgs e) => SurfaceMappingOptionChanged(sender, e);
    private void SurfaceMappingTextChanged(object sender, TextChangedEventArgs e) => SurfaceMappingOptionChanged(sender, e);
    private void SurfaceMappingOptionChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        // Events raised while RefreshSurfaceMappingEditor writes the controls are ignored, as are
        // events that arrive while the named controls are still null.
        if (_surfaceMappingRefreshing || MappingAdvanced is null || MappingRadius is null || MappingOffsetV is null || MappingRotation is null) return;
        UpdateSurfaceMappingVisibility(); ClearSurfaceFacePreview();
        // Marking the draft dirty stops RefreshSurfaceMappingEditor from overwriting the user's
        // pending edits.
        _surfaceMappingDraftDirty = true; SetSurfaceGuideNotice(SurfaceMappingText.T("Pending"));
    }

    private void UpdateSurfaceMappingVisibility()
    {
        // Advanced options are hidden only for plain projection without a face reference.
        MappingAdvanced.Visibility = MappingProjection.IsChecked == true && _surfaceFaceReference is null ? Visibility.Collapsed : Visibility.Visible;
        // The && binds before the ||. Radius controls hide for an unchecked-or-Wrap combination
        // only when the wrap radio is checked with Wrap mode, and always for a face reference or
        // projection; with Lens wrap mode they stay visible.
        if (MappingRadiusControls is not null) MappingRadiusControls.Visibility = _surfaceWrapMode == TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Wrap && MappingWrap.IsChecked == true || _surfaceFaceReference is not null || MappingProjection.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        MappingCylinderOptions.Visibility = MappingCylinder.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        MappingRadius.IsEnabled = MappingAutoRadius.IsChecked != true;
        // With auto radius on, the radius row is hidden and the box disabled.
        MappingRadiusRow.Visibility = MappingAutoRadius.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
    }

    private TELVIBEX.Core.Auxiliary.SurfaceMappingOptions ReadSurfaceMappingOptions()
    {
        static double Number(System.Windows.Controls.TextBox box)
        {
            // Text is parsed in the current culture; unparsable text, NaN or infinity throws
            // ArgumentException with the localized invalid message.
            if (!double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var value) || !double.IsFinite(value))
                throw new ArgumentException(SurfaceMappingText.T("Invalid"));
            return value;
        }
        // The wrap radio maps to Lens when a face reference exists, otherwise to the remembered
        // _surfaceWrapMode. The cylinder radio maps by sub-radio 1, 2 or 3, else to Cylinder.
        // Anything else is Projection.
        var mode = MappingWrap.IsChecked == true ? _surfaceFaceReference is not null ? TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Lens : _surfaceWrapMode
            : MappingCylinder.IsChecked == true ? MappingCylinder1.IsChecked == true ? TELVIBEX.Core.Auxiliary.SurfaceMappingMode.CylinderZX
                : MappingCylinder2.IsChecked == true ? TELVIBEX.Core.Auxiliary.SurfaceMappingMode.CylinderZY
                : MappingCylinder3.IsChecked == true ? TELVIBEX.Core.Auxiliary.SurfaceMappingMode.CylinderZ
                : TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Cylinder
            : TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Projection;
        // Plain projection returns default options without parsing the text boxes, so bad offsets
        // cannot block it.
        if (mode == TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Projection && _surfaceFaceReference is null) return new TELVIBEX.Core.Auxiliary.SurfaceMappingOptions();
        // Lens and Wrap always use axis X. Other modes clamp the combo index to 0 through 3, so no
        // selection (-1) becomes axis 0. Radius is 0 for Wrap, a face reference, or auto radius.
        var options = new TELVIBEX.Core.Auxiliary.SurfaceMappingOptions
        {
            Mode = mode,
            Axis = mode == TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Lens || mode == TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Wrap
                ? TELVIBEX.Core.Auxiliary.SurfaceMappingAxis.X : (TELVIBEX.Core.Auxiliary.SurfaceMappingAxis)Math.Clamp(MappingAxis.SelectedIndex, 0, 3),
            RadiusMm = mode == TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Wrap || _surfaceFaceReference is not null ? 0
                : MappingAutoRadius.IsChecked == true ? 0 : Number(MappingRadius),
            OffsetU = Number(MappingOffsetU), OffsetV = Number(MappingOffsetV), RotationDegrees = Number(MappingRotation)
        };
        if (options.Mode == TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Wrap) options.RadiusMm = 0;
        // A typed radius must be positive: with auto radius off, "0" or "-5" throws the invalid
        // message.
        if (_surfaceFaceReference is null && options.Mode != TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Wrap &&
            MappingAutoRadius.IsChecked != true && options.RadiusMm <= 0) throw new ArgumentException(SurfaceMappingText.T("Invalid"));
        options.Validate();
        return options;
    }

    private void RefreshSurfaceMappingEditor(TELVIBEX.Core.Topology.Body target, TELVIBEX.Core.Topology.Body[] sources, bool busy, bool drawing)
    {
        if (SurfaceMappingControls is null) return;
        // The editor is disabled while busy or drawing; Remove also needs at least one source with
        // 3D engraving enabled.
        SurfaceMappingControls.IsEnabled = !busy && !drawing;
        RemoveSurfaceMappingButton.IsEnabled = !busy && !drawing && sources.Any(s => s.Shape is TELVIBEX.Core.Shapes.IEngravable { Engraving.Enable3D: true });
        // The scope key is the target Guid, a colon, then source Guids joined by semicolons, e.g.
        // "g1:a;b"; a null target gives ":a;b".
        var scope = target?.Guid + ":" + string.Join(";", sources.Select(s => s.Guid));
        // Sources without enabled 3D engraving or without a CustomBackingModel contribute default
        // options.
        var assigned = sources
            .Select(s => s.Shape is TELVIBEX.Core.Shapes.IEngravable { Engraving: { Enable3D: true } } engravable
                ? engravable.Engraving.Model3D as TELVIBEX.Core.Shapes.CustomBackingModel
                : null)
            .Select(model => model?.Mapping ?? new TELVIBEX.Core.Auxiliary.SurfaceMappingOptions())
            .ToArray();
        var settings = string.Join(";", assigned.Select(options => options.GetHashCode()));
        // While a draft is pending, only the scope is recorded and the controls keep the user's
        // edits.
        if (_surfaceMappingDraftDirty) { _surfaceMappingScope = scope; return; }
        if (scope == _surfaceMappingScope && (_surfaceMappingDraftDirty || settings == _surfaceMappingSettings)) return;
        // _surfaceMappingRefreshing makes SurfaceMappingOptionChanged ignore the control writes
        // below, so loading values does not mark a draft.
        _surfaceMappingScope = scope; _surfaceMappingSettings = settings; _surfaceMappingDraftDirty = false; _surfaceMappingRefreshing = true;
        try
        {
            // The first source's options are shown; with no sources, defaults are shown.
            var selected = assigned.FirstOrDefault() ?? new TELVIBEX.Core.Auxiliary.SurfaceMappingOptions();
            MappingProjection.IsChecked = selected.Mode == TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Projection;
            // _surfaceWrapMode records which mode the wrap radio stands for; every mode other than
            // Lens resets it to Wrap.
            _surfaceWrapMode = selected.Mode == TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Lens ? TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Lens : TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Wrap;
            MappingWrap.IsChecked = selected.Mode is TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Lens or TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Wrap;
            // This range test treats the enum values from Cylinder through CylinderZ as the
            // cylinder family.
            MappingCylinder.IsChecked = selected.Mode >= TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Cylinder && selected.Mode <= TELVIBEX.Core.Auxiliary.SurfaceMappingMode.CylinderZ;
            // The sub-radio index is the mode's offset from Cylinder, clamped to 0 through 3, so
            // some sub-radio is always checked even for non-cylinder modes.
            new[] { MappingCylinder0, MappingCylinder1, MappingCylinder2, MappingCylinder3 }[Math.Clamp((int)selected.Mode - (int)TELVIBEX.Core.Auxiliary.SurfaceMappingMode.Cylinder, 0, 3)].IsChecked = true;
            MappingAxis.SelectedIndex = (int)selected.Axis;
            // A radius of 0 means auto; the text box then shows 20 so there is a starting value
            // when auto is turned off.
            MappingAutoRadius.IsChecked = selected.RadiusMm == 0;
            // Values are written in the current culture, the same culture Number parses with.
            MappingRadius.Text = (selected.RadiusMm > 0 ? selected.RadiusMm : 20).ToString("G9", System.Globalization.CultureInfo.CurrentCulture);
            MappingOffsetU.Text = selected.OffsetU.ToString("G9", System.Globalization.CultureInfo.CurrentCulture);
            MappingOffsetV.Text = selected.OffsetV.ToString("G9", System.Globalization.CultureInfo.CurrentCulture);
            MappingRotation.Text = selected.RotationDegrees.ToString("G9", System.Globalization.CultureInfo.CurrentCulture);
            UpdateSurfaceMappingVisibility();
            // If later sources hold different options from the first, a Mixed notice warns that
            // only the first is shown.
            if (assigned.Skip(1).Any(options => !options.Equals(selected))) SetSurfaceGuideNotice(SurfaceMappingText.T("Mixed"));
        }
        finally { _surfaceMappingRefreshing = false; }
    }

    private void RemoveSurfaceMapping_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!CanUseSurfaceGuide()) return;
        var context = InteractiveContext.Current; var sources = SurfaceGuideSources(context.Document, out _, out _);
        // The processing scope wraps the edits, the undo commit and the unsaved mark as one named
        // operation.
        using (new TELVIBEX.Core.ProcessingScope(null, "Remove surface mapping"))
        {
            foreach (var source in sources)
                if (source.Shape is TELVIBEX.Core.Shapes.IEngravable { Engraving.Enable3D: true } engravable)
                { engravable.Engraving.Enable3D = false; source.Shape.Invalidate(); }
            context.UndoHandler?.Commit(); context.Document.MarkAsUnsaved();
        }
        // Any pending draft is discarded, so the next refresh reloads the editor.
        _surfaceMappingDraftDirty = false;
        SetSurfaceGuideNotice(null);
        context.WorkspaceController.Invalidate(); _RefreshThreeDWorkflow();
    }

    /// <summary>
    /// The reconnect gate is created on first use and kept in _TiledReconnect.
    /// </summary>
    private TiledReconnectResumeGate TiledReconnect => _TiledReconnect ??=
        new TiledReconnectResumeGate(FindReconnectedTilingBoard);

    private bool IsTiledDirectRunning => _TiledDirectRun is { IsCompleted: false };

    /// <summary>
    /// A board qualifies only if its device path matches case-insensitively, it is connected, and
    /// it passes TilingSafety for real output.
    /// </summary>
    private LaserBoardConnection? FindReconnectedTilingBoard(string devicePath) =>
        LaserHardwareServiceFactory.BoardManager.Boards.FirstOrDefault(board =>
            string.Equals(board.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase)
            && board.IsConnected
            && TilingSafety(board, preview: false));

    internal bool IsTiledReconnectWaiting => _TiledReconnect?.IsWaiting == true;

    internal bool CanContinueTiledAfterReconnect => _TiledReconnect?.CanContinue == true;

    internal string TiledReconnectStatus => _TiledReconnect?.StatusText ?? string.Empty;

    internal bool TryContinueTiledAfterReconnect() =>
        _TiledReconnect?.TryContinue() == true;

    internal bool TryPauseTiledForBoardDisconnect(LaserBoardConnection? disconnected)
    {
        // Volatile.Read takes the latest values of fields that may be written on other threads.
        var session = Volatile.Read(ref _activeTiledOutput);
        // True when the disconnected board belongs to the running non-preview tiled session,
        // matches the reconnect gate's device, or matches the recorded reconnect path.
        return session is { IsPreview: false } && session.MatchesDevice(disconnected?.DevicePath)
            || _TiledReconnect?.MatchesDevice(disconnected?.DevicePath) == true
            || disconnected is not null
            && string.Equals(Volatile.Read(ref _TiledReconnectDevicePath), disconnected.DevicePath,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Best-effort stop during shutdown: it cancels the run and the reconnect wait, and blocks up
    /// to five seconds for the output to stop. Exceptions are swallowed so that shutdown continues.
    /// </summary>
    private void StopTiledOutputForShutdown()
    {
        try
        {
            _TiledDirectCancellation?.Cancel();
            _TiledReconnect?.Cancel();
            StopActiveTiledOutputAsync().Wait(TimeSpan.FromSeconds(5));
        }
        catch (Exception)
        {
        }
    }

    private bool TryStopTiledDirectRun(bool preview)
    {
        // Only a run of the matching kind is stopped, so a preview request leaves a real run alone
        // and returns false.
        if (!IsTiledDirectRunning || preview != _TiledDirectPreview) return false;
        _TiledDirectCancellation?.Cancel();
        // The stop task is started but not awaited; the method returns true at once.
        _ = StopActiveTiledOutputAsync();
        return true;
    }
}
