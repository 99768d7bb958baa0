namespace TELVIBEX.Window;

using Microsoft.Win32;
using SkiaSharp;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO.Pipes;
using System.Security.Principal;
using System.IO.Compression;
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Shell;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Presentation;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;
using Environment = System.Environment;
using JsonSerializer = System.Text.Json.JsonSerializer;

partial class MainWindow : IRotaryCc3dOutput, ITpmMarkingOutput, IReliefDynamicFocusOutput {
    /// <summary>
    /// Starts a tiled run without waiting for it. Returns false while a manual calibration session
    /// is active or a run is already going. True means only that the run was started, not that it
    /// finished.
    /// </summary>
    bool TryStartTiledDirectRun(
        LaserBoardConnection board,
        IReadOnlyList<TELVIBEXPenGroup> groups,
        bool preview,
        bool loop,
        IDisposable? routedLease = null,
        Action<Exception>? recordOutcomeFailure = null,
        bool? builtinRedLightMode = null,
        bool previewXyOnly = false) {
        if (SOLROVIA.CalibrationBench.ManualCalibrationSessionScope.IsActive)
            return false;

        if (IsTiledDirectRunning) {
            return false;
        }

        // The run's fields are published before Run() starts, so StopActiveTiledOutputAsync can
        // find and cancel it. RunContinuationsAsynchronously keeps awaiters of the run from
        // resuming inline on the worker that completes it.
        var cancellation = new CancellationTokenSource();
        _TiledDirectCancellation = cancellation;
        _TiledDirectPreview = preview;
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _TiledDirectRun = completion.Task;
#if false // repeat of TiledDirectRun.RunAsync (MainWindow.xaml.Tiling.cs), which is built: this copy runs a dynamic runner, preview and trace player that no part declares
        async void Run() {
            try {
                if (preview) {
                    // The on-screen preview's stop action cancels the same token as the hardware
                    // run.
                    DynamicMarkPreview.Present(groups, stop: cancellation.Cancel);
                    // The permission lease is held while the hardware preview runs.
                    var hardwarePreview = UserSession.RequirePermission(
                        UserPermission.TilingOperation, "拼接预览");
                    try {
                        await Task.Run(() => DynamicMarkingRunner.Run(
                            () => board,
                            groups,
                            preview: true,
                            loop: false,
                            markInspectionLightsRed: DynamicMarkingRunner.UseRedInspectionLight(
                                builtinRedLightMode, SettingRuntime.BuiltinRedLightMode),
                            passiveRedPreview: previewXyOnly && DynamicMarkPreview.RecognizesBuiltin,
                            cancellation: cancellation.Token));
                        completion.SetResult();
                    } finally {
                        hardwarePreview.Dispose();
                    }
                } else {
                    // Looping is allowed only when this run owns the single head; otherwise the
                    // loop request is dropped.
                    var ownsSingleHead = TrySingleHeadDispatch();
                    var runLoop = ownsSingleHead && loop;
                    // One pause gate is captured for all passes, so a retry after a reconnect
                    // still honours the operator's pause state.
                    var gate = TiledPause;
                    // Repeats only after a reconnect-required failure, when the run was not
                    // cancelled and the gate allows resuming. Every other outcome breaks out or
                    // reaches the outer catch.
                    while (true) {
                        // Progress callback. The tool head is moved only while the swap stage is
                        // hidden, but the laser trace always advances.
                        void Present(TrajectoryPoint point, double distance, bool auxOn) {
                            var line = TracePlayer.Current;
                            if (line is not null && !swapStage.IsVisible)
                                TracePlayer.PlaceToolHead(line.ToPhysicalStage(
                                    new XYPosition(point.X, point.Y), point.Z));
                            line?.UpdateLaserTrace(0, distance);
                        }
                        try {
                            await Task.Run(() => DynamicMarkingRunner.Run(
                                () => board, groups, ownsSingleHead, runLoop,
                                markInspectionLightsRed: DynamicMarkingRunner.UseRedInspectionLight(
                                    builtinRedLightMode, SettingRuntime.BuiltinRedLightMode),
                                passiveRedPreview: false,
                                cancellation: cancellation.Token,
                                routedLease: routedLease,
                                recordSelectedOutcomeFailure: recordOutcomeFailure,
                                enforceHardwareBounds: true,
                                forbidNegativeFieldEntry: group => true,
                                progress: Present,
                                pausePoint: gate.WaitWhilePaused));
                            completion.SetResult();
                            break;
                        } catch (TiledMarkingPauseCancelledException) {
                            // A pause turned into a cancel waits for the gate to settle, then
                            // restores the simulation preview. It uses the docked panel's draft,
                            // or defaults built from the saved settings file.
                            await gate.WaitCancellationSettledAsync();
                            Dispatcher.Invoke(() => TracePlayer.SimulationPreview((_TilingPanel
                                ?.EditorDraft ?? new TiledMarkingEditorDraft(
                                    TiledMarkingSettings.Load(TiledMarkingSettings.DefaultPath)))
                                .ApplyTo(TiledMarkingSettings.Load(TiledMarkingSettings.DefaultPath)),
                                swapStage.IsVisible));
                            completion.SetResult();
                            break;
                        } catch (CC3DReconnectRequiredException) when (
                            !cancellation.IsCancellationRequested) {
                            if (!await gate.WaitForResumeAsync())
                                throw;
                        } catch (DynamicMarkHardwareException ex) when (
                            DynamicMarkingRunner.IsScannerProtectionFailure(ex.Feedback) &&
                            !cancellation.IsCancellationRequested) {
                            // A scanner protection failure is shown as a warning and ends the run
                            // without rethrowing; after a cancel, the filter lets it propagate
                            // instead.
                            Dispatcher.Invoke(() => Messages.Warning(ex.Message, null));
                            completion.SetResult();
                            break;
                        }
                    }
                }
            } catch (Exception ex) {
                // Any other failure, including a permission refusal, faults the run task for
                // whoever awaits it.
                completion.SetException(ex);
            } finally {
                // State is always cleared, so a new run can start after any outcome. The UI
                // refresh is marshalled because this may run off the UI thread.
                _TiledDirectCancellation = null;
                _TiledDirectRun = null;
                _TiledDirectPreview = false;
                Dispatcher.Invoke(() => {
                    DynamicMarkPreview.Dismiss();
                    RefreshMarkingFunctionEntry();
                    RefreshTilingSwitch();
                });
            }
        }
        // Run returns at its first await; its exceptions stay inside its own try.
        Run();
#else
        // The run is TiledDirectRun (MainWindow.xaml.Tiling.cs): the launch lease, then the tiled
        // preview session or the direct tiled production; it clears the cancellation and completes.
        _ = new TiledDirectRun {
            window = this, board = board, groups = groups, preview = preview, loop = loop,
            routedLease = routedLease, recordOutcomeFailure = recordOutcomeFailure,
            builtinRedLightMode = builtinRedLightMode, previewXyOnly = previewXyOnly,
            cancellation = cancellation, completion = completion,
        }.RunAsync();
#endif
        return true;
    }

