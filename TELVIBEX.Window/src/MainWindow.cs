/*
 * Partial MainWindow code for two jobs: preparing layer-ordered output for normal 3D marking, and
 * driving the marking-function toolbar entry. PrepareOrderedLayerRuns splits pen groups by layer
 * I/O source, checks every I/O request and timeout, and clips each batch to the field. This
 * happens before any output starts. The compilation-context builders turn stored optical
 * calibration, or a bound lens package, into the context that supplies field sizes and lens
 * identity. On the UI side, CurrentMarkingWorkspace is worked out from several flags on every
 * read; RefreshMarkingFunctionEntry copies it into dependency properties, and
 * TryExitActiveMarkingFunction first stops running work, then closes the workspace and refreshes.
 * Attach and Detach must be paired so the LayoutChanged subscription and the ready flag stay in
 * step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Interaction.Editors.Toolkits.Laser;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Occt;
using WinPoint = System.Windows.Point;
using WinRect = System.Windows.Rect;
using TELVIBEX.Resources;
using TELVIBEX.Window;
using System.Windows.Controls;

namespace TELVIBEX.Window
{
    public partial class MainWindow : System.Windows.Window, IRotaryCc3dOutput, ITpmMarkingOutput, IReliefDynamicFocusOutput
    {
        #region Layer I/O

        /// <summary>
        /// Returns one run per layer I/O source, in partition order. Each run keeps only batches
        /// that yield clipped geometry or carry control tracks. It throws on cancellation, invalid
        /// layer settings, an invalid output write or a negative input timeout, so bad I/O data
        /// fails before anything is sent to hardware.
        /// </summary>
        private static List<PreparedLayerRun> PrepareOrderedLayerRuns(
            IReadOnlyList<TELVIBEXPenGroup> groups,
            NormalThreeDCompilationContext context,
            CancellationToken ct)
        {
            // Without layer I/O, every group goes into a single run with a null Source, so the
            // null-conditional checks below skip the layer-level settings entirely.
            IReadOnlyList<LayerIoRun> layerRuns = RotaryCc3dOutputHost.HasLayerIo(groups)
                ? LayerIoPlan.Partition(groups, ct)
                : new[] { new LayerIoRun(null, groups) };

            var runs = new List<PreparedLayerRun>();
            foreach (var layerRun in layerRuns)
            {
                ct.ThrowIfCancellationRequested();
                var settings = layerRun.Source?.Settings;
                settings?.Validate();
                if (settings?.HasOutput == true)
                {
                    // The layer-level output write is validated here, up front, so an invalid mask
                    // or value fails at preparation time rather than partway through a job.
                    CC3DHardwareExecutor.ValidateOutputWrite(LayerOutputRequest(settings));
                }

                var schedule = ObjectEngravingSchedule.Capture(layerRun.Groups, ct);
                var batches = new List<PreparedLayerBatch>();
                foreach (var batch in schedule.Batches)
                {
                    ct.ThrowIfCancellationRequested();
                    // Only repeat 0 is expanded, for validation and clipping; the repeat count
                    // itself is carried forward as the batch's SubmissionCount.
                    var batchGroups = batch.CreateGroupsForRepeat(0, ct);
                    var tracks = batchGroups.SelectMany(g => g.Tracks);
                    foreach (var track in tracks.Where(t => t.IsOutputWrite))
                    {
                        CC3DHardwareExecutor.ValidateOutputWrite(OutputRequest(track));
                    }
                    // The ArgumentOutOfRangeException names the groups parameter because the bad
                    // timeout comes from a track inside those groups.
                    if (tracks.Any(t => t.IsInputWait && t.InputTimeoutMs < 0))
                    {
                        throw new ArgumentOutOfRangeException(
                            nameof(groups),
                            "Input timeout cannot be negative.");
                    }

                    // A batch without geometry is kept once if it has control tracks, so its I/O
                    // still runs; otherwise it is dropped.
                    if (!batch.HasGeometry)
                    {
                        if (batch.HasControls)
                        {
                            batches.Add(new PreparedLayerBatch(batch, 1, false));
                        }
                        continue;
                    }

                    // Host I/O tracks are removed and 2.5D heights applied before clipping to the
                    // field, with a 1e-6 mm tolerance.
                    var clip = CC3DFieldClipper.Clip(
                        ApplyObject25DHeightForNormalOutput(WithoutHostIo(batchGroups)),
                        context.FieldSizeMm,
                        1e-6,
                        ct);
                    // Input and output tracks are taken from the unclipped tracks, because
                    // WithoutHostIo removed them; delay-only tracks are counted only if they
                    // survive clipping.
                    var hasControls =
                        tracks.Any(t => t.IsInputWait || t.IsOutputWrite) ||
                        clip.Groups
                            .SelectMany(g => g.Tracks)
                            .Any(t => t.IsDelayOnly || t.IsInputWait || t.IsOutputWrite);
                    // Example: a batch whose geometry is clipped away entirely but which has an
                    // input wait is kept with count 1 and no geometry, so the wait happens once
                    // instead of SubmissionCount times.
                    if (!clip.IsEmpty || hasControls)
                    {
                        batches.Add(new PreparedLayerBatch(
                            batch,
                            clip.IsEmpty ? 1 : batch.SubmissionCount,
                            !clip.IsEmpty));
                    }
                }

                // A layer whose batches were all dropped is still kept when its settings are
                // enabled, so its layer I/O can run; a null-source run with no batches is dropped.
                if (batches.Count != 0 || settings?.IsEnabled == true)
                {
                    runs.Add(new PreparedLayerRun(layerRun.Source, batches));
                }
            }
            return runs;
        }

        /// <summary>
        /// Logging failures are traced and swallowed so a broken log sink cannot abort a marking
        /// run; a null record delegate is ignored.
        /// </summary>
        private static void RecordLayerEvent(
            Action<ProductionLogRecord> record,
            ProductionLogRecord value)
        {
            try
            {
                record?.Invoke(value);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("Layer production log: " + ex);
            }
        }

        /// <summary>
        /// Pairs the observed input states with the layer's configured mask, mode and timeout;
        /// source.Settings must not be null.
        /// </summary>
        private static ProductionLogRecord LayerInputRecord(
            LayerIoSource source,
            ushort inputs)
        {
            return new ProductionLogRecord(ProductionLogEvent.LayerInput, DateTimeOffset.Now)
            {
                LayerNumber = source.LayerNumber,
                LayerName = source.LayerName,
                InputMask = source.Settings.InputMask,
                InputStates = inputs,
                InputMode = source.Settings.InputMode.ToString(),
                InputTimeoutMilliseconds = source.Settings.InputTimeoutMilliseconds
            };
        }

        /// <summary>
        /// The one OutputValue serves both masked and whole-port writes. Pulse follows
        /// ClearOutputAutomatically, with OutputDelayMilliseconds as the pulse width, and
        /// ClearToZero is always set.
        /// </summary>
        private static CC3DOutputWriteRequest LayerOutputRequest(LayerIoSettings settings)
        {
            return new CC3DOutputWriteRequest
            {
                Mask = settings.OutputMask,
                MaskedValue = settings.OutputValue,
                WholePort = settings.OutputWholePort,
                WholeValue = settings.OutputValue,
                Pulse = settings.ClearOutputAutomatically,
                ClearToZero = true,
                PulseWidthMilliseconds = settings.OutputDelayMilliseconds
            };
        }

        /// <summary>
        /// OutputStates reports only bits whose state is known. Example: requested 0b1011 with
        /// knownMask 0b0011 logs 0b0011.
        /// </summary>
        private static ProductionLogRecord LayerOutputRecord(
            LayerIoSource source,
            ushort knownMask,
            ushort requested,
            bool clearCompleted,
            string message = null)
        {
            return new ProductionLogRecord(ProductionLogEvent.LayerOutput, DateTimeOffset.Now)
            {
                LayerNumber = source.LayerNumber,
                LayerName = source.LayerName,
                OutputTrigger = source.Settings.OutputTrigger.ToString(),
                ClearOutputAutomatically = source.Settings.ClearOutputAutomatically,
                OutputDelayMilliseconds = source.Settings.OutputDelayMilliseconds,
                OutputStates = (ushort)(requested & knownMask),
                OutputKnownMask = knownMask,
                OutputClearCompleted = clearCompleted,
                Message = message
            };
        }

        #endregion

        #region Marking Function Entry

        public bool IsLayerToolbarVisible
        {
            get => (bool)GetValue(IsLayerToolbarVisibleProperty);
            set => SetValue(IsLayerToolbarVisibleProperty, value);
        }

        internal void RestoreLayerToolbarVisibility()
        {
            // Defaults to visible when no AppContext exists or nothing was saved.
            IsLayerToolbarVisible = AppContext.Current
                ?.LoadLocalSettings<LayerToolbarSettings>(LayerToolbarSettingsKey)?.IsVisible ?? true;
        }

        /// <summary>
        /// The toggle takes effect in memory even when AppContext.Current is null; only the save is
        /// skipped.
        /// </summary>
        public void ToggleLayerToolbar()
        {
            IsLayerToolbarVisible = !IsLayerToolbarVisible;
            var core = AppContext.Current;
            core?.SaveLocalSettings(
                LayerToolbarSettingsKey,
                new LayerToolbarSettings { IsVisible = IsLayerToolbarVisible });
        }

        /// <summary>
        /// Checked only when the output field is smaller than the calibration field. Example: a 100
        /// mm field within 150 mm calibration gives a limit of ±50.000001 mm, so (50.2, 0) throws.
        /// When field &gt;= calibration, the method returns before any check, even for NaN.
        /// </summary>
        private static void ValidateLensPresetSourcePoint(
            NormalThreeDCompilationContext context,
            Pnt point)
        {
            if (context.FieldSizeMm >= context.CalibrationFieldSizeMm)
            {
                return;
            }

            var halfExtent = context.FieldSizeMm / 2.0 + 1e-6;
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) ||
                Math.Abs(point.X) > halfExtent || Math.Abs(point.Y) > halfExtent)
            {
                throw new InvalidOperationException(
                    $"The source point ({point.X:0.######}, {point.Y:0.######}) mm is outside the selected {context.FieldSizeMm} mm lens preset.");
            }
        }

        /// <summary>
        /// Settings come from the override, else stored local settings, else defaults. When a lens
        /// preset is active, the requested field must equal the preset's processing field. The lens
        /// package is then inspected before the build, and its identity is compared against the
        /// built context afterwards, to catch files that changed in between.
        /// </summary>
        private NormalThreeDCompilationContext _CreateNormalThreeDCompilationContext(
            double processingFieldMm,
            ConfigParametersSettings settingsOverride = null)
        {
            var settings = ConfigParametersSettingsExtensions.ResolveRuntimeSettings(
                settingsOverride ?? AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>(
                    "ConfigParametersSettings") ?? new ConfigParametersSettings());
            var scene = settings.GetOpticalCalibration();
            if (scene.ActiveOpticalBinding is not null || scene.ActiveLensPresetFieldMm != 0)
            {
                if (processingFieldMm != scene.ProcessingFieldSizeMm)
                {
                    throw new InvalidOperationException(
                        $"The requested {processingFieldMm} mm output field no longer matches the selected {scene.ProcessingFieldSizeMm} mm lens preset.");
                }
            }
            // The calibration field may differ from processingFieldMm; the copy at the end handles
            // that case.
            var calibrationFieldMm = scene.ResolvePresetCalibrationField(processingFieldMm);
            // Because a mismatch above has already thrown, this is true exactly when a preset is
            // active.
            var exactPresetOutput = (scene.ActiveOpticalBinding is not null ||
                scene.ActiveLensPresetFieldMm != 0) &&
                scene.ProcessingFieldSizeMm == processingFieldMm;
            if (exactPresetOutput)
            {
                scene.ValidateLensPresetSource(
                    Mm3dLensPackageService.Inspect(
                        scene.GetThreeDLensFilePath(calibrationFieldMm),
                        false));
            }
            var context = _CreateNormalThreeDCalibrationContext(
                calibrationFieldMm,
                settings);
            if (exactPresetOutput)
            {
                // The optical binding's lens hash takes priority over the preset's stored source
                // hash.
                var sourceBound = scene.ActiveOpticalBinding?.LensSha256 ??
                    scene.ActiveLensPresetSourceSha256;
                // A missing LensAffine counts as a mismatch. Hashes are compared
                // case-insensitively.
                if (context.LensAffine is null ||
                    !string.Equals(
                        context.LensAffine.SourceSha256,
                        sourceBound,
                        StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(
                        context.ProfileHash,
                        scene.LensPresetOutputIdentity,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The selected lens preset's source changed while preparing " +
                        "the output. Select the preset again.");
                }
            }

            if (processingFieldMm == calibrationFieldMm)
            {
                return context;
            }

            // The copy keeps the calibration data but sets FieldSizeMm to the processing field;
            // this is the smaller-field case that ValidateLensPresetSourcePoint checks. Properties
            // are copied one by one, so any property not listed here is not carried over.
            return new NormalThreeDCompilationContext
            {
                FirstPulseSuppressionUs = context.FirstPulseSuppressionUs,
                FiberPrrContinuous = context.FiberPrrContinuous,
                FiberPrrPulseWidthUs = context.FiberPrrPulseWidthUs,
                FiberSignal = context.FiberSignal,
                FieldSizeMm = processingFieldMm,
                CalibrationFieldSizeMm = calibrationFieldMm,
                Profile = context.Profile,
                CalibrationReady = context.CalibrationReady,
                HeightFocusReady = context.HeightFocusReady,
                PlaneFocusReady = context.PlaneFocusReady,
                IsXyOnly = context.IsXyOnly,
                FixedFocusS = context.FixedFocusS,
                ProfileHash = context.ProfileHash,
                CorGrid = context.CorGrid,
                LensAffine = context.LensAffine,
                AreaCorrection = context.AreaCorrection,
                CoordinateSpanMm = context.CoordinateSpanMm,
                CorSelectionWarning = context.CorSelectionWarning
            };
        }

        /// <summary>
        /// Builds a context straight from a bound lens package instead of stored calibration. The
        /// field and calibration field are both physicalFieldMm, CalibrationReady is false, and
        /// focus readiness comes from what the package contains.
        /// </summary>
        private NormalThreeDCompilationContext CreateExactOpticalContext(
            CalibrationSet scene,
            OpticalLensBindingSnapshot binding,
            double physicalFieldMm,
            double firstPulseSuppressionUs,
            bool fiberPrrContinuous = false,
            double? fiberPrrPulseWidthUs = null,
            CC3DFiberSignalSettings fiberSignal = null)
        {
            _ = scene.ProcessingFieldSizeMm;
            // Exact double comparison: any difference from the snapshot's field throws.
            if (physicalFieldMm != binding.PhysicalFieldMm)
            {
                throw new InvalidDataException(
                    "The requested physical field differs from the selected optical snapshot.");
            }
            // The package must pass RequireProductionUse before anything is logged or built from
            // it.
            var package = binding.InspectPackage();
            package.RequireProductionUse();
            // Logs the lens, grid and binding identities before building, so an output can be
            // traced to the exact files used.
            HardwareRuntimeLog.Write("UI.CC3D.ExactCalibrationBinding", null,
                new Dictionary<string, object>
                {
                    ["presetId"] = scene.ActiveLensPresetId,
                    ["serialNumber"] = scene.ActiveLensPresetSerialNumber,
                    ["opticalScene"] = scene.Scene.ToString(),
                    ["correctionEnabled"] = scene.UseCorrectionFile,
                    ["lensPath"] = package.LensPath,
                    ["lensSha256"] = package.Lens.SourceSha256,
                    ["finalCorPath"] = package.GridPath,
                    ["finalCorSha256"] = package.Grid.SourceSha256,
                    ["sourceGridSha256"] = package.SourceGrid.SourceSha256,
                    ["coordinateSpanMm"] = package.Lens.CoordinateSpanMm,
                    ["physicalFieldMm"] = physicalFieldMm,
                    ["processingFieldMm"] = scene.ProcessingFieldSizeMm,
                    ["opticalBindingIdentity"] = binding.SourceIdentity
                });
            // The profile holds only field sizes and name; focus parameters are added only when
            // the package has a focus mapping.
            var profile = CreateUnmeasuredExactProfile(package.PhysicalFieldSizeMm);
            profile.ProfileName = package.LensName;
            if (package.HasFocusMapping)
            {
                profile.FocusParams = Mm3dLensPackageService.BuildFocusParams(package);
            }

            // PlaneFocusReady is true if any one of four plane sources exists: a grid with Z, a
            // verified zero plane, a stored lens plane, or a fixed focus value.
            return new NormalThreeDCompilationContext
            {
                FirstPulseSuppressionUs = firstPulseSuppressionUs,
                FiberPrrContinuous = fiberPrrContinuous,
                FiberPrrPulseWidthUs = fiberPrrPulseWidthUs,
                FiberSignal = fiberSignal,
                FieldSizeMm = physicalFieldMm,
                CalibrationFieldSizeMm = physicalFieldMm,
                Profile = profile,
                CalibrationReady = false,
                HeightFocusReady = package.HasFocusMapping,
                PlaneFocusReady = package.Grid.HasZ ||
                    package.HasVerifiedZeroPlaneFocus ||
                    package.Lens.HasStoredPlane ||
                    package.Lens.FixedFocusS.HasValue,
                FixedFocusS = package.Lens.FixedFocusS,
                IsXyOnly = package.Lens.IsXyOnly,
                ProfileHash = binding.SourceIdentity,
                CorGrid = package.Grid,
                LensAffine = Mm3dLensAffineTransform.FromBoundLens(
                    package.Lens,
                    binding.LensSha256,
                    physicalFieldMm),
                AreaCorrection = scene.CreateRuntimeAreaCorrection(physicalFieldMm),
                CoordinateSpanMm = package.Lens.CoordinateSpanMm
            };
        }

        /// <summary>
        /// Throws for a field Mm3dFieldSize rejects. FieldSizeMm gets LegacyIntegerOrZero of the
        /// value, while ExactFieldSizeMm and LensParams keep it unchanged.
        /// </summary>
        private static CalibrationProfile CreateUnmeasuredExactProfile(double physicalFieldMm)
        {
            if (!Mm3dFieldSize.IsValid(physicalFieldMm))
            {
                throw new ArgumentOutOfRangeException(nameof(physicalFieldMm));
            }
            return new CalibrationProfile
            {
                FieldSizeMm = Mm3dFieldSize.LegacyIntegerOrZero(physicalFieldMm),
                ExactFieldSizeMm = physicalFieldMm,
                LensParams = new LensCorrectionParams
                {
                    FieldSize = physicalFieldMm
                }
            };
        }

        /// <summary>空标记工具条按钮的当前名称。</summary>
        public string MarkingFunctionButtonText
        {
            get => (string)GetValue(MarkingFunctionButtonTextProperty);
            // Written from RefreshMarkingFunctionEntry.
            private set => SetValue(MarkingFunctionButtonTextProperty, value);
        }

        /// <summary>标记工具条是否应显示返回。</summary>
        public bool HasActiveMarkingFunction
        {
            get => (bool)GetValue(HasActiveMarkingFunctionProperty);
            private set => SetValue(HasActiveMarkingFunctionProperty, value);
        }

        /// <summary>当前唯一活动标记工作区；空值表示工具条显示“标记功能”入口。</summary>
        internal MarkingWorkspaceMode CurrentMarkingWorkspace
        {
            // Recomputed on every read, in fixed priority; the first match wins. For example, a
            // multi-file mark running while in 3D mode reports MultiFile. MultiHead also matches
            // when the stored layout is enabled, which reads the store each time.
            get
            {
                if (AppCommands.IsMultiFileMarkActive)
                    return MarkingWorkspaceMode.MultiFile;
                if (IsExtensionAxis25DActive)
                    return MarkingWorkspaceMode.Relief;
                if (IsRotaryAxisWindowActive)
                    return MarkingWorkspaceMode.Rotary;
                if (TiledMarkingViewportState.IsFor(
                        TELVIBEX.Interaction.InteractiveContext.Current?.Document) ||
                    (_TilingPanel is not null &&
                     ReferenceEquals(_TilingPanelDocument,
                         TELVIBEX.Interaction.InteractiveContext.Current?.Document)))
                    return MarkingWorkspaceMode.Tiling;
                if (IsMultiHeadWorkspaceActive ||
                    MultiHeadLayoutStore.Load().Enabled)
                    return MarkingWorkspaceMode.MultiHead;
                if (IsIn3DMode)
                    return MarkingWorkspaceMode.ThreeD;
                return MarkingWorkspaceMode.None;
            }
        }

        /// <summary>
        /// The crystal flag matters only for Relief; each key is passed to Tr.T by the caller.
        /// </summary>
        internal static string MarkingWorkspaceExitKey(
            MarkingWorkspaceMode mode,
            bool crystal = false)
        {
            return mode switch
            {
                MarkingWorkspaceMode.Tiling => "MW_ExitTiling",
                MarkingWorkspaceMode.Relief => crystal
                    ? "MW_ExitCrystal"
                    : "MW_Exit25D",
                MarkingWorkspaceMode.Rotary => "MW_ExitRotaryAxis",
                MarkingWorkspaceMode.MultiHead => "MW_ExitMultiHead",
                MarkingWorkspaceMode.MultiFile => "MW_ExitMultiFile",
                MarkingWorkspaceMode.ThreeD => "MW_ExitThreeD",
                _ => "MW_MarkingFunctions"
            };
        }

        internal event EventHandler MarkingWorkspaceStateChanged;

        /// <summary>标记工作区状态变化时刷新入口与返回按钮。</summary>
        private static void OnMarkingWorkspaceStateChanged(
            DependencyObject source,
            DependencyPropertyChangedEventArgs args)
        {
            // The entry is refreshed before the event is raised, so handlers see the updated
            // button state.
            var window = (MainWindow)source;
            window.RefreshMarkingFunctionEntry();
            window.MarkingWorkspaceStateChanged?.Invoke(
                window,
                System.EventArgs.Empty);
        }

        /// <summary>处理事件。</summary>
        private void AttachMarkingFunctionEntry(
            object sender,
            RoutedEventArgs args)
        {
            // The ready flag is set first so the refresh below is not skipped. Removing the
            // handler before adding it keeps repeated attaches from subscribing twice.
            _markingFunctionEntryReady = true;
            MultiHeadLayoutStore.LayoutChanged -=
                RefreshMarkingFunctionEntry;
            MultiHeadLayoutStore.LayoutChanged +=
                RefreshMarkingFunctionEntry;
            RefreshMarkingFunctionEntry();
        }

        /// <summary>处理事件。</summary>
        private void DetachMarkingFunctionEntry(
            object sender,
            RoutedEventArgs args)
        {
            // Clearing the flag makes later refreshes, including queued ones, return early.
            _markingFunctionEntryReady = false;
            ClearNormalThreeDMarkingRangeOwner();
            MultiHeadLayoutStore.LayoutChanged -=
                RefreshMarkingFunctionEntry;
        }

        /// <summary>刷新当前状态。</summary>
        private void RefreshMarkingFunctionEntry()
        {
            if (!_markingFunctionEntryReady)
            {
                return;
            }
            // Calls from other threads are re-queued asynchronously on the dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((System.Action)RefreshMarkingFunctionEntry);
                return;
            }

            var mode = CurrentMarkingWorkspace;
            // The range is re-applied on every refresh, not only when the mode changes.
            ApplyNormalThreeDMarkingRange(
                TELVIBEX.Interaction.InteractiveContext.Current
                    ?.WorkspaceController,
                mode);
            // Feedback is cleared on a mode change only when no laser operation is held or busy,
            // so messages from a running job survive; the new mode is recorded either way.
            if (_feedbackWorkspaceMode != mode)
            {
                if (!LaserOperationLaunchGate.IsHeld &&
                    !MainWindowProcessingParameterBar.IsUiLaserOperationBusy)
                {
                    MarkingOperationFeedback.Clear();
                }
                _feedbackWorkspaceMode = mode;
            }
            if (mode is MarkingWorkspaceMode.Rotary or
                MarkingWorkspaceMode.MultiHead or
                MarkingWorkspaceMode.MultiFile)
            {
                _tilingWorkspaceRequested = false;
            }
            // HasActiveMarkingFunction and the button text below follow from the same mode read.
            HasActiveMarkingFunction = mode != MarkingWorkspaceMode.None;
            MarkingFunctionButtonText = Tr.T(
                MarkingWorkspaceExitKey(mode, IsCrystalWorkspaceActive));
        }

        /// <summary>尝试退出当前冲突操作。</summary>
        internal bool TryExitActiveMarkingFunction()
        {
            // Returns true when no workspace remains. If running work was asked to stop, it
            // returns false, so the user must exit again once the work ends. It also refuses while
            // the launch gate is held. Each close step that fails returns false before the view is
            // changed.
            var mode = CurrentMarkingWorkspace;
            if (mode == MarkingWorkspaceMode.None)
            {
                return true;
            }
            if (RequestActiveMarkingStop(mode))
            {
                return false;
            }
            if (LaserOperationLaunchGate.IsHeld)
            {
                Core.Messages.Warning(
                    Tr.T("MF_StopBeforeExit"),
                    target: null);
                return false;
            }

            switch (mode)
            {
                case MarkingWorkspaceMode.Relief:
                    // Closing may not succeed, so the flag is checked again.
                    CloseExtensionAxis();
                    if (IsExtensionAxis25DActive)
                    {
                        return false;
                    }
                    break;
                case MarkingWorkspaceMode.Rotary:
                    AppCommands.CloseActiveRotaryAxisPanel();
                    if (IsRotaryAxisWindowActive)
                    {
                        return false;
                    }
                    break;
                case MarkingWorkspaceMode.Tiling:
                    // A panel docked as the machining settings is closed by hiding those settings;
                    // otherwise it is closed directly and its cleanup runs.
                    if (_TilingPanel is not null)
                    {
                        if (ReferenceEquals(
                            Docking?.MachiningSettingsContent,
                            _TilingPanel.DockedContent))
                        {
                            if (Docking?.TryHideMachiningSettings() != true)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            if (!_TilingPanel.TryCloseDocked())
                            {
                                return false;
                            }
                            _TilingPanelCleanup?.Invoke();
                        }
                    }
                    // Tiling state is cleared even when no panel exists, since viewport state
                    // alone can select Tiling.
                    _tilingWorkspaceRequested = false;
                    TiledMarkingViewportState.Clear();
                    break;
                case MarkingWorkspaceMode.MultiFile:
                    if (Docking?.TryHideMachiningSettings() != true)
                    {
                        return false;
                    }
                    break;
                case MarkingWorkspaceMode.MultiHead:
                    if (IsMultiHeadWorkspaceActive)
                    {
                        if (Docking?.TryHideMachiningSettings() != true)
                        {
                            return false;
                        }
                    }
                    // The stored Enabled flag must be saved as false; otherwise
                    // CurrentMarkingWorkspace would keep reporting MultiHead from the store.
                    var settings = MultiHeadLayoutStore.Load();
                    settings.Enabled = false;
                    MultiHeadLayoutStore.Save(settings);
                    break;
            }

            _tilingWorkspaceRequested = false;
            // Leaving ThreeD uses the user-facing 2D switch; other modes use Ensure2DView.
            if (mode == MarkingWorkspaceMode.ThreeD)
            {
                ViewportCommands.Ensure2DViewForUser();
            }
            else
            {
                ViewportCommands.Ensure2DView();
            }
            _Update3DModeVisibility();
            Docking?.RefreshProcessingBarMode();
            RefreshMarkingFunctionEntry();
            // Recomputed; a lower-priority workspace may still be active. For example, exiting
            // Relief while IsIn3DMode is set leaves ThreeD, and this returns false.
            return CurrentMarkingWorkspace == MarkingWorkspaceMode.None;
        }
        /// <summary>
        /// Returns true when a stop was requested, telling the caller not to continue exiting. For
        /// Relief the answer from TryStopReliefForModeExit is final.
        /// </summary>
        private bool RequestActiveMarkingStop(MarkingWorkspaceMode mode)
        {
            if (mode == MarkingWorkspaceMode.MultiFile &&
                AppCommands.ActiveMultiFileMarkPanel?
                    .HasActiveOperation == true)
            {
                AppCommands.TryHandleMultiFileMarkKey(Key.Escape);
                return true;
            }
            if (mode == MarkingWorkspaceMode.MultiHead && IsMultiHeadWorkspaceBusy)
            {
                MainWindowProcessingParameterBar.TryStopLoadedMarkFromEscape();
                _NormalThreeDHardwareRun.TryStopPreview(false);
                _NormalThreeDHardwareRun.TryStopMark();
                // Marks the docked editor busy while the stop requests take effect.
                _multiHeadEditor?.SetDockedBusy(true);
                return true;
            }
            if (mode == MarkingWorkspaceMode.Tiling &&
                _TilingPanel?.HasActiveOperation == true)
            {
                _TilingPanel.TryCloseDocked();
                return true;
            }
            if (mode == MarkingWorkspaceMode.Relief)
            {
                return Docking?.TryStopReliefForModeExit() == true;
            }
            if (mode == MarkingWorkspaceMode.Rotary &&
                AppCommands.ActiveRotaryWorkflow is { } rotaryWorkflow &&
                rotaryWorkflow.IsBusy)
            {
                rotaryWorkflow.Stop();
                return true;
            }
            if (mode is MarkingWorkspaceMode.Tiling or
                MarkingWorkspaceMode.Relief or
                MarkingWorkspaceMode.MultiHead)
            {
                // The non-short-circuit | runs every stop attempt even after one succeeds, so no
                // preview or mark is left running.
                return MainWindowProcessingParameterBar.TryStopLoadedMarkFromEscape() |
                    TryStopTiledDirectRun(preview: true) |
                    TryStopTiledDirectRun(preview: false) |
                    _NormalThreeDHardwareRun.TryStopPreview(false) |
                    _NormalThreeDHardwareRun.TryStopMark();
            }
            return false;
        }

        /// <summary>处理事件。</summary>
        internal void OpenXYFromMarkingRail()
        {
            // Reuses the click handler with a new, empty RoutedEventArgs.
            MechanicalXYControlButton_Click(this, new System.Windows.RoutedEventArgs());
        }

        /// <summary>处理事件。</summary>
        internal void OpenRotaryFromMarkingRail()
        {
            // It refuses while the launch gate is held, then requires the TrainingMotion
            // permission with this window as owner, before the dialog opens.
            if (LaserOperationLaunchGate.IsHeld)
            {
                Core.Messages.Warning(
                    TilingText.T("Busy"));
                return;
            }
            if (!UserSession.EnsurePermission(
                    UserPermission.TrainingMotion,
                    this))
            {
                return;
            }
            ShowRotaryAxisFunctionDialog(this);
        }

        #endregion

    }
}
