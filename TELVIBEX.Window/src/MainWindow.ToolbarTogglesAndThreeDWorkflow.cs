using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Tools;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Occt;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;
using Fluent;
using Microsoft.Win32;
using SkiaSharp;
using sortingTasks = System.Threading.Tasks;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    private void _ImportDroppedFile(string filePath)
    {
        if (!string.IsNullOrEmpty(filePath))
        {
            // The drop is parked until the document, both controllers and any required login are
            // ready. Only the latest parked path is kept.
            if (InteractiveContext.Current?.DocumentController == null ||
                InteractiveContext.Current.Document == null ||
                InteractiveContext.Current.WorkspaceController == null ||
                (UserSession.RequirePassword && UserSession.CurrentUser == null))
            {
                _PendingStartupDropFile = filePath;
                return;
            }

            Activate();
            if (!ExchangeCommands.ImportDroppedFile.CanExecute(filePath))
                ErrorDialogs.CannotImportUnsupportedFormat(filePath);
            else
                ExchangeCommands.ImportDroppedFile.Execute(filePath);
        }
    }

    internal void ProcessPendingStartupDrop()
    {
        // Read-and-clear means a parked file is queued at most once. The existence check skips a
        // file that was removed after it was dropped.
        var pending = _PendingStartupDropFile;
        _PendingStartupDropFile = null;
        if (!string.IsNullOrEmpty(pending) && File.Exists(pending))
        {
            AppCommands.QueueStartupImport(pending, 0);
        }
    }

    private bool _IsToolbarFloating(UIElement toolbar)
    {
        if (toolbar == null) return false;
        // Floating state is read from a non-public field by name. If the field is missing or is
        // not a bool, the toolbar is treated as docked.
        var field = toolbar.GetType().GetField("_isFloating", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        if (field?.FieldType != typeof(bool)) return false;
        return field.GetValue(toolbar) is bool floating && floating;
    }

    private bool _IsToolbarShown(UIElement toolbar)
    {
        if (toolbar is not FrameworkElement element)
        {
            return false;
        }

        // A floating toolbar counts as shown without checking its own Visibility or its docking
        // host.
        if (_IsToolbarFloating(toolbar))
        {
            return true;
        }

        var host = Docking?.GetToolbarVisibilityHost(toolbar);
        // With no host, only the element's own Visibility decides.
        return element.Visibility == Visibility.Visible && (host == null || host.IsVisible);
    }

    private void _UpdateWindowPanelToggleStates()
    {
        IsStandardToolbarVisible = _IsToolbarShown(StandardToolbar);
        IsTransformToolbarVisible = _IsToolbarShown(TransformToolbar);
        IsVectorToolboxVisible = _IsToolbarShown(VectorToolbox);
        IsCurveToolbarVisible = _IsToolbarShown(CurveToolbar);
        IsTextPropertyToolbarVisible = _IsToolbarShown(TextPropertyToolbar);
        IsPagePropertyToolbarVisible = _IsToolbarShown(PagePropertyToolbar);
        IsModel3DToolbarVisible = _IsToolbarShown(Model3DToolbar);
        IsDocumentExplorerVisible = Docking?.IsToolAnchorableVisible("DocumentExplorer") == true;
        IsLayerEditorVisible = Docking?.IsToolAnchorableVisible("Layers") == true;
        IsPropertiesPanelVisible = Docking?.IsToolAnchorableVisible("Properties") == true;
        IsMarkParamsPanelVisible = Docking?.IsToolAnchorableVisible("Engraving") == true;
        IsDimensionToolbarVisible = _dimensionToolbarWindow is { IsVisible: true };
        IsModelToolboxVisible = Docking?.IsToolAnchorableVisible("VerticalToolbox") == true;
        _Update3DModeVisibility();
    }

    public void RefreshWindowPanelToggleStates()
    {
        _UpdateWindowPanelToggleStates();
    }

    private void _SetToolbarVisibility(UIElement toolbar, bool visible)
    {
        if (toolbar is not FrameworkElement element)
        {
            return;
        }

        // _IsToolbarShown counts any floating toolbar as shown whatever its Visibility. A floating
        // toolbar therefore goes through its public parameterless Reset, if it has one, before it
        // is collapsed.
        if (!visible && _IsToolbarFloating(toolbar))
        {
            toolbar.GetType().GetMethod("Reset", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, Type.EmptyTypes, null)
                ?.Invoke(toolbar, null);
        }

        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (visible)
        {
            // A visible toolbar inside a hidden host would still be reported as not shown, so the
            // host is shown too.
            var host = Docking?.GetToolbarVisibilityHost(toolbar);
            if (host != null && !host.IsVisible)
            {
                host.Show();
            }
        }

        // Toolbar rows are re-evaluated after every change, so a row left empty can be hidden.
        UpdateToolbarRowsVisibility();
    }

    private void _ToggleToolbarVisibility(UIElement toolbar)
    {
        if (toolbar is not FrameworkElement)
        {
            return;
        }

        var shown = _IsToolbarShown(toolbar);
        _SetToolbarVisibility(toolbar, !shown);
    }

    // ==================== Toolbar Visibility Toggle ====================
    public void ToggleStandardToolbar()
    {
        if (StandardToolbar != null)
        {
            _ToggleToolbarVisibility(StandardToolbar);
        }
    }

    public void ToggleViewToolbar()
    {
        IsViewToolbarVisible = !IsViewToolbarVisible;
    }

    public void ToggleTransformToolbar()
    {
        if (TransformToolbar != null)
        {
            _ToggleToolbarVisibility(TransformToolbar);
        }
    }

    public void ToggleVectorToolbox()
    {
        if (VectorToolbox != null)
        {
            _ToggleToolbarVisibility(VectorToolbox);
        }
    }

    public void ToggleDrawingToolbar()
    {
        if (DrawingToolbar == null) return;
        SetDrawingToolbarVisibleFromUser(!_IsDrawingToolbarShown());
    }

    internal void SetDrawingToolbarVisibleFromUser(bool visible)
    {
        if (DrawingToolbar == null) return;

        // The toolbar request and the toolbox request are kept opposite, so a user choice of one
        // withdraws the other.
        _DrawingToolbarRequestedVisible = visible;
        _DrawingToolboxRequestedVisible = !visible;
        // A docked toolbar that still has a row host is disconnected from it before being shown.
        if (visible && _DrawingToolbarHasCurrentRowHost() && !DrawingToolbar.IsFloating)
            DisconnectToolbar(DrawingToolbar);
        _SetDrawingToolbarVisible(visible);
    }

    public void ToggleDrawingToolbox()
    {
        // With no docking manager this evaluates to true, so the toolbox is requested.
        bool visible = Docking?.IsToolAnchorableVisible("VerticalToolbox") != true;
        _DrawingToolbarRequestedVisible = false;
        _DrawingToolboxRequestedVisible = visible;
        _SetDrawingToolbarVisible(false);
    }

    internal void DrawingToolboxVisibilityChanged(bool visible)
    {
        // _ApplyDrawingToolboxVisibility raises this flag while it changes the docking layout.
        // Returning here keeps those programmatic changes from being recorded as user requests,
        // which would overwrite the requested toolbar and toolbox state.
        if (_Updating3DModeVisibility)
            return;

        _DrawingToolboxRequestedVisible = visible;
        if (visible)
            _DrawingToolbarRequestedVisible = false;
        _SetDrawingToolbarVisible(_DrawingToolbarRequestedVisible);
    }

    private void _ApplyDrawingToolboxVisibility()
    {
        // The previous flag value is restored instead of cleared, so a nested call cannot end the
        // suppression early for an outer caller.
        bool old = _Updating3DModeVisibility;
        _Updating3DModeVisibility = true;
        try
        {
            // The toolbox is shown only when it was requested and the drawing toolbar is not
            // visible, so at most one of the two is on screen.
            Docking?.SetDrawingToolboxVisible(_DrawingToolboxRequestedVisible && !IsDrawingToolbarVisible);
            IsModelToolboxVisible = Docking?.IsToolAnchorableVisible("VerticalToolbox") == true;
        }
        finally
        {
            _Updating3DModeVisibility = old;
        }
    }

    public void ToggleCurveToolbar()
    {
        if (CurveToolbar != null)
        {
            _ToggleToolbarVisibility(CurveToolbar);
        }
    }

    public void ToggleTextPropertyToolbar()
    {
        if (TextPropertyToolbar == null) return;
        // A manual toggle sets a lasting override. From then on, selection changes no longer show
        // or hide this toolbar.
        _TextToolbarVisibilityOverride = !_IsToolbarShown(TextPropertyToolbar);
        _SetToolbarVisibility(TextPropertyToolbar, _TextToolbarVisibilityOverride.Value);
    }

    internal void RefreshTextPropertyToolbarForSelection(MainWindowTextPropertyToolbar toolbar)
    {
        if (!ReferenceEquals(TextPropertyToolbar, toolbar) || _TextToolbarVisibilityOverride.HasValue)
            return;

        // Without an override, the toolbar follows whether the selection has text, and it is
        // changed only when the two differ.
        if (_IsToolbarShown(toolbar) != toolbar.HasSelectedText)
            _SetToolbarVisibility(toolbar, toolbar.HasSelectedText);
    }

    public void TogglePagePropertyToolbar()
    {
        if (PagePropertyToolbar != null)
        {
            _ToggleToolbarVisibility(PagePropertyToolbar);
            // The toggle does not update this property, so it is synchronized here.
            IsPagePropertyToolbarVisible = _IsToolbarShown(PagePropertyToolbar);
        }
    }

    public void ToggleModel3DToolbar()
    {
        // This toggle works only in 3D mode. The resulting state is remembered for the next time
        // 3D mode is entered.
        if (!IsIn3DMode)
            return;

        if (Model3DToolbar != null)
        {
            _ToggleToolbarVisibility(Model3DToolbar);
            _Model3DToolbarVisibleIn3D = _IsToolbarShown(Model3DToolbar);
            IsModel3DToolbarVisible = _IsToolbarShown(Model3DToolbar);
        }
    }

    /// <summary>
    /// Lookup order without an explicit controller: the context's viewport, then the workspace's
    /// active viewport, then the one already observed. A candidate is used only if neither it nor
    /// the workspace is disposed and it belongs to that workspace.
    /// </summary>
    private ViewportController? _GetActiveViewportController(WorkspaceController? controller = null)
    {
        static bool IsLiveOwner(ViewportController? viewport, WorkspaceController? owner)
            => viewport is { IsDisposed: false } && owner is { IsDisposed: false } && ReferenceEquals(viewport.WorkspaceController, owner);

        if (controller != null)
        {
            // With an explicit controller, only that controller's own active viewport is
            // considered. Nothing falls back to the context.
            var ownedViewport = controller.IsDisposed ? null : controller.ActiveViewControlller;
            return IsLiveOwner(ownedViewport, controller) ? ownedViewport : null;
        }

        var current = InteractiveContext.Current;
        var context = current?.WorkspaceController;
        if (context == null || context.IsDisposed)
            return null;

        var viewport = current?.ViewportController;
        if (IsLiveOwner(viewport, context))
            return viewport;
        viewport = context.ActiveViewControlller;
        if (IsLiveOwner(viewport, context))
            return viewport;

        return IsLiveOwner(_ObservedViewportController, context) ? _ObservedViewportController : null;
    }

    private void _AttachViewportModeListener(WorkspaceController? controller)
    {
        SyncReliefEditingWorkspace(InteractiveContext.Current?.WorkspaceController);
        var viewport = _GetActiveViewportController(controller);
        if (viewport == null)
        {
            _DetachViewportModeListener();
            return;
        }

        // Same viewport as before: returning keeps the handler from being subscribed twice.
        if (ReferenceEquals(_ObservedViewportController, viewport))
            return;

        // Detaching first keeps at most one viewport subscribed at any time.
        _DetachViewportModeListener();
        viewport.PropertyChanged += _ViewportController_PropertyChanged;
        _ObservedViewportController = viewport;
        // The cached marking range is applied only when the controller is the current workspace. A
        // null controller also matches when there is no current workspace.
        if (ReferenceEquals(InteractiveContext.Current?.WorkspaceController, controller))
            ApplyCachedNormalThreeDMarkingRange();
    }

    private void _DetachViewportModeListener()
    {
        ClearNormalThreeDMarkingRangeOwner();
        if (_ObservedViewportController != null)
        {
            _ObservedViewportController.PropertyChanged -= _ViewportController_PropertyChanged;
            _ObservedViewportController = null;
        }
    }

    private void _ViewportController_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (ReferenceEquals(sender, _ObservedViewportController) &&
            e.PropertyName == nameof(ViewportController.LockedToPlane))
        {
            // Invoke blocks the raising thread until the UI thread runs this. The sender is
            // checked again because the observed viewport may have been replaced in between.
            Dispatcher.Invoke(() =>
            {
                if (ReferenceEquals(sender, _ObservedViewportController))
                    _Update3DModeVisibility();
            });
        }
    }

    // ==================== 3D workflow panel ====================
    private void _InitializeThreeDWorkflow()
    {
        InitializeReferenceThreeDProperties();
        Docking?.AttachNormalThreeDWorkflowPanel(ThreeDWorkflowBar);
        // During initialization the field is loaded without resizing the workspace or saving the
        // optical selection.
        RefreshNormalThreeDFieldFromRuntimeSettings(synchronizeWorkspace: false, persistField: false);
        Shape.ShapeChanged += _ThreeDWorkflow_ShapeChanged;
        ProfileManager.FieldProfileChanged += _ThreeDWorkflow_FieldProfileChanged;
        _AttachThreeDWorkflowDocument(InteractiveContext.Current?.Document);
        _RefreshThreeDWorkflow();
        Docking?.RefreshProcessingBarMode();
    }

    private void SynchronizeThreeDFieldSizeSelector()
    {
        if (ThreeDFieldSizeText != null)
            ThreeDFieldSizeText.Text = $"{_CurrentThreeDFieldSize} × {_CurrentThreeDFieldSize} mm";
    }

    internal void RefreshNormalThreeDFieldFromRuntimeSettings(
        bool synchronizeWorkspace = true,
        bool persistField = true)
    {
        // The marking-range snapshot is invalidated before anything is read, so a failure later in
        // this method cannot leave a stale range in use.
        InvalidateNormalThreeDMarkingRangeSnapshot();

        // Missing local settings fall back to a default ConfigParametersSettings instance.
        var settings = (AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>(nameof(ConfigParametersSettings))
            ?? new ConfigParametersSettings())
            .ResolveRuntimeSettings();
        var calibration = settings.GetOpticalCalibration();
        Docking?.GalvoDirectionEditor?.Refresh(
            calibration,
            LaserHardwareServiceFactory.BoardManager.ActiveBoard);
        double requestedFieldSize;
        try
        {
            requestedFieldSize = calibration.ProcessingFieldSizeMm;
        }
        catch (InvalidDataException exception)
        {
            requestedFieldSize = double.NaN;
            _CurrentThreeDCalibrationFieldSize = 0;
            Messages.Warning(exception.Message);
        }
        _CurrentThreeDUsesExactBinding = calibration.ActiveOpticalBinding != null;
        // Any invalid size is stored as 0, and the active context receives that 0 as well.
        _CurrentThreeDFieldSize = Mm3dFieldSize.IsValid(requestedFieldSize) ? requestedFieldSize : 0;
        var activeContext = InteractiveContext.Current;
        if (activeContext != null)
            activeContext.ActiveOpticalFieldMm = _CurrentThreeDFieldSize;
        _CurrentThreeDCalibrationFieldSize = 0;
        // Saving the optical selection and resizing the workspace happen only for a valid field.
        if (Mm3dFieldSize.IsValid(_CurrentThreeDFieldSize))
        {
            _CurrentThreeDCalibrationFieldSize = calibration.ResolvePresetCalibrationField(
                _CurrentThreeDFieldSize);
            if (persistField)
                Mm3dLensPackageService.SaveCurrentOpticalSelection(calibration);
            if (synchronizeWorkspace)
            {
                ConfigParametersDialog.SynchronizeWorkspaceSizeFromArea(
                    InteractiveContext.Current?.WorkspaceController?.Workspace,
                    _CurrentThreeDFieldSize);
            }
        }
        // Readiness requires a non-exact optical binding, a calibration field that converts to a
        // legacy integer, and a complete profile for that integer. With an exact binding it is
        // always false.
        _CurrentThreeDFieldCalibrationReady = !_CurrentThreeDUsesExactBinding &&
            Mm3dFieldSize.TryGetLegacyInteger(_CurrentThreeDCalibrationFieldSize, out int legacyField) &&
            ProfileManager.IsComplete(legacyField);
        UpdateNormalThreeDMarkingRangeSnapshot(
            _CurrentThreeDFieldSize,
            () => _CreateNormalThreeDCompilationContext(_CurrentThreeDFieldSize, settings));
        ApplyCachedNormalThreeDMarkingRange();
        SynchronizeThreeDFieldSizeSelector();
        RefreshTilingWorkspaceForField();
        _RefreshThreeDWorkflow();
        Docking?.RefreshProcessingBarMode();
    }

    private void _AttachThreeDWorkflowDocument(Model? document)
    {
        // Same document: only a refresh is scheduled. Re-subscribing here would attach the handler
        // twice.
        if (ReferenceEquals(_ObservedThreeDWorkflowDocument, document))
        {
            _ScheduleThreeDWorkflowRefresh();
            return;
        }

        _TilingPanel?.InvalidateDockedArtwork("document switched");
        if (_ObservedThreeDWorkflowDocument != null)
            _ObservedThreeDWorkflowDocument.CollectionChanged -= _ThreeDWorkflow_DocumentChanged;

        _ObservedThreeDWorkflowDocument = document;
        ObserveTilingArtwork(document);
        if (_ObservedThreeDWorkflowDocument != null)
            _ObservedThreeDWorkflowDocument.CollectionChanged += _ThreeDWorkflow_DocumentChanged;
        if (document != null)
            QueueTilingEntry();

        _ScheduleThreeDWorkflowRefresh();
    }

    private void _DetachThreeDWorkflow()
    {
        ClearNormalThreeDMarkingRangeOwner();
        DetachSurfaceGuide();
        ObserveTilingArtwork(null);
        if (_ObservedThreeDWorkflowDocument != null)
        {
            _ObservedThreeDWorkflowDocument.CollectionChanged -= _ThreeDWorkflow_DocumentChanged;
            _ObservedThreeDWorkflowDocument = null;
        }

        // These are static events. Without unsubscribing, they would keep this window reachable
        // and keep calling into it.
        Shape.ShapeChanged -= _ThreeDWorkflow_ShapeChanged;
        ProfileManager.FieldProfileChanged -= _ThreeDWorkflow_FieldProfileChanged;
    }

    private void _ThreeDWorkflow_DocumentChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        _ScheduleThreeDWorkflowRefresh();
    }

    private void _ThreeDWorkflow_ShapeChanged(Shape shape)
    {
        // Only shapes owned by the observed document matter. A null shape has no owner and is
        // skipped unless no document is observed.
        if (ReferenceEquals(shape?.OwnerDocument, _ObservedThreeDWorkflowDocument))
        {
            RefreshSurfaceMappingsForTargetChange(shape, _ObservedThreeDWorkflowDocument);
            _ScheduleThreeDWorkflowRefresh();
        }
    }

    internal static void RefreshSurfaceMappingsForTargetChange(Shape shape, Model? document)
    {
        // Only non-runtime changes to combo or boolean-combo shapes count. Bodies whose 3D
        // engraving uses a CustomBackingModel that targets this shape's body by Guid get their
        // mapping target invalidated.
        bool targetChange = !Shape.IsRuntimeChangeNotification &&
            shape.ShapeType is TELVIBEX.Core.Shapes.ShapeType.Combo or
                TELVIBEX.Core.Shapes.ShapeType.BooleanCombo;
        if (!targetChange)
            return;
        foreach (var body in document?.OfType<Body>() ?? [])
        {
            if (body.Shape is not IEngravable engravable ||
                engravable.Engraving is not { Enable3D: true } engraving ||
                engraving.Model3D is not CustomBackingModel model ||
                model.TargetBodyGuid != shape.Body?.Guid)
                continue;
            body.Shape.InvalidateSurfaceMappingTarget(shape.Body);
        }
    }

    private void _ThreeDWorkflow_FieldProfileChanged(int fieldSizeMm)
    {
        InvalidateReliefOpticalFocusRuntime();
        // A profile change applies only without an exact binding and only for the calibration
        // field currently in use.
        if (!_CurrentThreeDUsesExactBinding && fieldSizeMm == _CurrentThreeDCalibrationFieldSize)
        {
            _CurrentThreeDFieldCalibrationReady = ProfileManager.IsComplete(fieldSizeMm);
            RefreshNormalThreeDMarkingRangeForProfileChange();
            _ScheduleThreeDWorkflowRefresh();
        }
    }

    private void _ScheduleThreeDWorkflowRefresh()
    {
        // Calls from other threads are re-posted to the UI thread. The pending flag then merges
        // any number of requests into a single Background-priority refresh.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke((Action)_ScheduleThreeDWorkflowRefresh);
            return;
        }
        if (_ThreeDWorkflowRefreshPending)
            return;
        _ThreeDWorkflowRefreshPending = true;
        Dispatcher.BeginInvoke((Action)(() =>
        {
            // The flag is cleared before refreshing, so a change raised during the refresh
            // schedules one more pass instead of being lost.
            _ThreeDWorkflowRefreshPending = false;
            _RefreshThreeDWorkflow();
        }), DispatcherPriority.Background);
    }

    private void _RefreshThreeDWorkflow()
    {
        if (ThreeDWorkflowBar == null)
            return;

        var document = _ObservedThreeDWorkflowDocument ?? InteractiveContext.Current?.Document;
        _ThreeDWorkflowSnapshot =
            TELVIBEX.Interaction.Tools.Laser.ThreeDWorkflowState.Evaluate(document, _CurrentThreeDFieldCalibrationReady);
        // ImportModel and ChooseTarget share one hint. The projection hint asks the user to choose
        // a model only when there is more than one.
        ThreeDWorkflowHint.Text = _ThreeDWorkflowSnapshot.CurrentStep switch
        {
            TELVIBEX.Interaction.Tools.Laser.ThreeDWorkflowStep.Model => Tr.T("ThreeDWorkflow_HintModel"),
            TELVIBEX.Interaction.Tools.Laser.ThreeDWorkflowStep.ChooseTarget => Tr.T("ThreeDWorkflow_HintModel"),
            TELVIBEX.Interaction.Tools.Laser.ThreeDWorkflowStep.Artwork => Tr.T("ThreeDWorkflow_HintArtwork"),
            TELVIBEX.Interaction.Tools.Laser.ThreeDWorkflowStep.Projection => _ThreeDWorkflowSnapshot.ModelCount > 1
                ? Tr.T("ThreeDWorkflow_HintProjectionChooseModel")
                : Tr.T("ThreeDWorkflow_HintProjection"),
            TELVIBEX.Interaction.Tools.Laser.ThreeDWorkflowStep.Ready => Tr.T("ThreeDWorkflow_HintReady"),
            _ => string.Empty
        };
        ThreeDWorkflowHint.ToolTip = null;
        RefreshSurfaceGuide();
    }

    private void ThreeDCreateModelButton_Click(object? sender, RoutedEventArgs e)
    {
        if (!CanUseSurfaceGuide())
            return;
        if (sender is System.Windows.Controls.Button { ContextMenu: { } menu } button)
        {
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }

#if false // repeat of ImportSurfaceGuideModel (MainWindow.Cc3dLayerIo.cs), in a form whose import services no part has; the button runs that one
    private async void ThreeDImportModel_Click(object? sender, RoutedEventArgs e)
    {
        if (!CanUseSurfaceGuide())
            return;

        try
        {
            if (!TryPrepareSurfaceGuideDocument(out var document))
                return;
            if (!TELVIBEX.Exchange.ExternalFileFormat.Model3d.Model3dImportCommand.TryGetSupportedPath(
                    out var path,
                    TELVIBEX.Resources.TELVIBEXApplication.MainWindow,
                    TELVIBEX.Resources.Localization.Tr.T("ThreeDGuide_ImportModelTitle")))
                return;

            var mapper = TELVIBEX.Resources.Coordinates.WorldPhysicalMapper.Identity;
            // The continuation must run on the UI thread, because the document and the dialogs
            // below are modified from it.
            var supportResult = await ThreeDWorkflowState.LoadModelSupportResultAsync(document, path, mapper).ConfigureAwait(true);
            if (supportResult.IsCancelled)
                return;
            var loadResult = supportResult.LoadResult;
            if (loadResult == null || loadResult.Status == TELVIBEX.Core.FileImportResultStatus.Error)
            {
                var fileName = System.IO.Path.GetFileName(path);
                // Loader error details take priority. Otherwise the message depends on an exact,
                // case-sensitive match of the extension against a localized string.
                var detail = loadResult?.HasError == true
                    ? loadResult.ErrorDetails
                    : System.IO.Path.GetExtension(path) == TELVIBEX.Resources.Localization.Tr.T("ThreeDGuide_StepExtension")
                        ? TELVIBEX.Resources.Localization.Tr.T("ThreeDGuide_NoStepKernel")
                        : TELVIBEX.Resources.Localization.Tr.T("ThreeDGuide_NoMeshKernel");
                System.Windows.MessageBox.Show(
                    TELVIBEX.Resources.Localization.Tr.F("ThreeDGuide_ImportFailed", fileName, detail),
                    TELVIBEX.Resources.Localization.Tr.T("ThreeDGuide_ImportModelTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }
            // Groups are added whole. A body is added directly only when it has no parent, so
            // bodies inside an added group are not added twice.
            foreach (var ignored in loadResult.Entities.OfType<Group>())
                document.Add(ignored);
            foreach (var body in loadResult.Entities.OfType<Body>())
                _ = body.Parent ?? document.Add(body);
            // The count includes bodies nested in groups.
            int imported = loadResult.Entities.OfType<Body>().Count();
            if (imported == 0)
            {
                ErrorDialogs.CannotImportUnsupportedFormat(path);
                return;
            }
            if (loadResult.HasWarning)
            {
                System.Windows.MessageBox.Show(
                    string.Join(Environment.NewLine, loadResult.Warnings),
                    TELVIBEX.Resources.Localization.Tr.T("ThreeDGuide_ImportModelTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
            ThreeDWorkflowState.EnsureAndPresentTargetChoice(document);
            // First throws when no model body from this import matches, and that exception ends in
            // the catch below.
            _surfaceGuideImportedBody = ThreeDWorkflowState.ModelBodies(document).First(
                body => loadResult.Entities.OfType<Body>().Contains(body) &&
                    (body.FindComponent<PolyhedronModelComponent>() != null || ReferenceEquals(body.Shape, supportResult.Shape)));
            _surfaceGuideModelImportHint = TELVIBEX.Resources.Localization.Tr.F(
                "SurfaceGuide_ModelImportedHowTo",
                [SurfaceModelLabelConverter.DisplayName(_surfaceGuideImportedBody)]);
            SetSurfaceGuideNotice(null);
            RefreshSurfaceGuide();
        }
        catch (Exception ex)
        {
            Messages.Show(ex.Message);
        }
    }
#endif
    private void ThreeDImportModel_Click(object? sender, RoutedEventArgs e) => ImportSurfaceGuideModel();

    internal void CompleteSurfaceGuideModelImport(Model document)
    {
        // A completion for a document that is no longer current is ignored.
        if (!ReferenceEquals(document, InteractiveContext.Current?.Document))
            return;

        RefreshSurfaceGuide();

        var selectedBodies = InteractiveContext.Current?.WorkspaceController?.Selection?
            .SelectedEntities.OfType<Body>().ToArray() ?? [];
        var guideBodies = selectedBodies
            .Where(ThreeDWorkflowState.IsModelBody)
            .ToArray();
        // Only a single selected model body becomes the projection target. Otherwise a selected
        // point-cloud body is used, and failing that the previously imported body is kept.
        if (guideBodies.Length == 1)
        {
            ThreeDProjectionTarget.SelectedItem = guideBodies[0];
            _surfaceGuideImportedBody = guideBodies[0];
            _surfaceGuideModelImportHint = Tr.F("SurfaceGuide_ModelImportedHowTo", SurfaceModelLabelConverter.DisplayName(guideBodies[0]));
        }
        else
        {
            var pointCloudBody = selectedBodies.FirstOrDefault(body =>
                body.FindComponent<TELVIBEX.Core.Relief.CrystalPointCloudComponent>() != null);
            if (pointCloudBody != null)
            {
                _surfaceGuideImportedBody = pointCloudBody;
                _surfaceGuideModelImportHint = TELVIBEX.Resources.Localization.SurfaceMappingText.T("PointCloudNoSurface");
            }
        }
        SetSurfaceGuideNotice(null);
        RefreshSurfaceGuide();
    }

    private void ThreeDDrawArtworkButton_Click(object? sender, RoutedEventArgs e)
    {
        ThreeDCreateModelButton_Click(sender, e);
    }

    private void ThreeDAutoProject_Click(object? sender, RoutedEventArgs e)
    {
        ApplySurfaceGuideProjection();
    }

    private void ThreeDPreview_Click(object? sender, RoutedEventArgs e)
    {
        TryPreviewNormalThreeDTrajectory();
    }

    private void ThreeDTrajectoryPreview_Click(object? sender, RoutedEventArgs e)
    {
        TryPreviewNormalThreeDTrajectory();
    }

    internal bool TryPreviewNormalThreeDTrajectory()
    {
        // Returns false without showing anything when normal 3D marking mode is off.
        if (!IsNormalThreeDMarkModeActive)
            return false;
        _ShowNormalThreeDOfflineTrajectoryPreview();
        return true;
    }

    private void ThreeDExportTrajectory_Click(object? sender, RoutedEventArgs e)
    {
        // Tiled output exports through its own path and skips compilation here.
        if (IsTiledOutputActive)
        {
            ExportTiledWorkspaceTrajectories();
            return;
        }
        // The workflow state is refreshed so compilation sees the current document.
        _RefreshThreeDWorkflow();
        if (!_TryCompileNormalThreeDProtocol(out var document, out _, true))
            return;

        // The default name carries the local time to the second, so two exports within one second
        // suggest the same name.
        var dialog = new SaveFileDialog
        {
            Title = TELVIBEX.Resources.Localization.Tr.T("ThreeDWorkflow_ExportTrajectoryTitle"),
            Filter = TELVIBEX.Resources.Localization.Tr.T("ThreeDWorkflow_ExportTrajectoryFilter"),
            DefaultExt = ".cc3dtrace.json",
            AddExtension = true,
            FileName = $"SOLROVIA_{System.DateTime.Now:yyyyMMdd_HHmmss}.cc3dtrace.json"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            // A successful compile guarantees the document is set.
            var exported = CC3DProtocolTraceExporter.ExportJson(dialog.FileName, document!);
            Messages.Info(TELVIBEX.Resources.Localization.Tr.F(
                "ThreeDWorkflow_TrajectoryExported",
                exported.Summary.StatementCount,
                dialog.FileName));
        }
        catch (Exception ex)
        {
            Messages.Warning(TELVIBEX.Resources.Localization.Tr.F(
                "ThreeDWorkflow_TrajectoryExportFailed",
                ex.Message));
        }
    }
}