    /// <summary>
    /// Waits for the single explicit tiled-output run and its hardware cleanup.
    /// Cancellation is trusted only after the worker has settled; source-level
    /// cancellable work joins without accepting stale sample outcomes.
    /// </summary>
    internal async Task<bool> StopActiveTiledOutputAsync() {
        // Runs on the UI thread so the run fields are read and cancelled there.
        if (!Dispatcher.CheckAccess())
            return await Dispatcher.InvokeAsync(StopActiveTiledOutputAsync).Task.Unwrap();
        var session = StopActiveTiledSessionAsync();
        var run = _TiledDirectRun;
        // Nothing is running, which counts as stopped.
        if (run is null) {
            await session;
            return true;
        }
        // Cancel first, then wait for the worker; a failure of the run propagates to the caller.
        _TiledDirectCancellation?.Cancel();
        await Task.WhenAll(session, run);
        return true;
    }

    public bool IsTiledMarkingEnabled {
        get => (bool)GetValue(IsTiledMarkingEnabledProperty);
        private set => SetValue(IsTiledMarkingEnabledProperty, value);
    }

    /// <summary>
    /// From other threads this is queued with BeginInvoke rather than blocking the caller.
    /// </summary>
    void RefreshTilingSwitch() {
        if (!Dispatcher.CheckAccess()) {
            Dispatcher.BeginInvoke(RefreshTilingSwitch);
            return;
        }
        IsTiledMarkingEnabled = TiledMarkingViewportState.IsFor(InteractiveContext.Current?.Document);
        RefreshMarkingFunctionEntry();
    }

