/*
 * Small nested helper classes give MainWindow's tiling, projection and laser-run callbacks their
 * captured state. The caller fills each class's public fields, then hands the methods out as
 * delegates or event handlers. TiledDirectRun takes a launch-gate lease, runs a preview or
 * production job, and always releases its cancellation source and completion task.
 * TilingPanelSession ties the docked tiling dialog to window key and closing events, and on
 * cleanup writes its draft back to the window. TiledOutputRun treats a job as stopped once the
 * window's stop-generation counter moves away from the value it captured.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Resources.Localization;
using SOLROVIA.CalibrationBench;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    private sealed partial class ImportBusyDialogStyle
    {
        public ImportBusyDialog dialog;
        /// <summary>
        /// The signature fits EventHandler, so it can be attached to a dialog event. It ignores
        /// sender and e and styles the captured dialog.
        /// </summary>
        internal void ApplyNoActivateStyle(object sender, EventArgs e) => App.ApplyUiPipelineNoActivateStyle(dialog);
    }

    private sealed class SurfaceGuideSelectionObserver
    {
        public MainWindow window;
        public SelectionManager selection;
        /// <summary>
        /// Passes the captured selection manager, so the window learns which selection changed
        /// without relying on an event sender.
        /// </summary>
        internal void OnSelectionChanged() => window.SurfaceGuideSelectionChanged(selection);
    }

    private sealed class UnprojectedBodyFilter
    {
        public Model document;
        /// <summary>
        /// Groups count as unprojected whatever their projection state. Any other body counts as
        /// unprojected when it has no valid projection in the captured document.
        /// </summary>
        internal bool IsUnprojected(Body body) => body.Shape is Group2D || !ThreeDWorkflowState.HasValidProjection(body, document);
    }

    private sealed class NormalThreeDTargetGuard
    {
        public MainWindow window;
        public Model document;
        public Body target;
        /// <summary>
        /// All five conditions must hold. The comparisons are by reference, so a reloaded document
        /// or a different body instance makes the guard stale.
        /// </summary>
        internal bool IsStillCurrent() =>
            window.IsNormalThreeDMarkModeActive &&
            !LaserOperationLaunchGate.IsHeld &&
            !window._surfaceGuideEditingLocked &&
            ReferenceEquals(InteractiveContext.Current?.Document, document) &&
            ReferenceEquals(window.ThreeDProjectionTarget.SelectedItem, target);
        internal bool HasValidProjection(Body body) => ThreeDWorkflowState.HasValidProjection(body,document);
        /// <summary>
        /// True only when the engraving's 3D model is a CustomBackingModel whose target Guid is the
        /// captured target's. Non-engravable shapes and other models give false.
        /// </summary>
        internal bool IsBackingFor(Body body) =>
            body.Shape is IEngravable engravable &&
            engravable.Engraving.Model3D is CustomBackingModel model &&
            model.TargetBodyGuid == target.Guid;
    }

    private sealed class AdditionalOutputHistoryPreparation
    {
        public AutoTextMarkingState state;
        public List<MarkOutputAttribution> plans;
        public CancellationToken ct;
        /// <summary>
        /// Merges every collected plan into one attribution before preparing history, so the state
        /// sees a single combined output.
        /// </summary>
        internal void Prepare() => state.PrepareAdditionalOutputHistory(MarkOutputAttribution.Combine(plans), ct);
    }

    private sealed class SurfaceMappingExclusion
    {
        public SurfaceMappingOptions selected;
        /// <summary>
        /// Uses Equals, so options equal in value to the selected one are excluded too, not only
        /// the same instance.
        /// </summary>
        internal bool IsOther(SurfaceMappingOptions o) => !o.Equals(selected);
    }

    private sealed class BoardConnectionCheck
    {
        public SOLROVIALaserHardwareService service;
        /// <summary>
        /// A null epoch means none was captured, and then the epoch test below fails whenever a
        /// service exists.
        /// </summary>
        public (long, bool)? epoch;
        public LaserBoardConnection board;
        internal bool IsStillConnected()
        {
            // Without a SOLROVIA service there is no epoch to compare, so the live link and device
            // heartbeat are checked instead.
            if (service == null)
                return board.Service.IsConnectedLive && board.Service.IsDeviceAlive;
            var current = service.CaptureConnectionEpoch();
            // Both parts must match: captured (7, true) against current (8, true) gives false.
            bool sameEpoch = epoch is { } captured && current.Item1 == captured.Item1 && current.Item2 == captured.Item2;
            // Even with an unchanged epoch, the service must still report itself authenticated.
            return sameEpoch && service.IsAuthenticated;
        }
    }

    private sealed class TiledDirectRun
    {
        public bool preview;
        public MainWindow window;
        public LaserBoardConnection board;
        public IReadOnlyList<TELVIBEXPenGroup> groups;
        public CancellationTokenSource cancellation;
        public bool loop;
        public bool? builtinRedLightMode;
        public bool previewXyOnly;
        public IDisposable routedLease;
        public Action<Exception> recordOutcomeFailure;
        public TaskCompletionSource completion;

        /// <summary>
        /// Whatever path the run takes, the finally block clears the window's cancellation slot,
        /// disposes the source and completes the task that callers await.
        /// </summary>
        internal async Task RunAsync()
        {
            try
            {
                // A false result means no lease was granted. The busy text then goes to the
                // outcome recorder if one is set, otherwise to a warning.
                if (!await LaserOperationLaunchGate.TryRunWithLeaseAsync(TilingText.T("Title"), preview ? LaserOperationCapability.ExtensionAxisPreview : LaserOperationCapability.ExtensionAxisProduction, ExecuteWithLeaseAsync, routedLease))
                {
                    if (recordOutcomeFailure != null)
                        recordOutcomeFailure(new InvalidOperationException(TilingText.T("Busy")));
                    else
                        Messages.Warning(TilingText.T("Busy"));
                }
            }
            catch (OperationCanceledException exception) when (cancellation.IsCancellationRequested)
            {
                // This only catches cancellations while this run's own source is cancelled. Such a
                // cancellation is reported only when TiledMarkingErrorText turns it into a
                // failure. Other cancellations fall through to the general handler below.
                if (recordOutcomeFailure != null && TiledMarkingErrorText.CancellationFailure(exception) is { } failure)
                    recordOutcomeFailure(failure);
            }
            catch (Exception exception)
            {
                // Without a recorder, the window's normal 3D hardware failure handler reports the
                // error, told whether it was a preview.
                if (recordOutcomeFailure != null)
                    recordOutcomeFailure(exception);
                else
                    window._HandleNormalThreeDHardwareFailure(exception, preview);
            }
            finally
            {
                // The reference check stops this run from clearing the slot after a newer run has
                // put its own source there.
                if (ReferenceEquals(window._TiledDirectCancellation, cancellation)) window._TiledDirectCancellation = null;
                cancellation.Dispose();
                completion.TrySetResult();
            }
        }

        internal async Task ExecuteWithLeaseAsync(IDisposable lease)
        {
            // Throws while a manual calibration session is active. RunAsync then handles that as a
            // failure.
            ManualCalibrationSessionScope.ThrowIfActive();
            // The preview flag picks the path. Production hands ExecuteTiledProductionRunAsync a
            // round delegate, which receives the output and completed callbacks and passes them
            // on.
            if (preview)
                await window.ExecuteTiledPreviewAsync(board, groups, lease, cancellation.Token, loop, builtinRedLightMode, previewXyOnly);
            else
                await window.ExecuteTiledProductionRunAsync((output, completed) =>
                    window.ExecuteTiledNormalThreeDProcessingRoundAsync(board, groups, lease, cancellation.Token, null, completed, output, null, null), false);
        }
    }

    private sealed class TilingArtworkObserver
    {
        public MainWindow window;
        public Model document;

        internal void Observe() => window.ObserveTilingArtwork(document);

        /// <summary>
        /// Uses the window's current _tilingArtworkDocument, not the captured document, so it hits
        /// whichever document is observed when the call is made.
        /// </summary>
        internal void Invalidate(string reason) => window.InvalidateTilingArtwork(window._tilingArtworkDocument, reason);
    }

    private sealed class TilingPanelSession
    {
        public Model document;
        public MainWindow window;
        public TiledMarkingPlan displayedPlan;
        public TiledMarkingDialog dialog;
        public bool cleaned;
        public KeyEventHandler keys;
        public CancelEventHandler closing;

        internal async Task RunAsync(TiledMarkingPlan plan, TiledMarkingSettings runSettings, bool preview, Action<int,int> progress, CancellationToken ct)
        {
            // Checks before every run that the panel's document is still active and no 2.5D
            // extension axis or rotary window is active.
            if (!ReferenceEquals(document, InteractiveContext.Current?.Document) || window.IsExtensionAxis25DActive || window.IsRotaryAxisWindowActive)
                throw new InvalidOperationException(TilingText.T("PanelArtworkChanged"));
            await window.RunTiledMarkingAsync(plan, runSettings, preview, progress, ct);
        }

        internal void UpdateViewport(TiledMarkingPlan plan, int index, TiledMarkingSettings draft)
        {
            // A null plan clears the viewport artwork and still remembers a non-null draft for the
            // document. displayedPlan stays unchanged.
            if (plan == null)
            {
                TiledMarkingViewportState.InvalidateArtwork();
                if (draft != null)
                    TiledMarkingViewportState.RememberSavedDraft(document, draft);
                return;
            }
            // The fourth argument is true only for the first plan shown in this session, because
            // displayedPlan is assigned afterwards.
            TiledMarkingViewportState.Update(document, plan, index, displayedPlan == null, draft);
            displayedPlan = plan;
        }

        internal double OpenLensSettings(System.Windows.Window owner)
        {
            // Without permission, returns the current field size unchanged. Otherwise, after the
            // modal dialog closes, it refreshes the field and the processing bar and returns the
            // possibly changed size.
            if (!UserSession.EnsurePermission(UserPermission.LensSettings, owner))
                return window._CurrentThreeDFieldSize;
            new LensSettingsDialog { Owner = owner }.ShowDialog();
            window.RefreshNormalThreeDFieldFromRuntimeSettings(true, true);
            window.Docking?.RefreshProcessingBarMode();
            return window._CurrentThreeDFieldSize;
        }

        internal void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys that are already handled, are not window gestures, or arrive while the docked
            // content is hidden are left alone.
            if (e.Handled || !MachiningShortcutRouting.AcceptsWindowGesture(e.Key, Keyboard.Modifiers))
                return;
            if (dialog.DockedContent?.IsVisible != true)
                return;
            // Escape, F1 and F2 count as handled only if the window's tiled shortcut handler
            // reports success. F5 is marked handled even when Docking is null.
            if (e.Key is Key.Escape or Key.F1 or Key.F2)
            {
                e.Handled = window.TryHandleTiledPanelShortcut(e.Key);
                return;
            }
            if (e.Key == Key.F5)
            {
                window.Docking?.HideMachiningSettings();
                e.Handled = true;
            }
        }

        internal void OnClosing(object sender, CancelEventArgs e)
        {
            // While an operation runs, the window stays open and the operation is asked to cancel.
            // A later close goes through once no operation is active.
            if (e.Cancel || !dialog.HasActiveOperation)
                return;
            dialog.CancelDockedOperation("window closing");
            e.Cancel = true;
        }

        internal void HideMachiningSettings() => window.Docking.HideMachiningSettings();

        internal void RefreshArtwork() => window.RefreshTilingArtwork(dialog, document);

        /// <summary>
        /// Safe to call repeatedly. Handlers are always unhooked, but window state is touched only
        /// if this dialog is still the window's panel, so a stale session leaves a newer panel
        /// alone.
        /// </summary>
        internal void Cleanup()
        {
            if (cleaned)
                return;
            cleaned = true;
            window.PreviewKeyDown -= keys;
            window.Closing -= closing;
            if (!ReferenceEquals(window._TilingPanel, dialog))
                return;
            if (window._TilingPanelDocument != null)
            {
                // Prefers the draft captured at close. Remove before Add replaces any existing
                // entry instead of throwing on a duplicate key.
                TiledMarkingEditorDraft draft = dialog.ClosedEditorDraft ?? dialog.CaptureEditorDraft();
                window._TilingDrafts.Remove(window._TilingPanelDocument);
                window._TilingDrafts.Add(window._TilingPanelDocument, draft);
            }
            window._TilingPanel = null;
            window._TilingPanelCleanup = null;
            window._TilingPanelDocument = null;
            window._TilingPositionUpdated = null;
            window._TilingEvidenceUpdated = null;
        }
    }

    private sealed class TiledMotionSafety
    {
        public LaserBoardConnection board;
        public bool preview;
        public TiledMarkingSettings settings;
        public MainWindow window;

        /// <summary>
        /// Every move needs TilingSafety. Calibration moves also need the captured datum device id
        /// to match the board's identity, ignoring case.
        /// </summary>
        internal bool IsSafe() => TilingSafety(board, preview) && (!settings.IsCalibrationMove || string.Equals(settings.CapturedDatumDeviceId, TiledDatumDeviceIdentity(board), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Any service other than SOLROVIA is treated as unsafe. The second argument is true for
        /// production and false for preview.
        /// </summary>
        internal bool IsInputSafe(ushort inputs) => board.Service is SOLROVIALaserHardwareService service && service.IsTiledMotionInputSafe(inputs, !preview);

        /// <summary>
        /// Forwards evidence paths and positions to the window callbacks when present. Positions
        /// are first mapped from device to positioning coordinates.
        /// </summary>
        internal void OnDiagnostic(CC3DXYDiagnostic diagnostic)
        {
            if (diagnostic.EvidencePath != null)
                window._TilingEvidenceUpdated?.Invoke(diagnostic.EvidencePath);
            if (diagnostic.Position is { } position)
                window._TilingPositionUpdated?.Invoke(settings.Positioning.MapFromDevice(position));
        }
    }

    private sealed class VariableBatchCommit
    {
        /// <summary>
        /// Makes Commit run its body once, however often it is called.
        /// </summary>
        public bool committed;
        public TiledVariableBatchSource.Prepared variable;
        public Action marked;

        internal void Commit(MarkOutputAttribution output)
        {
            if (committed)
                return;
            committed = true;
            try
            {
                variable?.Commit(output);
            }
            finally
            {
                // Runs even if the variable commit throws. When variable is null, only this step
                // runs.
                marked();
            }
        }
    }

    private sealed class TiledBatchExecution
    {
        public MainWindowProcessingParameterBar processingBar;
        public Func<Action<MarkOutputAttribution>, Action<int>, Task> execute;
        internal TimeSpan? ActiveElapsed() => processingBar?.TiledActiveElapsed;
    }

    private sealed class TiledBatchCounter
    {
        public int passesPerCopy;
        public int countedCopies;
        public TiledBatchExecution execution;
        internal Task ExecuteAsync(Action<MarkOutputAttribution> observeOutput, Action<int> completeCopies)
        {
            return execution.execute(output =>
            {
                // Keeps the pass count of the latest output, defaulting to 1 when the output or
                // its count is null.
                passesPerCopy = output?.MarkingPasses ?? 1;
                observeOutput(output);
            }, completeCopies);
        }
        internal void CompleteCopies(int copies)
        {
            // copies is a running total, so only the difference since the last call is recorded.
            // With 2 passes per copy, calls with 3 and then 5 record 3 copies / 6 passes, then 2
            // copies / 4 passes.
            int addedCopies = copies - countedCopies;
            countedCopies = copies;
            // Widening to long before multiplying keeps large counts from overflowing int.
            long completedPasses = (long)addedCopies * passesPerCopy;
            // Invoke runs the record on the bar's dispatcher and waits for it. Nothing is recorded
            // when there is no bar.
            execution.processingBar?.Dispatcher.Invoke(() =>
                execution.processingBar.RecordTiledBatchCompletion(addedCopies, completedPasses));
        }
    }

    private sealed class PreviewFailureCapture
    {
        public Exception previewFailure;

        internal void Record(Exception failure) => previewFailure = failure;

        internal Exception Get() => previewFailure;
    }

    private sealed class PreparedStartAdoption
    {
        public Model document;
        public TiledMarkingSettings expected;
        public TiledMarkingSettings settings;
        public MainWindow window;

        internal void Adopt()
        {
            // The open panel is updated only when the viewport state accepts the prepared start
            // and the panel shows this same document.
            if (!TiledMarkingViewportState.AdoptPreparedStart(document, expected, settings))
                return;
            if (ReferenceEquals(window._TilingPanelDocument, document))
                window._TilingPanel?.AdoptPreparedStart(settings);
        }
    }

    private sealed partial class TiledOutputRun
    {
        public MainWindow window;
        public LaserBoardConnection currentBoard;
        public NormalThreeDCompilationContext context;
        public LaserPhysicalType laserType;
        public TiledMarkingSettings settings;
        public IDisposable lease;
        public bool preview;
        public string expectedPath;
        public long? continuedGeneration;
        public MarkOutputAttribution.Collector completedSources;
        public bool markReported;
        public Action<MarkOutputAttribution> completedOutput;
        public Action marked;
        public TiledMarkingPlan plan;
        public Action<int,int> progress;
        public long stopGeneration;
        public string expectedIdentity;
        public CC3DStartRecovery recovery;

        /// <summary>
        /// A volatile read of the window's counter. The run stops being current once the counter
        /// differs from the generation captured at its start.
        /// </summary>
        internal bool IsCurrentGeneration() => stopGeneration == Volatile.Read(in window._tiledOutputStopGeneration);
        internal void ThrowIfStopped(CancellationToken token)
        {
            // Token cancellation is checked first. A generation mismatch then throws
            // OperationCanceledException carrying the same token.
            token.ThrowIfCancellationRequested();
            if (stopGeneration != Volatile.Read(in window._tiledOutputStopGeneration))
                throw new OperationCanceledException("The tiled job was stopped.", token);
        }
    }
}
