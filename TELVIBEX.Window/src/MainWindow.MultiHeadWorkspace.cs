/*
 * Builds multi-head CC3D marking sessions from connected boards and a saved layout, compiles
 * per-head protocol traces, and hosts the docked multi-head layout editor inside the main window.
 * ShowMultiHeadWorkspace creates the editor once, docks it and starts observation. A 350 ms
 * dispatcher timer then keeps busy state, board connectivity, the viewport preview and the zoom
 * fit in step. Store change events and a JSON signature baseline detect layouts saved from outside
 * the editor and offer a reload. The file also folds per-track 2.5D heights into point Z values
 * and runs one ordered normal 3D processing round.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    public partial class MainWindow : System.Windows.Window, IRotaryCc3dOutput, ITpmMarkingOutput, IReliefDynamicFocusOutput
    {
        /// <summary>
        /// Each board is checked for service type, connection, serial number, a saved profile, lens
        /// field size against the layout and production calibration, and yields one Head; the first
        /// failure throws with a localized message. The session receives the object returned by
        /// layout.DeepClone(), which is the same object the enabled-head checks read.
        /// </summary>
        internal Cc3dMultiHeadSession CreateMultiHeadCc3dSession(
            IReadOnlyList<LaserBoardConnection> boards,
            MultiHeadLayout layout,
            IReadOnlyDictionary<string, ConfigParametersSettings> configurations)
        {
            // Multi-head output is refused while tiled output is active.
            if (IsTiledOutputActive) throw new InvalidOperationException(AxisSettingsText.T("MultiHeadStaticOnly"));
            // Fewer than two boards is reported with the same layout/target mismatch message as
            // the set checks below.
            if (boards == null || boards.Count < 2 || layout == null) throw new InvalidOperationException(Tr.T("MultiHead_Error_LayoutTargetMismatch"));
            var immutableLayout = layout.DeepClone();
            // Example: heads A and B enabled and C disabled, with boards A and B, passes; boards A
            // and A fail the distinct check, and two boards on one device path fail the last
            // check.
            string[] enabled = immutableLayout.Heads.Where(h => h.Enabled).Select(h => h.StableBoardId).ToArray();
            // Four conditions must all hold: equal counts, no case-insensitive duplicate enabled
            // IDs, the same ID set as the boards' StableId values, and distinct device paths.
            if (enabled.Length != boards.Count || enabled.Distinct(StringComparer.OrdinalIgnoreCase).Count() != boards.Count
                || !new HashSet<string>(enabled, StringComparer.OrdinalIgnoreCase).SetEquals(boards.Select(b => b.StableId))
                || boards.Select(b => b.DevicePath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != boards.Count)
                throw new InvalidOperationException(Tr.T("MultiHead_Error_LayoutTargetMismatch"));
            var heads = new List<Cc3dMultiHeadSession.Head>();
            foreach (var board in boards)
            {
                // Only a SOLROVIA hardware service that is connected and not in dump-only mode is
                // accepted.
                if (!(board.Service is SOLROVIALaserHardwareService) || board.Service.DumpOnly || !board.IsConnected)
                    throw new InvalidOperationException(board.DisplayName + ": " + Tr.T("MultiBoard_Error_Offline"));
                if (string.IsNullOrWhiteSpace(board.SerialNumber))
                    throw new InvalidOperationException(AxisSettingsText.F("MultiHeadReadSerial", board.DisplayName));
                // Profiles are looked up by the board's StableId, so every board needs an entry
                // saved under that ID.
                if (!configurations.TryGetValue(board.StableId, out var config))
                    throw new InvalidOperationException(AxisSettingsText.F("MultiHeadSaveBoardProfile", board.DisplayName));
                // The return value is not used here; if the call throws, session creation stops
                // before the field checks.
                config.GetOpticalCalibration();
                var fieldMm = ResolveMultiHeadFieldMm(config);
                // The lens field is square, so width and height are each compared with it;
                // example: a 110 mm field with a 120 × 100 mm layout fails on width.
                if (immutableLayout.FieldWidthMm > fieldMm || immutableLayout.FieldHeightMm > fieldMm)
                    throw new InvalidOperationException(AxisSettingsText.F("MultiHeadFieldExceedsLens", board.DisplayName));
                // Each head gets a compilation context from its own profile, so heads can carry
                // different lenses and calibrations.
                var context = _CreateNormalThreeDCompilationContext(fieldMm, config);
                // A head without production-ready calibration aborts the whole session before it
                // is added.
                ValidateNormalThreeDProductionCalibration(
                    fieldMm, context.CorGrid, context.PlaneFocusReady, context.IsXyOnly, context.FixedFocusS);
                // The Pointer part carries the red-light offsets, scales, speed and built-in mode
                // from the board's profile.
                heads.Add(new Cc3dMultiHeadSession.Head(
                    board,
                    board.StableId,
                    board.SerialNumber,
                    ResolveMultiHeadLaserType(config),
                    context,
                    config.ToPortMonitorConfig(),
                    new Cc3dMultiHeadSession.Pointer(
                        config.RedLightOffsetXMm,
                        config.RedLightOffsetYMm,
                        config.RedLightScaleX,
                        config.RedLightScaleY,
                        config.RedLightSpeedMmPerSec,
                        config.BuiltinRedLightMode)));
            }
            return new Cc3dMultiHeadSession(this, immutableLayout, heads);
        }

        /// <summary>
        /// Rejects NaN, infinite, zero and negative field sizes, so callers always get a positive
        /// finite millimetre value.
        /// </summary>
        private static double ResolveMultiHeadFieldMm(ConfigParametersSettings config)
        {
            var field = config.GetOpticalCalibration().ProcessingFieldSizeMm;
            if (double.IsNaN(field) || double.IsInfinity(field) || field <= 0d) throw new InvalidOperationException(AxisSettingsText.T("MultiHeadInvalidField"));
            return field;
        }

        /// <summary>
        /// CO2, YAG and UV map one to one; every other device type is treated as fiber, and only
        /// the IPG_YLPM and JPT fiber models count as MOPA.
        /// </summary>
        internal static LaserPhysicalType ResolveMultiHeadLaserType(ConfigParametersSettings config)
        {
            switch (config.LaserType)
            {
                case LaserDeviceType.CO2: return LaserPhysicalType.CO2;
                case LaserDeviceType.YAG: return LaserPhysicalType.YAG;
                case LaserDeviceType.UV: return LaserPhysicalType.UV;
                default: return config.FiberModel == FiberLaserModel.IPG_YLPM || config.FiberModel == FiberLaserModel.JPT ? LaserPhysicalType.FiberMopa : LaserPhysicalType.FiberNormal;
            }
        }

        /// <summary>
        /// Compiles one head without a board, in Mark mode, with the default record budget of
        /// 500000 and no cancellation.
        /// </summary>
        internal CC3DProtocolTraceDocument CompileMultiHeadCc3dOffline(
            ConfigParametersSettings config, IReadOnlyList<TELVIBEXPenGroup> groups)
        {
            var context = _CreateNormalThreeDCompilationContext(ResolveMultiHeadFieldMm(config), config);
            return CompileMultiHeadCc3dHead(
                groups, context, ResolveMultiHeadLaserType(config), CC3DExecutionMode.Mark);
        }

        /// <summary>
        /// Wraps _TryCompileNormalThreeDProtocol with fixed multi-head options: red light included,
        /// protocol retained, not repeatable, no dynamic focus and no focus-height resolver. A
        /// false result becomes an InvalidOperationException, so the returned trace is never the
        /// unfilled out value.
        /// </summary>
        private CC3DProtocolTraceDocument CompileMultiHeadCc3dHead(
            IReadOnlyList<TELVIBEXPenGroup> groups,
            NormalThreeDCompilationContext context,
            LaserPhysicalType laserType,
            CC3DExecutionMode mode,
            int recordBudget = 500000,
            CancellationToken cancellationToken = default)
        {
            // Only Simulation uses wall-clock timing; only Mark allows layer optimization and
            // records compiler attribution.
            var useWallClockTiming = mode == CC3DExecutionMode.Simulation;
            if (!_TryCompileNormalThreeDProtocol(
                    out var trace,
                    out _,
                    useWallClockTiming,
                    groups,
                    context,
                    focusHeightResolver: null,
                    canOptimizeLayer: mode == CC3DExecutionMode.Mark,
                    includeRedLight: true,
                    laserType: (LaserPhysicalType?)laserType,
                    retainProtocol: true,
                    repeatable: false,
                    noFieldContent: null,
                    maxTotalListRecords: recordBudget,
                    cancellationToken: cancellationToken,
                    allowDynamicFocus: false,
                    producer: null,
                    compiledFieldClipNotice: null,
                    rotarySurfaceTailQualification: null,
                    forceFusionStrokeBoundaries: false,
                    initialSourcePositionMm: null,
                    recordCompilerAttribution: mode == CC3DExecutionMode.Mark))
                throw new InvalidOperationException(AxisSettingsText.T("MultiHeadCompileFailed"));
            return trace;
        }

        /// <summary>
        /// True only when editor content exists, the machining settings dock is visible, and that
        /// dock currently shows this editor content.
        /// </summary>
        internal bool IsMultiHeadWorkspaceActive => _multiHeadEditorContent != null
            && (Docking?.IsMachiningSettingsVisible ?? false)
            && Docking.MachiningSettingsContent == _multiHeadEditorContent;

        /// <summary>
        /// Static, so the check does not depend on which window asks; busy means the launch gate is
        /// held or a UI laser operation is running.
        /// </summary>
        internal static bool IsMultiHeadWorkspaceBusy =>
            LaserOperationLaunchGate.IsHeld || MainWindowProcessingParameterBar.IsUiLaserOperationBusy;

        /// <summary>
        /// Returns false without docking when busy, when another marking function will not exit,
        /// when normal 3D mark mode is off, when there is no docking host, or when activation
        /// fails. The editor is built once and reused on later calls until a reload discards it.
        /// </summary>
        internal bool ShowMultiHeadWorkspace(
            Func<IReadOnlyList<LaserBoardConnection>> boards,
            Func<MultiHeadLayoutSettings, bool> save)
        {
            if (IsMultiHeadWorkspaceBusy)
            {
                Core.Messages.Warning(Tr.T("MultiHeadDock_Busy"));
                return false;
            }
            // Leaving the current marking function is only needed when switching in from another
            // workspace.
            if (CurrentMarkingWorkspace != MarkingWorkspaceMode.MultiHead && !TryExitActiveMarkingFunction()) return false;
            if (!IsNormalThreeDMarkModeActive
                || Docking == null
                || !TryActivateStaticMultiHeadWorkspace()) return false;
            ViewportCommands.Ensure2DView();
            // Both delegates are stored so that ReloadMultiHeadWorkspace can reopen the workspace
            // with the same sources.
            _multiHeadBoards = boards;
            _multiHeadSave = save;
            if (_multiHeadEditor == null)
            {
                _multiHeadLastViewportDraft = null;
                var saved = MultiHeadLayoutStore.Load();
                // The baseline is the signature of the store contents at creation time; later
                // comparisons against it reveal edits saved from elsewhere.
                _multiHeadSavedBaseline = MultiHeadSettingsSignature(saved);
                _multiHeadEditor = new MultiHeadLayoutDialog(
                    saved,
                    boards(),
                    null,
                    true) { Owner = this };
                // The board callback reads _multiHeadBoards at call time, so a later
                // ShowMultiHeadWorkspace call with new delegates takes effect without rebuilding
                // the editor.
                _multiHeadEditorContent = _multiHeadEditor.CreateDockedContent(
                    () => TryExitActiveMarkingFunction(),
                    SaveMultiHeadWorkspace,
                    () => _multiHeadBoards(),
                    () => IsMultiHeadWorkspaceBusy);
                _multiHeadEditor.ConfigureReferenceScanners(head => GlobalProcessingBar?.OpenMultiHeadCorrection(head, this));
            }
            // Called on every show, with an empty pen-group list.
            _multiHeadEditor.PrepareDockedOpen(Array.Empty<TELVIBEXPenGroup>());
            if (!Docking.TryShowMachiningSettings(
                    _multiHeadEditorContent,
                    CanCloseMultiHeadWorkspace,
                    MultiHeadWorkspaceClosed,
                    Tr.T("MultiHead_Configure")))
                return false;
            // Clears the tiling request only after docking succeeded.
            _tilingWorkspaceRequested = false;
            StartMultiHeadWorkspaceObservation();
            // Compares the store with the baseline right away, so changes made while the workspace
            // was closed are reported on open.
            CheckMultiHeadExternalLayout();
            RefreshMarkingFunctionEntry();
            return true;
        }

        /// <summary>
        /// Refuses to save when the workspace is inactive or busy, or when the store already
        /// differs from the baseline, which shows the reload prompt instead. _multiHeadSaving stays
        /// set for the whole save so that the store's own LayoutChanged events are ignored.
        /// Exceptions are shown in the editor status and turned into false.
        /// </summary>
        private bool SaveMultiHeadWorkspace(MultiHeadLayoutSettings settings)
        {
            if (!IsMultiHeadWorkspaceActive || IsMultiHeadWorkspaceBusy)
            {
                _multiHeadEditor?.ShowDockedStatus(Tr.T("MultiHeadDock_Busy"));
                return false;
            }
            if (CheckMultiHeadExternalLayout()) return false;
            try
            {
                _multiHeadSaving = true;
                if (!_multiHeadSave(settings)) return false;
                // The baseline is taken from the reloaded store, not from the argument, so the
                // next comparison matches what the store reports.
                _multiHeadSavedBaseline = MultiHeadSettingsSignature(MultiHeadLayoutStore.Load());
                RefreshMarkingFunctionEntry();
                return true;
            }
            catch (Exception ex)
            {
                _multiHeadEditor.ShowDockedStatus(ex.Message);
                return false;
            }
            finally { _multiHeadSaving = false; }
        }

        /// <summary>
        /// Closing is always allowed unless the workspace is active and busy; in that case a stop
        /// is requested, the editor is marked busy and the close is vetoed.
        /// </summary>
        internal bool CanCloseMultiHeadWorkspace()
        {
            if (!IsMultiHeadWorkspaceActive || !IsMultiHeadWorkspaceBusy) return true;
            RequestActiveMarkingStop(MarkingWorkspaceMode.MultiHead);
            _multiHeadEditor?.SetDockedBusy(true);
            return false;
        }

        /// <summary>
        /// Observation always stops. On a real close, but not a reload, the editor is told the
        /// workspace ended and a saved layout left Enabled is switched off and saved.
        /// </summary>
        private void MultiHeadWorkspaceClosed()
        {
            StopMultiHeadWorkspaceObservation();
            // _multiHeadReplacing is set only by ReloadMultiHeadWorkspace, so a reload keeps the
            // stored Enabled flag.
            if (!_multiHeadReplacing)
            {
                _multiHeadEditor?.OnWorkspaceExited();
                var settings = MultiHeadLayoutStore.Load();
                if (settings.Enabled)
                {
                    settings.Enabled = false;
                    MultiHeadLayoutStore.Save(settings);
                }
            }
            RefreshMarkingFunctionEntry();
            Docking?.RefreshProcessingBarMode();
        }

        /// <summary>
        /// Hides the dock with the replacing flag set and drops the editor, its content and the
        /// baseline. It then reopens with the stored delegates, so a fresh editor loads the store
        /// again.
        /// </summary>
        private void ReloadMultiHeadWorkspace()
        {
            if (!IsMultiHeadWorkspaceActive || IsMultiHeadWorkspaceBusy) return;
            _multiHeadReplacing = true;
            try
            {
                // If hiding is vetoed, nothing is discarded and no reopen happens; the finally
                // block still clears the flag.
                if (!Docking.TryHideMachiningSettings()) return;
                _multiHeadEditor?.Close();
                _multiHeadEditor = null;
                _multiHeadEditorContent = null;
                _multiHeadSavedBaseline = null;
            }
            finally { _multiHeadReplacing = false; }
            ShowMultiHeadWorkspace(_multiHeadBoards, _multiHeadSave);
        }

        /// <summary>
        /// Only PlacementLocked and Layout take part; named floating-point literals let NaN or
        /// infinite values serialize instead of throwing. The resulting strings are compared with
        /// ordinary string equality.
        /// </summary>
        private static string MultiHeadSettingsSignature(MultiHeadLayoutSettings settings)
            => JsonSerializer.Serialize(
                new { settings.PlacementLocked, settings.Layout },
                new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals });

        /// <summary>
        /// Returns true, and shows a prompt wired to ReloadMultiHeadWorkspace, when the stored
        /// settings no longer match the baseline; without an editor or during this window's own
        /// save it returns false.
        /// </summary>
        private bool CheckMultiHeadExternalLayout()
        {
            if (_multiHeadEditor == null || _multiHeadSaving) return false;
            if (_multiHeadSavedBaseline == MultiHeadSettingsSignature(MultiHeadLayoutStore.Load())) return false;
            _multiHeadEditor.ShowExternalChange(ReloadMultiHeadWorkspace);
            return true;
        }

        /// <summary>
        /// Store events may arrive on another thread; the handler re-posts itself to the
        /// dispatcher, where the guard conditions are checked again before the comparison.
        /// </summary>
        private void MultiHeadSavedLayoutChanged()
        {
            if (_multiHeadSaving || !IsMultiHeadWorkspaceActive) return;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)MultiHeadSavedLayoutChanged);
                return;
            }
            CheckMultiHeadExternalLayout();
        }

        /// <summary>
        /// Stopping first removes any earlier subscriptions, so repeated starts do not double the
        /// handlers. The reset flags make the first tick publish and fit the preview. The timer is
        /// created once at Background priority, and one synchronization runs at once instead of
        /// waiting 350 ms.
        /// </summary>
        private void StartMultiHeadWorkspaceObservation()
        {
            StopMultiHeadWorkspaceObservation();
            _multiHeadPreviewDirty = true;
            _multiHeadNeedsFit = true;
            _multiHeadFittedArea = null;
            _multiHeadDraftGeometryKey = null;
            _multiHeadBoardSnapshot = null;
            _multiHeadEditor.ViewportDraftChanged += MultiHeadViewportDraftChanged;
            MultiHeadLayoutStore.LayoutChanged += MultiHeadSavedLayoutChanged;
            Unloaded += MultiHeadWindowUnloaded;
            _multiHeadUiTimer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
            { Interval = TimeSpan.FromMilliseconds(350) };
            _multiHeadUiTimer.Tick -= SynchronizeMultiHeadWorkspace;
            _multiHeadUiTimer.Tick += SynchronizeMultiHeadWorkspace;
            SynchronizeMultiHeadWorkspace(null, EventArgs.Empty);
            _multiHeadUiTimer.Start();
        }

        /// <summary>
        /// Safe to call repeatedly, since every removal tolerates a handler that is not attached.
        /// It also clears the viewport preview and forgets the observed document.
        /// </summary>
        private void StopMultiHeadWorkspaceObservation()
        {
            _multiHeadUiTimer?.Stop();
            if (_multiHeadUiTimer != null) _multiHeadUiTimer.Tick -= SynchronizeMultiHeadWorkspace;
            if (_multiHeadEditor != null) _multiHeadEditor.ViewportDraftChanged -= MultiHeadViewportDraftChanged;
            MultiHeadViewportPreviewState.Clear(this);
            _multiHeadObservedDocument = null;
            MultiHeadLayoutStore.LayoutChanged -= MultiHeadSavedLayoutChanged;
            Unloaded -= MultiHeadWindowUnloaded;
        }

        private void MultiHeadWindowUnloaded(object sender, RoutedEventArgs e) => StopMultiHeadWorkspaceObservation();

        private void MultiHeadViewportDraftChanged() => _multiHeadPreviewDirty = true;

        /// <summary>
        /// Each tick stops observation once the workspace is no longer active, mirrors busy state
        /// into the editor and skips the rest while busy. Exceptions are shown in the editor status
        /// rather than escaping the timer tick.
        /// </summary>
        private void SynchronizeMultiHeadWorkspace(object sender, EventArgs e)
        {
            if (!IsMultiHeadWorkspaceActive)
            {
                StopMultiHeadWorkspaceObservation();
                return;
            }
            var busy = IsMultiHeadWorkspaceBusy;
            _multiHeadEditor.SetDockedBusy(busy);
            if (busy) return;
            try
            {
                var document = InteractiveContext.Current?.Document;
                // A different document, including a change to or from null, forces a republish, a
                // fresh fit and the 2D view.
                if (!ReferenceEquals(document, _multiHeadObservedDocument))
                {
                    _multiHeadObservedDocument = document;
                    _multiHeadPreviewDirty = true;
                    _multiHeadNeedsFit = true;
                    _multiHeadFittedArea = null;
                    ViewportCommands.Ensure2DView();
                }
                var currentBoards = _multiHeadBoards() ?? Array.Empty<LaserBoardConnection>();
                // Example snapshot: "A:True|B:False"; connections are refreshed only when an ID or
                // a connected flag changes.
                var boardSnapshot = string.Join("|", currentBoards
                    .Where(board => board != null)
                    .Select(board => $"{board.StableId}:{board.IsConnected}"));
                if (boardSnapshot != _multiHeadBoardSnapshot)
                {
                    _multiHeadBoardSnapshot = boardSnapshot;
                    _multiHeadEditor.RefreshDockedConnections();
                }
                if (_multiHeadPreviewDirty)
                {
                    _multiHeadPreviewDirty = false;
                    PublishMultiHeadViewportDraft(document);
                }
                if (_multiHeadNeedsFit) FitMultiHeadViewportDraft(document);
            }
            catch (Exception ex)
            {
                _multiHeadEditor.ShowDockedStatus(ex.Message);
            }
        }

        /// <summary>
        /// If the editor has no current draft, the last good draft stays in use for the preview.
        /// The key is the operation mode plus the sorted IDs of enabled heads.
        /// </summary>
        private void PublishMultiHeadViewportDraft(TELVIBEX.Core.Topology.Model document)
        {
            if (_multiHeadEditor.TryGetViewportDraft(out var draft)) _multiHeadLastViewportDraft = draft;
            MultiHeadViewportPreviewState.Set(
                this,
                document,
                _multiHeadLastViewportDraft,
                _multiHeadEditor.ViewportSelectedHeadId);
            var draftLayout = _multiHeadLastViewportDraft?.Layout;
            if (draftLayout == null) return;
            string key = draftLayout.OperationMode + "|"
                + string.Join("|", draftLayout.Heads.Where(head => head.Enabled).Select(head => head.HeadId)
                    .OrderBy(id => id, StringComparer.Ordinal));
            var bounds = MultiHeadViewportPreviewState.GetBounds(draftLayout);
            // A refit is needed when the key changes or the draft bounds leave the last fitted
            // area by more than 1e-6. Example: with a fitted MaxX of 200, a new MaxX of 205 refits
            // and 150 does not, so shrinking never re-zooms.
            if (key != _multiHeadDraftGeometryKey
                || (bounds.HasValue && (!_multiHeadFittedArea.HasValue
                    || bounds.Value.MinX < _multiHeadFittedArea.Value.MinX - 1e-6
                    || bounds.Value.MinY < _multiHeadFittedArea.Value.MinY - 1e-6
                    || bounds.Value.MaxX > _multiHeadFittedArea.Value.MaxX + 1e-6
                    || bounds.Value.MaxY > _multiHeadFittedArea.Value.MaxY + 1e-6)))
                _multiHeadNeedsFit = true;
            _multiHeadDraftGeometryKey = key;
        }

        /// <summary>
        /// Fits only when the controller shows this same document in an existing view window locked
        /// to a plane. The bounds become a box at Z = 0.
        /// </summary>
        private void FitMultiHeadViewportDraft(TELVIBEX.Core.Topology.Model document)
        {
            var controller = InteractiveContext.Current?.ViewportController;
            if (document == null || controller?.WorkspaceController?.Workspace?.Model != document
                || controller.V3dView == null || !controller.V3dView.IfWindow() || !controller.LockedToPlane)
                return;
            var bounds = MultiHeadViewportPreviewState.GetBounds(_multiHeadLastViewportDraft?.Layout);
            if (!bounds.HasValue) return;
            var box = new TELVIBEX.Occt.Bnd_Box();
            try
            {
                box.Add(new TELVIBEX.Occt.Pnt(bounds.Value.MinX, bounds.Value.MinY, 0d));
                box.Add(new TELVIBEX.Occt.Pnt(bounds.Value.MaxX, bounds.Value.MaxY, 0d));
                controller.ZoomFit(box);
                _multiHeadFittedArea = bounds.Value;
                // These flags are set only after ZoomFit returns, so a failed fit is retried on
                // the next tick.
                _multiHeadNeedsFit = false;
            }
            finally
            {
                // The native box is released even when ZoomFit throws.
                box?.Dispose();
            }
        }

        /// <summary>
        /// Adds the 2.5D height to the source Z and rejects a non-finite height or sum with
        /// InvalidDataException. Example: Z 1.5 with height 2 gives 3.5; Z 1e308 with height 1e308
        /// overflows to infinity and throws.
        /// </summary>
        internal static double ResolveObject25DOutputHeight(double sourceZMm, double heightMm)
        {
            if (!double.IsFinite(heightMm))
                throw new InvalidDataException("对象的 2.5D 加工位置须为有效毫米数值。");
            double result = sourceZMm + heightMm;
            if (!double.IsFinite(result))
                throw new InvalidDataException("对象的三维高度与 2.5D 加工位置合计超出有效数值范围。");
            return result;
        }

        /// <summary>
        /// Copy-on-write: the input list is returned unchanged when no track carries a 2.5D height.
        /// The group and track lists are copied only at the first changed element, and untouched
        /// groups and tracks keep their original references. Null groups, null tracks and empty
        /// point lists are skipped.
        /// </summary>
        internal static IReadOnlyList<TELVIBEXPenGroup> ApplyObject25DHeightForNormalOutput(
            IReadOnlyList<TELVIBEXPenGroup> groups)
        {
            List<TELVIBEXPenGroup> adjusted = null;
            for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
            {
                var group = groups[groupIndex];
                var sourceTracks = group?.Tracks;
                if (sourceTracks == null)
                    continue;

                List<LaserTrack> adjustedTracks = null;
                for (int trackIndex = 0; trackIndex < sourceTracks.Count; trackIndex++)
                {
                    var source = sourceTracks[trackIndex];
                    if (source?.Points == null || source.Points.Count == 0
                        || !source.Object25DHeightMm.HasValue)
                        continue;

                    double heightMm = source.Object25DHeightMm.Value;
                    var clone = source.DeepClone();
                    // Clearing the height on the clone means that passing the output through again
                    // adds no second offset, since tracks without a height are skipped.
                    clone.Object25DHeightMm = null;
                    for (int pointIndex = 0; pointIndex < clone.Points.Count; pointIndex++)
                    {
                        TELVIBEX.Occt.Pnt point = clone.Points[pointIndex];
                        double outputZ = ResolveObject25DOutputHeight(point.Z, heightMm);
                        clone.Points[pointIndex] = new TELVIBEX.Occt.Pnt(
                            point.X,
                            point.Y,
                            outputZ);
                    }
                    // The copied track list keeps every other original track in its position, and
                    // only the changed index is replaced.
                    if (adjustedTracks == null)
                        adjustedTracks = new List<LaserTrack>(sourceTracks);
                    adjustedTracks[trackIndex] = clone;
                }
                if (adjustedTracks == null)
                    continue;
                if (adjusted == null)
                    adjusted = new List<TELVIBEXPenGroup>(groups);
                adjusted[groupIndex] = group.WithTracks(adjustedTracks);
            }
            return adjusted ?? groups;
        }
        /// <summary>
        /// Refreshes the 3D workflow, then builds a context from the current field size and loads
        /// the analog power output for Mark mode before delegating. The seventh argument is true
        /// only when neither repeat copies nor an analog power output are present.
        /// ConfigureAwait(true) resumes on the captured UI context.
        /// </summary>
        private async Task<bool> ExecuteOrderedNormalThreeDProcessingRoundAsync(
            LaserBoardConnection board,
            IReadOnlyList<TELVIBEXPenGroup> groups,
            IDisposable lease,
            CancellationToken cancellationToken,
            int? repeatCopies,
            Action<int> copyCompleted,
            Func<bool> returnOriginRequested,
            Action noFieldContent,
            Action<MarkOutputAttribution> compiledOutputSources,
            AutoTextMarkingState autoTextState,
            Action<Exception> originReturnFailureObserved,
            Action layerConditionsNotMet)
        {
            _RefreshThreeDWorkflow();
            var context = _CreateNormalThreeDCompilationContext(_CurrentThreeDFieldSize);
            // Captured before the await so production log entries are published with the context
            // that was current at start.
            var logContext = CoreContext.Current;
            var laserType = LaserDeviceState.CurrentType;
            var powerOutput = LoadCc3dAnalogPowerOutput(CC3DExecutionMode.Mark, laserType);
            return await ExecutePreparedOrderedNormalThreeDAsync(
                    board,
                    groups,
                    context,
                    laserType,
                    lease,
                    cancellationToken,
                    !repeatCopies.HasValue && powerOutput == null,
                    powerOutput,
                    repeatCopies,
                    copyCompleted,
                    returnOriginRequested,
                    noFieldContent,
                    compiledOutputSources,
                    NotifyNormalThreeDFieldClipping,
                    () => IsMultiHeadWorkspaceActive
                        && _multiHeadEditorContent != null
                        && ReferenceEquals(board.Service, _multiHeadEditorContent.DataContext)
                        && IsMultiHeadWorkspaceBusy,
                    originReturnFailureObserved,
                    autoTextState: autoTextState,
                    layerConditionsNotMet: layerConditionsNotMet,
                    productionLogEvent: entry => PublishProductionLog(entry, logContext),
                    useWallClockTiming: true)
                .ConfigureAwait(true);
        }
    }
}