    /// <summary>
    /// After a field size change, the tiling viewport is rebuilt only when it belongs to the
    /// current document and its exact runtime field size differs.
    /// </summary>
    void RefreshTilingWorkspaceForField() {
        _TilingPanel?.UpdateFieldSize(_CurrentThreeDFieldSize);
        if (!TiledMarkingViewportState.IsFor(InteractiveContext.Current?.Document) ||
            TiledMarkingViewportState.Settings is not { } settings)
            return;
        try {
            if (settings.RuntimeFieldSizeExact == _CurrentThreeDFieldSize) return;
            TiledMarkingViewportState.Enable(
                 InteractiveContext.Current!.Document!, settings, _CurrentThreeDFieldSize,
                 false, BuildTilingArtworkGroups(InteractiveContext.Current!.Document!));
        } catch (Exception ex) {
            // A failed rebuild drops the viewport state instead of leaving it sized for the old
            // field.
            TiledMarkingViewportState.Clear();
            Messages.Warning(ex.Message);
        }
    }

    /// <summary>
    /// From other threads this blocks until the UI thread has attached the observers.
    /// </summary>
    void ObserveTilingArtwork(Model document) {
        if (!Dispatcher.CheckAccess()) {
            Dispatcher.Invoke(() => ObserveTilingArtwork(document));
            return;
        }
        // A datum captured on the previous document must not carry over to its draft.
        if (_tilingArtworkDocument != document) {
            ClearTilingDraftDatum(_tilingArtworkDocument);
            _tilingArtworkDocument = document;
        }
        var selection = document is null ? null : InteractiveContext.Current?.WorkspaceController?.Selection;
        // The selection subscription is swapped so at most one handler is attached. A null
        // document detaches it.
        if (!ReferenceEquals(_tilingArtworkSelection, selection)) {
            if (_tilingArtworkSelection is not null)
                _tilingArtworkSelection.SelectionChanged -= TilingArtworkSelectionChanged;
            _tilingArtworkSelection = selection;
            if (_tilingArtworkSelection is not null)
                _tilingArtworkSelection.SelectionChanged += TilingArtworkSelectionChanged;
        }
        // Created once. The callback reads _tilingArtworkDocument when it fires, so it always
        // reports against the currently observed document.
        _tilingArtworkObserver ??= new TiledMarkingSourceObserver(Dispatcher,
            reason => InvalidateTilingArtwork(_tilingArtworkDocument, reason));
        _tilingArtworkObserver.Attach(document);
    }

    void TilingArtworkSelectionChanged(SelectionManager selection) {
        // Selection changes matter only when processing is limited to the selection.
        if (ReferenceEquals(selection, _tilingArtworkSelection) &&
            (GlobalProcessingBar?.IsSelectionProcessingEnabled ?? false))
            InvalidateTilingArtwork(_tilingArtworkDocument, "selected artwork");
    }

    void ClearTilingDraftDatum(Model? document) {
        if (document is not null && _TilingDrafts.TryGetValue(document, out var draft) &&
            draft.Settings is not null)
            draft.Settings.CapturedDatumPosition = null;
    }

