/*
 * Handles two jobs for the main window: importing a spatial model as a deep-engraving relief, and
 * preparing normal 3D F2 marking jobs ahead of use. The import path is guarded by a busy flag and
 * by shared checks on permissions and running laser operations. It asks for a file, enters the
 * relief workspace, and hands the file to the relief import service. F2 preparation filters and
 * size-checks the pen groups on the caller's thread, copies the groups and compilation context,
 * and starts compiling them under a key built from those copies. TakeNormalF2Preparation later
 * returns the finished job only when its key matches the current inputs; any miss or validation
 * failure clears the held preparation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using AvalonDock.Layout;
using Microsoft.Win32;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using System.Windows.Threading;

using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Occt;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.Usb;
using TELVIBEX.Presentation;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using WpfPoint = System.Windows.Point;
using PathGeometry = System.Windows.Media.PathGeometry;
using TELVIBEX.Exchange;

namespace TELVIBEX.Window;

/// <summary>
///     Main window: deep-engraving import, relief workspace entry, and prepared 3D marking jobs.
/// </summary>
public partial class MainWindow : System.Windows.Window, IRotaryCc3dOutput, ITpmMarkingOutput, IReliefDynamicFocusOutput
{
    internal const string LayerToolbarSettingsKey = "LayerToolbar";
    private const double SideDockEdgeWidth = 60d;
    private const double SideColumnWidth = 28d;
    private const double PanelDockEdgeWidth = 30d;

    /// <summary>
    /// True only while ImportDeepEngravingAsync runs; CanImportDeepEngraving reads it so a second
    /// import cannot start during the first.
    /// </summary>
    private bool _deepEngravingImportBusy;
    /// <summary>
    /// Stays null until the first PrepareNormalF2Async call gets past its filters; the
    /// null-conditional calls in InvalidateNormalF2Preparation and TakeNormalF2Preparation allow
    /// for this.
    /// </summary>
    private SingleUsePreparation<PreparedNormalF2Job> _normalF2Preparation;
    private bool _markingFunctionEntryReady;
    private bool _tilingWorkspaceRequested;
    private MarkingWorkspaceMode _feedbackWorkspaceMode;
    private MarkingRangeSnapshot _normalThreeDMarkingRange;
    private WorkspaceController _normalThreeDMarkingRangeOwner;
    private bool _markingToolbarLayoutQueued;
    private MultiHeadLayoutDialog _multiHeadEditor;
    private FrameworkElement _multiHeadEditorContent;
    private Func<IReadOnlyList<LaserBoardConnection>> _multiHeadBoards;
    private Func<MultiHeadLayoutSettings, bool> _multiHeadSave;
    private DispatcherTimer _multiHeadUiTimer;
    private Model _multiHeadObservedDocument;
    private bool _multiHeadPreviewDirty;
    private bool _multiHeadNeedsFit;
    private bool _multiHeadSaving;
    private bool _multiHeadReplacing;
    private MultiHeadLayoutSettings _multiHeadLastViewportDraft;
    private MultiHeadWorkArea? _multiHeadFittedArea;
    private string _multiHeadDraftGeometryKey;
    private string _multiHeadSavedBaseline;
    private string _multiHeadBoardSnapshot;
    private TabControl _referenceThreeDProperties;
    private System.Windows.Window _referenceNavigationWindow;
    private Cc3dManualZRuntime _ManualZRuntime;
    private Cc3dOpticalFocusRuntime _OpticalFocusRuntime;
    private NormalThreeDCc3dRunCoordinator.OwnedRun _rotaryPreviewOwner;
    private WorkspaceController _surfaceGuideWorkspace;
    private Model _surfaceGuideDocument;
    private bool _surfaceGuideUpdatingTarget;
    private bool _surfaceGuideProjectionBusy;
    private bool _surfaceGuideImportBusy;
    private bool _surfaceGuideEditingLocked;
    private bool _surfaceGuideStyleApplied;
    private Body _surfaceGuideImportedBody;
    private string _surfaceGuideModelImportHint;
    private bool _surfaceMappingRefreshing;
    private bool _surfaceMappingDraftDirty;
    private string _surfaceMappingScope;
    private string _surfaceMappingSettings;
    private CancellationTokenSource _TiledDirectCancellation;
    private Task _TiledDirectRun;
    private bool _TiledDirectPreview;
    private TiledReconnectResumeGate _TiledReconnect;
    private string _TiledReconnectDevicePath;
    private Action<CC3DXYPosition> _TilingPositionUpdated;
    private Action<string> _TilingEvidenceUpdated;
    private TiledMarkingDialog _TilingPanel;
    private Action _TilingPanelCleanup;
    private TiledMarkingSourceObserver _tilingArtworkObserver;
    private Model _tilingArtworkDocument;
    private SelectionManager _tilingArtworkSelection;
    private Model _TilingPanelDocument;
    private bool _TilingEntryQueued;
    private TiledExecutionSession _activeTiledOutput;
    private long _tiledOutputStopGeneration;
    private NormalThreeDCc3dRunCoordinator.OwnedRun _ReliefWorkspacePreviewRun;
    private bool _tiledMainActionPending;
    private bool _tiledMainPreview;
    private ViewportController _ObservedViewportController;
    private bool _Updating3DModeVisibility;
    private Model _ObservedThreeDWorkflowDocument;
    private ThreeDWorkflowSnapshot _ThreeDWorkflowSnapshot;
    private bool _ThreeDWorkflowRefreshPending;
    private double _CurrentThreeDFieldSize;
    private double _CurrentThreeDCalibrationFieldSize;
    private bool _CurrentThreeDUsesExactBinding;
    private bool _CurrentThreeDFieldCalibrationReady;
    private TELVIBEXDeviceMonitor _DeviceMonitor;
    private int _DeviceReinitInFlight;
    private CC3DHotplugCoordinator _DeviceHotplug;
    private CancellationTokenSource _DeviceReconcileCancellation;
    private PlanarSdkEndpoint _PlanarSdkEndpoint;
    private LayoutAnchorable _DrawingToolbarAnchorable;
    private bool _DrawingToolbarAnchorableVisibilityBound;
    private bool _DrawingToolbarControlVisibilityBound;
    private bool _DrawingToolbarRequestedVisible;
    private DimensionToolbarWindow _dimensionToolbarWindow;
    private WorkspaceController _reliefEditingWorkspace;
    private DispatcherOperation _pendingStartupShow;
    private System.Windows.Window _initWaitWindow;
    private string _PendingStartupDropFile;
    private bool? _TextToolbarVisibilityOverride;

    internal MainWindowMenuBar MenuBar;
    internal StackPanel ToolbarDockPanel;
    internal Grid ToolbarRow0;
    internal WrappingToolbarPanel ToolbarRow0Content;
    internal MainWindowStandardToolbar StandardToolbar;
    internal MainWindowTransformToolbar TransformToolbar;
    internal MainWindowCurveToolbar CurveToolbar;
    internal MainWindowVectorToolbox VectorToolbox;
    internal Grid MarkingToolbarGroup;
    internal Grid MainFunctionEntries;
    internal Button DefaultCalibrationButton;
    internal Button ExtensionAxisButton;
    internal Border ThreeDContextToolbar;
    internal Button ThreeDToggleModelLock;
    internal Button ThreeDOutlineDisplay;
    internal Button ThreeDHeightRuler;
    internal Button ThreeDFlipView;
    internal Button ThreeDScaleModel;
    internal Grid ToolbarRow1;
    internal Border ThreeDWorkflowBar;
    internal TextBlock ThreeDFieldSizeText;
    internal ProgressBar ThreeDSurfaceImportProgress;
    internal StackPanel ThreeDSurfaceGuideSteps;
    internal Border ThreeDModelCard;
    internal Border ThreeDModelBadge;
    internal TextBlock ThreeDModelHint;
    internal TextBlock ThreeDSingleProjectionTarget;
    internal StackPanel ThreeDProjectionTargetPicker;
    internal ComboBox ThreeDProjectionTarget;
    internal SurfaceModelControls ThreeDSurfaceModelControls;
    internal Button ThreeDImportModelButton;
    internal Border ThreeDArtworkCard;
    internal Border ThreeDArtworkBadge;
    internal TextBlock ThreeDProjectionScopeText;
    internal TextBlock ThreeDArtworkHint;
    internal TextBlock ThreeDWorkflowHint;
    internal Button ThreeDExitDrawingButton;
    internal Button ThreeDUngroupArtworkButton;
    internal Border ThreeDProjectionCard;
    internal Border ThreeDProjectionBadge;
    internal TextBlock ThreeDProjectionHint;
    internal StackPanel SurfaceMappingControls;
    internal TextBlock MappingFaceStatus;
    internal Button MappingPickFace;
    internal Button MappingDrawBoundary;
    internal RadioButton MappingProjection;
    internal RadioButton MappingWrap;
    internal RadioButton MappingCylinder;
    internal DockPanel MappingFaceFit;
    internal TextBox MappingFaceSize;
    internal TextBlock MappingFaceWrapNote;
    internal StackPanel MappingCylinderOptions;
    internal UniformGrid MappingCylinderMode;
    internal RadioButton MappingCylinder0;
    internal RadioButton MappingCylinder1;
    internal RadioButton MappingCylinder2;
    internal RadioButton MappingCylinder3;
    internal ComboBox MappingAxis;
    internal StackPanel MappingAdvanced;
    internal StackPanel MappingRadiusControls;
    internal CheckBox MappingAutoRadius;
    internal DockPanel MappingRadiusRow;
    internal TextBox MappingRadius;
    internal TextBox MappingOffsetU;
    internal TextBox MappingOffsetV;
    internal TextBox MappingRotation;
    internal CheckBox MappingKeepPosition;
    internal Button MappingFacePreviewButton;
    internal Button MappingFaceCancelButton;
    internal Button ThreeDAutoProjectButton;
    internal Button RemoveSurfaceMappingButton;
    internal TextBlock ThreeDSurfaceGuideNotice;
    internal ScrollViewer SecondaryToolbarScroll;
    internal WrappingToolbarPanel ToolbarRow1Content;
    internal MainWindowDocumentToolbar DocumentToolbar;
    internal MainWindowPagePropertyToolbar PagePropertyToolbar;
    internal MainWindow3DModelToolbar Model3DToolbar;
    internal MainWindowTextPropertyToolbar TextPropertyToolbar;
    internal MainWindowModelPositionToolbar ModelPositionToolbar;
    internal StackPanel BottomToolbarDockPanel;
    /// <summary>
    /// Read with null-conditional calls throughout, so callers must allow for it being null, and a
    /// null value changes what TryEnterReliefWorkspace returns.
    /// </summary>
    public MainWindowDocking Docking { get; internal set; }

    /// <summary>
    ///     Compiles the auto-text history plan for the given groups into a protocol trace document.
    /// </summary>
    internal async Task<CC3DProtocolTraceDocument> CompileAutoTextHistoryPlanAsync(
        IReadOnlyList<TELVIBEXPenGroup> groups, NormalThreeDCompilationContext context, LaserPhysicalType laserType,
        CancellationToken cancellationToken, ObjectEngravingStageIteration iteration = null,
        Pnt? initialPosition = null, bool positionIsTransformed = false, Action noFieldContent = null)
    {
        // Uses a 500000 limit instead of the 200000 used for F2 preparation, and drops notices
        // through an empty callback; await using disposes the compiler after draining, including
        // when draining throws.
        await using var compiler = StartPreparedNormalThreeDStream(groups, context, laserType, cancellationToken,
            noFieldContent, _ => { }, null, iteration, initialPosition, positionIsTransformed, 500000);
        return await compiler.DrainAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    ///     Optional file picker replacing the modal dialog of the deep-engraving import.
    /// </summary>
    internal Func<OpenFileDialog, bool?> DeepEngravingFilePicker { get; set; }

    /// <summary>
    /// Holds the task from the last import that actually started; a refused
    /// StartDeepEngravingImport leaves the previous task here.
    /// </summary>
    internal Task<bool> CurrentDeepEngravingImport { get; private set; }

    /// <summary>
    /// Combines the instance busy flag with the static checks, which ImportDeepEngravingAsync
    /// repeats after its dialog closes.
    /// </summary>
    internal bool CanImportDeepEngraving => !_deepEngravingImportBusy && CanPrepareDeepEngravingImport();

    private static bool CanPrepareDeepEngravingImport()
    {
        // Without an open document nothing can be imported, whatever the permissions are.
        if (InteractiveContext.Current?.Document == null)
            return false;
        // Requires all of these: no active tool, both the import and 3D marking permissions, no
        // held launch gate, no UI laser operation, and a relief panel that is neither marking nor
        // busy with a model.
        return InteractiveContext.Current?.WorkspaceController?.CurrentTool == null
            && UserAccessRuntime.HasPermission(UserPermission.ImportFile)
            && UserAccessRuntime.HasPermission(UserPermission.ThreeDMarking)
            && !LaserOperationLaunchGate.IsHeld
            && !MainWindowProcessingParameterBar.IsUiLaserOperationBusy
            && !ReliefMarkPanelViewModel.Shared.IsMarking
            && !ReliefMarkPanelViewModel.Shared.IsModelOperationBusy;
    }

    /// <summary>
    /// The caller does not await the task here; it is stored so it can be awaited later, and
    /// because the import catches its own exceptions it completes with false instead of faulting.
    /// </summary>
    internal void StartDeepEngravingImport()
    {
        if (CanImportDeepEngraving)
            CurrentDeepEngravingImport = ImportDeepEngravingAsync();
    }

    /// <summary>
    ///     Picks a spatial model and imports it as a deep-engraving relief model.
    /// </summary>
    private async Task<bool> ImportDeepEngravingAsync()
    {
        // The flag is set before the refresh so command states re-evaluate as busy; the finally
        // block clears it and refreshes again on every exit path.
        _deepEngravingImportBusy = true;
        CommandRequery.Refresh();
        try
        {
            // The document is captured before the modal dialog so a document switch while the
            // dialog is open can be detected afterwards.
            var document = InteractiveContext.Current?.Document;
            var title = Tr.T("Drawing_DeepEngraving");
            var dialog = new OpenFileDialog
            {
                Title = title,
                Filter = ImportDialog.CreateSpatialModelFilter(Tr.T("Drawing_DeepEngravingFilter")),
                CheckFileExists = true
            };
            // DeepEngravingFilePicker, when set, replaces the modal dialog; only a true result
            // counts, so null and false both end the import.
            var accepted = DeepEngravingFilePicker != null ? DeepEngravingFilePicker(dialog) : dialog.ShowDialog(this);
            // The preconditions are checked again because operations or the document may have
            // changed while the dialog was open.
            if (accepted != true || document != InteractiveContext.Current?.Document || !CanPrepareDeepEngravingImport())
                return false;

            // The importer is chosen from the file name; when none matches, the user gets a
            // warning that a mesh is required and nothing is imported.
            var importer = ImportDialog.FindSpatialModelImporter(dialog.FileName);
            if (importer == null)
            {
                Messages.Warning(Tr.T("Drawing_DeepEngravingMeshRequired"));
                return false;
            }
            // The relief workspace must be entered before importing; if it refuses, the import
            // ends with false and no further message.
            if (!TryEnterReliefWorkspace())
                return false;

            var relief = ReliefMarkPanelViewModel.Shared;
            // The service call is passed as a factory so RunReliefModelImportAsync can supply the
            // progress reporter.
            var result = await ThreeDMachiningControl.RunReliefModelImportAsync(this, dialog.FileName, title, relief, null,
                progress => ReliefModelImportService.ImportDeepEngravingAsync(dialog.FileName, importer, relief, progress));
            // A null result ends the import without any message, while a failed result shows its
            // error below.
            if (result == null)
                return false;
            if (!result.Success)
            {
                // When the result has no error text, the generic import-failed text is shown
                // instead.
                MessageBox.Show(this, OperatorErrorText.ForDisplay(result.Error ?? Tr.T("ThreeD_Status_ImportFailed")),
                    title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // The object properties are shown only in 2.5D extension-axis mode, and only if the
            // document captured before the dialog is still current.
            if (IsExtensionAxis25DActive && document == InteractiveContext.Current?.Document)
                Docking?.ShowReliefObjectProperties(false);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception is reported to the user and turned into false, so
            // CurrentDeepEngravingImport never faults.
            Messages.Exception(Tr.T("Drawing_DeepEngraving"), ex);
            return false;
        }
        finally
        {
            _deepEngravingImportBusy = false;
            CommandRequery.Refresh();
        }
    }

    /// <summary>
    ///     Switches to the Relief (or Crystal) workspace when no laser operation blocks it.
    /// </summary>
    internal bool TryEnterReliefWorkspace(bool crystal = false)
    {
        // A running or launching laser operation blocks the switch before any permission is
        // checked.
        if (LaserOperationLaunchGate.IsHeld || MainWindowProcessingParameterBar.IsUiLaserOperationBusy)
            return false;
        if (!UserSession.EnsurePermission(UserPermission.ThreeDMarking, this))
            return false;
        // In 2.5D extension-axis mode the workspace is switched only for a crystal request or when
        // crystal is already active; otherwise only the relief properties are shown.
        if (IsExtensionAxis25DActive)
        {
            if (crystal || IsCrystalWorkspaceActive)
            {
                if (Docking?.TryShowReliefWorkspace(crystal) != true)
                    return false;
                RefreshMarkingFunctionEntry();
                return true;
            }
            // This branch returns true even when Docking is null, unlike the other branches that
            // require TryShowReliefWorkspace to succeed.
            Docking?.ShowReliefObjectProperties(false);
            return true;
        }

        var workspace = CurrentMarkingWorkspace;
        // In the 3D workspace, a true result from RequestActiveMarkingStop means a stop was
        // requested and the switch is abandoned; other workspaces must exit their marking function
        // first.
        if (workspace == MarkingWorkspaceMode.ThreeD)
        {
            if (RequestActiveMarkingStop(workspace))
                return false;
        }
        else if (!TryExitActiveMarkingFunction())
        {
            return false;
        }

        // The 3D view is ensured before the relief workspace is shown; model tools are hidden and
        // the entry state is refreshed only after a successful switch.
        ViewportCommands.Ensure3DViewForExtensionAxis();
        if (Docking?.TryShowReliefWorkspace(crystal) != true)
            return false;
        HideModelToolsForExtensionAxis();
        RefreshMarkingFunctionEntry();
        return true;
    }

    /// <summary>
    /// Does nothing when no preparation was ever started.
    /// </summary>
    internal void InvalidateNormalF2Preparation() => _normalF2Preparation?.Clear();

    /// <summary>
    ///     Captures the current F2 inputs on the UI thread and starts preparing the job.
    /// </summary>
    internal Task<PreparedNormalF2Job> PrepareNormalF2Async(IReadOnlyList<TELVIBEXPenGroup> groups)
    {
        // Refuses to run off the UI thread, because this overload reads UI-side workflow state and
        // the current laser type.
        if (!Dispatcher.CheckAccess())
            throw new InvalidOperationException("Capture F2 inputs on the UI thread.");
        // The workflow is refreshed first so _CurrentThreeDFieldSize is current when the context
        // is built from it.
        _RefreshThreeDWorkflow();
        var context = _CreateNormalThreeDCompilationContext(_CurrentThreeDFieldSize, null);
        var laserType = LaserDeviceState.CurrentType;
        return PrepareNormalF2Async(groups, context, laserType);
    }

    /// <summary>
    ///     Prepares an F2 job from cloned inputs; oversized or unsupported inputs are not prepared.
    /// </summary>
    internal Task<PreparedNormalF2Job> PrepareNormalF2Async(IReadOnlyList<TELVIBEXPenGroup> groups,
        NormalThreeDCompilationContext context, LaserPhysicalType laserType)
    {
        // Layer output filtering runs before anything else; an empty result clears any earlier
        // preparation so a stale job cannot be taken later.
        groups = LayerOutputPolicy.FilterGroups(groups);
        if (groups == null || groups.Count == 0)
        {
            InvalidateNormalF2Preparation();
            return Task.FromResult<PreparedNormalF2Job>(null);
        }

        // The counts are longs so large totals cannot overflow; null groups or null track lists
        // add nothing, but null entries inside a track list still count as tracks.
        long pointCount = 0;
        long trackCount = 0;
        foreach (var group in groups)
        {
            trackCount += group?.Tracks?.Count ?? 0;
            if (group?.Tracks == null)
                continue;
            foreach (var track in group.Tracks)
                pointCount += track?.Points?.Count ?? 0;
        }
        // Example: 3 groups of 100 tracks with 1000 points each give 300 tracks and 300000 points,
        // which exceeds 200000, so nothing is prepared and the old preparation is cleared.
        if (pointCount > 200000 || trackCount > 200000)
        {
            InvalidateNormalF2Preparation();
            return Task.FromResult<PreparedNormalF2Job>(null);
        }

        try
        {
            // This first key build is a probe on the caller's inputs; its result is discarded and
            // only a NotSupportedException matters, which means no preparation.
            NormalThreeDPreparationKey.Create(groups, context, laserType);
        }
        catch (NotSupportedException)
        {
            InvalidateNormalF2Preparation();
            return Task.FromResult<PreparedNormalF2Job>(null);
        }

        // The groups and context are copied, and the real key is then built from those copies, so
        // the key describes exactly what gets compiled.
        groups = groups.Select(ClonePreparationGroup).ToArray();
        context = ClonePreparationContext(context);
        var key = NormalThreeDPreparationKey.Create(groups, context, laserType);
        _normalF2Preparation ??= new SingleUsePreparation<PreparedNormalF2Job>();
        // Start receives the key together with a factory that takes a cancellation token; the
        // compile runs against the copies, not the caller's objects.
        return _normalF2Preparation.Start(key, async token =>
        {
            // If the stream reports a notice more than once, the last value is the one stored in
            // the job.
            string notice = null;
            await using var stream = StartPreparedNormalThreeDStream(groups, context, laserType, token, null,
                value => notice = value, null, null, null, false, 200000);
            // The 200000 capture limit matches the point and track cap checked above.
            var prepared = await stream.CaptureAsync(200000, token).ConfigureAwait(false);
            return new PreparedNormalF2Job(prepared, notice);
        });
    }

    /// <summary>
    ///     Takes the prepared F2 job when it matches the given inputs and validates its binary.
    /// </summary>
    internal PreparedNormalF2Job TakeNormalF2Preparation(IReadOnlyList<TELVIBEXPenGroup> groups,
        NormalThreeDCompilationContext context, LaserPhysicalType laserType)
    {
        // The same layer filter as in preparation is applied so both keys are computed over the
        // same set of groups.
        groups = LayerOutputPolicy.FilterGroups(groups);
        if (groups == null || groups.Count == 0)
        {
            InvalidateNormalF2Preparation();
            return null;
        }
        // A preparation that is not ready yet is discarded rather than waited for, and the caller
        // gets null.
        if (_normalF2Preparation?.IsReady != true)
        {
            InvalidateNormalF2Preparation();
            return null;
        }

        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The key here is built from the caller's objects, while the stored key was built from
            // the copies made in PrepareNormalF2Async.
            var job = _normalF2Preparation.TakeCompleted(NormalThreeDPreparationKey.Create(groups, context, laserType));
            // The binary is validated before the job is returned; a throw from the take or from
            // validation clears the preparation, logs a prewarm miss, and returns null.
            job?.Binary.Validate();
            return job;
        }
        catch (Exception ex)
        {
            InvalidateNormalF2Preparation();
            HardwareRuntimeLog.Write("UI.CC3D.PrewarmMiss", ex.Message);
            return null;
        }
        finally
        {
            // The elapsed time is logged on every path that passed the readiness check, including
            // failures.
            MarkPipelineTimingLog.Write(null, "StageCompleted", "CC3D.F2.InputValidation", stopwatch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Copies every pen setting by assignment and deep-clones the tracks, keeping null groups and
    /// null track lists as null.
    /// </summary>
    private static TELVIBEXPenGroup ClonePreparationGroup(TELVIBEXPenGroup source)
    {
        if (source == null)
            return null;
        var clone = new TELVIBEXPenGroup
        {
            Label = source.Label,
            SourcePenNumber = source.SourcePenNumber,
            PowerPercent = source.PowerPercent,
            SpeedMmPerS = source.SpeedMmPerS,
            FrequencyHz = source.FrequencyHz,
            PulseWidthUs = source.PulseWidthUs,
            ContinuousWave = source.ContinuousWave,
            LaserOnLagUs = source.LaserOnLagUs,
            LaserOnDelayUs = source.LaserOnDelayUs,
            EndWaitUs = source.EndWaitUs,
            JumpSpeedMmPerS = source.JumpSpeedMmPerS,
            JumpBaseUs = source.JumpBaseUs,
            JumpDistanceFactor = source.JumpDistanceFactor,
            MinJumpDelayUs = source.MinJumpDelayUs,
            MaxJumpDelayUs = source.MaxJumpDelayUs,
            MaxJumpDistanceMm = source.MaxJumpDistanceMm,
            VectorPointMode = source.VectorPointMode,
            PulsesPerDot = source.PulsesPerDot,
            MarkStepMm = source.MarkStepMm,
            PointTimeMs = source.PointTimeMs,
            JitterEnabled = source.JitterEnabled,
            JitterDiameterMm = source.JitterDiameterMm,
            JitterSpacingMm = source.JitterSpacingMm
        };
        clone.Tracks = source.Tracks?.Select(track =>
        {
            // Null tracks stay null entries, so the copied list has the same length and order as
            // the source.
            if (track == null)
                return null;
            var trackClone = track.DeepClone();
            // A null Points list on the source stays null on the copy, whatever DeepClone produced
            // for it.
            if (track.Points == null)
                trackClone.Points = null;
            // The tiling object key is cleared on each copied track, so prepared copies carry no
            // link to a tiling object.
            trackClone.TilingObjectKey = null;
            return trackClone;
        }).ToList();
        return clone;
    }

    /// <summary>
    /// Dereferences c directly, so it expects a non-null context; only Profile is copied through a
    /// JSON round trip into a separate CalibrationProfile, and every other member is copied by
    /// plain assignment.
    /// </summary>
    internal static NormalThreeDCompilationContext ClonePreparationContext(NormalThreeDCompilationContext c)
    {
        return new NormalThreeDCompilationContext
        {
            FirstPulseSuppressionUs = c.FirstPulseSuppressionUs,
            FiberPrrContinuous = c.FiberPrrContinuous,
            FiberPrrPulseWidthUs = c.FiberPrrPulseWidthUs,
            FiberSignal = c.FiberSignal,
            FieldSizeMm = c.FieldSizeMm,
            CalibrationFieldSizeMm = c.CalibrationFieldSizeMm,
            CoordinateSpanMm = c.CoordinateSpanMm,
            Profile = c.Profile == null
                ? null
                : JsonSerializer.Deserialize<CalibrationProfile>(JsonSerializer.Serialize(c.Profile)),
            CalibrationReady = c.CalibrationReady,
            HeightFocusReady = c.HeightFocusReady,
            PlaneFocusReady = c.PlaneFocusReady,
            IsXyOnly = c.IsXyOnly,
            FixedFocusS = c.FixedFocusS,
            ProfileHash = c.ProfileHash,
            CorGrid = c.CorGrid,
            LensAffine = c.LensAffine,
            AreaCorrection = c.AreaCorrection,
            CorSelectionWarning = c.CorSelectionWarning
        };
    }
}