    void InvalidateTilingArtwork(Model? document, string reason) {
        // A null document has nothing to invalidate.
        if (document is null)
            return;
        if (!Dispatcher.CheckAccess()) {
            Dispatcher.BeginInvoke(() => InvalidateTilingArtwork(document, reason));
            return;
        }
        // The viewport state and the docked panel are invalidated independently; either may belong
        // to this document.
        if (TiledMarkingViewportState.IsFor(document))
            TiledMarkingViewportState.InvalidateArtwork();
        if (ReferenceEquals(_TilingPanelDocument, document))
            _TilingPanel?.InvalidateDockedArtwork(reason);
    }

    void RefreshTilingArtwork(TiledMarkingDialog dialog, Model document) {
        // A superseded dialog, or an active 2.5D or rotary workflow, gets no artwork refresh.
        if (!ReferenceEquals(_TilingPanel, dialog) || IsExtensionAxis25DActive || IsRotaryAxisWindowActive)
            return;
        if (!ReferenceEquals(document, InteractiveContext.Current?.Document)) {
            // Preserve the route for a later imported document. Selection
            // or context churn must not discard operator-entered parameters.
            if (IsIn3DMode && IsNormalThreeDMarkModeActive)
                TiledMarkingButton_Click(null!, null!);
            return;
        }
        var groups = BuildTilingArtworkGroups(document);
        ObserveTilingArtwork(document);
        dialog.UpdateDockedArtwork(groups);
    }

    /// <summary>
    /// Returns an empty list for a null document or when no artwork is selected for output.
    /// </summary>
    List<TELVIBEXPenGroup> BuildTilingArtworkGroups(Model document) {
        if (document is null)
            return [];
        bool selectedOnly = GlobalProcessingBar?.IsSelectionProcessingEnabled ?? false;
        var artwork = SelectNormalThreeDArtwork(
            document, InteractiveContext.Current?.WorkspaceController?.Selection
                ?.SelectedEntities?.OfType<Body>(), selectedOnly);
        return artwork.Count == 0
            ? []
            : MarkJobBuilder.BuildPenGroups(
                artwork,
                document.Pens,
                LaserDeviceState.CurrentType,
                double.PositiveInfinity,
                0,
                true,
                SelectionSortService.Settings.ReversePath);
    }

    internal TiledVariableBatchSource? CaptureTiledVariableBatchSource(
        bool preview,
        Action<Action>? onOwner = null) {
        // Preview, no document, or artwork without dynamic auto text all yield no batch source.
        if (preview) return null;
        var document = InteractiveContext.Current?.Document;
        if (document is null) return null;
        bool selectedOnly = GlobalProcessingBar?.IsSelectionProcessingEnabled ?? false;
        var artwork = InteractiveContext.Current?.WorkspaceController?.Selection
            ?.SelectedEntities?.OfType<Body>();
        var source = LayerOutputPolicy.Filter(
            SelectNormalThreeDArtwork(document, artwork, selectedOnly));
        if (!MarkJobBuilder.HasDynamicAutoText(source)) return null;
        return new TiledVariableBatchSource(
            document, source, document.Pens, LaserDeviceState.CurrentType,
            SelectionSortService.Settings.ReversePath,
            onOwner ?? (action => {
                // The default owner callback runs inline on the UI thread and marshals from
                // elsewhere.
                if (Dispatcher.CheckAccess()) action();
                else Dispatcher.Invoke(action);
            }));
    }

    internal void InvalidateTilingArtworkScope() =>
        InvalidateTilingArtwork(_tilingArtworkDocument ?? InteractiveContext.Current?.Document,
            "selection scope");

    /// <summary>
    /// A real standalone workflow replaces the tiling-owned workspace. The
    /// launch gate and the workspace's own close guard remain the authority.
    /// </summary>
    internal bool TryActivateStandaloneMachiningWorkspace() {
        // A held launch gate refuses the switch outright.
        if (LaserOperationLaunchGate.IsHeld)
            return false;
        if (_TilingPanel is not null) {
            if (!_TilingPanel.TryCloseDocked())
                return false;
            Docking?.HideMachiningSettings();
            _TilingPanelCleanup?.Invoke();
            // The cleanup declined to release the panel, so the workspace is still owned by
            // tiling.
            if (_TilingPanel is not null)
                return false;
        }
        // Clearing the request keeps QueueTilingEntry from reopening the tiling panel.
        _tilingWorkspaceRequested = false;
        TiledMarkingViewportState.Clear();
        // Normal marking and the two-head workspace are mutually exclusive
        var layout = MultiHeadLayoutStore.Load();
        if (layout.Enabled) {
            layout.Enabled = false;
            MultiHeadLayoutStore.Save(layout);
        }
        return true;
    }

    void QueueTilingEntry() {
        // Repeated requests collapse into one posted entry until it runs.
        if (_TilingEntryQueued || !_tilingWorkspaceRequested)
            return;
        _TilingEntryQueued = true;
        Dispatcher.BeginInvoke(() => {
            _TilingEntryQueued = false;
            // Conditions are checked again when the posted entry runs, since they may have changed
            // since it was queued.
            if (_tilingWorkspaceRequested && IsNormalThreeDMarkModeActive &&
                !LaserOperationLaunchGate.IsHeld && !MultiHeadLayoutStore.Load().Enabled)
                ShowTilingSettings();
        }, DispatcherPriority.Loaded);
    }

    void ShowTilingSettings() {
        // The existing docked content is reused only for the same document and while its cleanup
        // is still registered; otherwise the panel is rebuilt.
        if (_TilingPanel?.DockedContent is not null && _TilingPanelCleanup is not null &&
            ReferenceEquals(_TilingPanelDocument, InteractiveContext.Current?.Document)) {
            Docking?.ShowMachiningSettings(_TilingPanel.DockedContent, _TilingPanel.TryCloseDocked,
                _TilingPanelCleanup);
            return;
        }
        TiledMarkingButton_Click(this, null!);
    }

    private void TiledMarkingButton_Click(object sender, RoutedEventArgs e) {
        if (IsRotaryAxisWindowActive || LaserOperationLaunchGate.IsHeld) {
            Messages.Warning(TilingText.T("Busy"));
            return;
        }
        if (IsExtensionAxis25DActive) {
            // Hiding the 3D control may be refused; if 2.5D is still active, tiling does not open.
            Docking?.HideThreeDControl();
            if (IsExtensionAxis25DActive)
                return;
            ViewportCommands.Ensure3DView();
        }
        var document = InteractiveContext.Current?.Document;
        var workflowDocument = _ObservedThreeDWorkflowDocument ?? document;
        if (workflowDocument is null)
            return;
        // A refused hide aborts; with no docking host, opening continues.
        if (Docking?.TryHideMachiningSettings() == false)
            return;
        var layoutSettings = MultiHeadLayoutStore.Load();
        if (layoutSettings.Enabled) {
            layoutSettings.Enabled = false;
            MultiHeadLayoutStore.Save(layoutSettings);
        }
        bool selectedOnly = GlobalProcessingBar?.IsSelectionProcessingEnabled ?? false;
        List<TELVIBEXPenGroup> chain;
        // No output artwork opens the panel with an empty chain. A failed trajectory build aborts
        // instead.
        if (IsExtensionAxis25DActive ||
            SelectNormalThreeDArtwork(
                workflowDocument, InteractiveContext.Current?.WorkspaceController?.Selection
                    ?.SelectedEntities?.OfType<Body>(), selectedOnly).Count == 0)
            chain = [];
        else if (!_TryBuildNormalThreeDTrajectory(out chain, out _, true))
            return;
        if (_TilingPanel is not null) {
            if (!_TilingPanel.TryCloseDocked())
                return;
            Docking!.HideMachiningSettings();
            _TilingPanelCleanup?.Invoke();
            if (_TilingPanel is not null)
                return;
        }
        TiledMarkingEditorDraft? draft = null;
        if (document is not null)
            _TilingDrafts.TryGetValue(document, out draft);
        // A remembered datum is kept only while the viewport state for this document holds the
        // same captured datum.
        if (draft?.Settings.CapturedDatumPosition is { } datum &&
            (!TiledMarkingViewportState.IsFor(document) ||
             TiledMarkingViewportState.Settings?.CapturedDatumPosition is not { } capturedDatum ||
             capturedDatum != datum))
            draft.Settings.CapturedDatumPosition = null;
        string? notice = null;
        TiledMarkingSettings persistedSettings;
        try {
            // An unreadable file falls back to defaults and surfaces locally.
            persistedSettings = draft is not null ? draft.ApplyTo(
                TiledMarkingSettings.Load(TiledMarkingSettings.DefaultPath)) :
                TiledMarkingViewportState.IsFor(document) &&
                TiledMarkingViewportState.Settings is not null ?
                    CloneTiledOutputSettings(TiledMarkingViewportState.Settings) :
                    TiledMarkingSettings.Load(TiledMarkingSettings.DefaultPath);
        } catch (Exception ex) {
            persistedSettings = new TiledMarkingSettings();
            notice = TilingText.F("LoadError", ex.Message);
        }
        TiledMarkingDialog? dialog = null;
        TiledMarkingPlan? displayedPlan = null;
        dialog = new TiledMarkingDialog(
            chain, _CurrentThreeDFieldSize,
            persistedSettings, ReadTilingPositionAsync,
            async (plan, runSettings, preview, progress, ct) => {
                // Checked before any hardware work, so a run never uses artwork from another
                // document or workflow.
                if (!ReferenceEquals(document, InteractiveContext.Current?.Document) ||
                    IsExtensionAxis25DActive || IsRotaryAxisWindowActive)
                    throw new InvalidOperationException(TilingText.T("PanelArtworkChanged"));
                await RunTiledMarkingAsync(
                    plan, runSettings, preview, progress, ct);
            }, PreviewTiledGroups, JogTilingPositionAsync,
            (plan, index, draft) => {
                // A null plan invalidates the viewport and keeps any draft for the document.
                if (plan is null) {
                    TiledMarkingViewportState.InvalidateArtwork();
                    if (draft is not null)
                        TiledMarkingViewportState.RememberSavedDraft(document, draft);
                    return;
                }
                // displayedPlan is still null only for the first plan shown by this dialog.
                TiledMarkingViewportState.Update(document, plan, index, displayedPlan is null, draft);
                displayedPlan = plan;
            }, null, owner => {
                // Without permission, the field size is returned unchanged.
                if (!UserSession.EnsurePermission(UserPermission.TilingOperation, owner))
                    return _CurrentThreeDFieldSize;
                new LensSettingsDialog { Owner = owner }.ShowDialog();
                RefreshNormalThreeDFieldFromRuntimeSettings(true, true);
                // Synchronize the global field so the top
                // toolbar remains a source of truth.
                Docking?.RefreshProcessingBarMode();
                return _CurrentThreeDFieldSize;
            }, TiledReconnect, TiledPause, StopActiveTiledOutputAsync) { Owner = this };
        if (notice is not null)
            dialog.SetNotice(notice);
        if (draft is not null)
            dialog.RestoreEditorDraft(draft);
        // Hardware position and evidence updates go to this dialog until cleanup clears them.
        _TilingPositionUpdated = dialog.UpdateHardwarePosition;
        _TilingEvidenceUpdated = dialog.UpdateEvidencePath;
        _TilingPanel = dialog;
        _TilingPanelDocument = document;
        ObserveTilingArtwork(document!);

        KeyEventHandler panelKeys = (_, u) => {
            // Shortcuts act only while the docked panel is visible and the key is not already
            // handled.
            if (u.Handled || !MachiningShortcutRouting.AcceptsWindowGesture(u.Key, Keyboard.Modifiers))
                return;
            if (dialog.DockedContent?.IsVisible != true)
                return;
            switch (u.Key) {
                case Key.Escape:
                case Key.F1:
                case Key.F2:
                    u.Handled = TryHandleTiledPanelShortcut(u.Key);
                    break;
                case Key.F5:
                    Docking?.HideMachiningSettings();
                    u.Handled = true;
                    break;
            }
        };
        CancelEventHandler panelClosing = (_, x) => {
            // The window stays open while the panel has an operation; that operation is cancelled
            // instead.
            if (x.Cancel || !dialog.HasActiveOperation)
                return;
            // Application close may interrupt only the already-owned tiling
            // operation.
            dialog.CancelDockedOperation("window closing");
            x.Cancel = true;
        };
        PreviewKeyDown += panelKeys;
        Closing += panelClosing;
        var content = dialog.CreateDockedContent(() => Docking!.HideMachiningSettings(),
            () => RefreshTilingArtwork(dialog, document!));
        var cleaned = false;
        // All close paths converge on one owner that removes observers exactly once.
        Action cleanup = () => {
            // Cleanup may be reached from several close paths; the flag makes it run only once.
            if (cleaned) return;
            cleaned = true;
            PreviewKeyDown -= panelKeys;
            Closing -= panelClosing;
            // A superseded panel may close later; never discard parameters
            // entered in the currently visible dialog.
            if (!ReferenceEquals(_TilingPanel, dialog)) return;
            if (_TilingPanelDocument is not null) {
                // Remove then Add replaces any older draft for the document.
                var retained = dialog.ClosedEditorDraft ?? dialog.CaptureEditorDraft();
                _TilingDrafts.Remove(_TilingPanelDocument);
                _TilingDrafts.Add(_TilingPanelDocument, retained);
            }
            _TilingPanel = null;
            _TilingPanelCleanup = null;
            _TilingPanelDocument = null;
            _TilingPositionUpdated = null;
            _TilingEvidenceUpdated = null;
        };
        _TilingPanelCleanup = cleanup;
        // Show can fail during a racing close; the panel is then closed and cleaned up at once.
        if (!Docking!.TryShowMachiningSettings(content, dialog.TryCloseDocked, cleanup)) {
            // A racing close must not leave a hidden panel or its observers
            // attached or marked as the active workspace.
            dialog.TryCloseDocked();
            cleanup();
            return;
        }
        // Set only after the panel is shown, so QueueTilingEntry reopens only a workspace that
        // really opened.
        _tilingWorkspaceRequested = true;
        RefreshMarkingFunctionEntry();
    }

    private void MechanicalXYControlButton_Click(object sender, RoutedEventArgs e) {
        if (LaserOperationLaunchGate.IsHeld || IsExtensionAxis25DActive || IsRotaryAxisWindowActive) {
            Messages.Warning(TilingText.T("Busy"));
            return;
        }
        try {
            var persistedSettings = TiledMarkingSettings.Load(TiledMarkingSettings.DefaultPath);
            // Declared before construction so the settings callback can reach the dialog it
            // belongs to.
            MechanicalXYControlDialog? dialog = null;
            dialog = new MechanicalXYControlDialog(persistedSettings,
                ReadTilingPositionAsync, JogTilingPositionAsync,
                () => {
                    if (EditMechanicalAxisSettings(dialog))
                        dialog.ApplySettings(TiledMarkingSettings.Load(TiledMarkingSettings.DefaultPath));
                }, MoveTilingToProgramAsync,
                saved => saved.Save(TiledMarkingSettings.DefaultPath), RecoverTilingFaultAsync) { Owner = this };
            // While the modal dialog is open, position and evidence updates go to it. The previous
            // targets are restored afterwards even if it throws.
            var previousPosition = _TilingPositionUpdated;
            var previousEvidence = _TilingEvidenceUpdated;
            _TilingPositionUpdated = dialog.UpdateHardwarePosition;
            _TilingEvidenceUpdated = dialog.UpdateEvidencePath;
            try { dialog.ShowDialog(); } finally {
                _TilingPositionUpdated = previousPosition;
                _TilingEvidenceUpdated = previousEvidence;
            }
        } catch (Exception ex) {
            Messages.Warning(ex.Message);
        }
    }

    private void MechanicalAxisSettingsButton_Click(object sender, RoutedEventArgs e) =>
        EditMechanicalAxisSettings(this);
}
