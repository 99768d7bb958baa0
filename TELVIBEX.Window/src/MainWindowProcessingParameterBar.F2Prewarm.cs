/*
 * Prepares the F2 marking pipeline in the background while the user is idle, ahead of a mark
 * request. One async method checks a series of gates, notices when a mark run has just ended, and
 * then takes one of two paths. The first path prepares a wrapped-geometry result keyed on the
 * document and selection. The second builds pen groups and awaits the owner's normal F2
 * preparation, logging the timing of each stage. Flags for busy, pending and the previous running
 * state carry over between calls.
 */
using System;
using System.Diagnostics;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Interaction;
using SOLROVIA.CalibrationBench;

namespace TELVIBEX.Window;

public partial class MainWindowProcessingParameterBar : UserControl
{
    #region F2 pipeline prewarming

    private async void PrewarmF2PreparationAsync()
    {
        if (!_f2PrewarmEnabled) return;
        var owner = ResolveModeOwner() as MainWindow;
        var document = CoreContext.Current?.Document;
        UpdateF2PreparationSource(owner, document);
        var requestRunning = _activeMarkRun != null || LaserOperationLaunchGate.IsHeld;
        // This catches the moment a run finishes, and it depends on _f2PreparationWasRunning still
        // holding the previous call's value. Storing the new value only after the comparison keeps
        // that edge detection working.
        if (_f2PreparationWasRunning && !requestRunning)
            ScheduleF2Preparation();
        _f2PreparationWasRunning = requestRunning;
        if (_f2PreparationBusy || requestRunning ||
            InteractiveContext.Current?.WorkspaceController?.IsViewportInputBusy(F2PreparationQuietPeriod) == true) return;
        if (owner is not { IsNormalThreeDMarkModeActive: true, IsTiledOutputActive: false } || document == null ||
            ManualCalibrationSessionScope.IsActive) return;
        var selectionMode = SelectionProcessing.IsChecked == true;
        var selection = selectionMode ? GetSelectedBodies() : GetAllBodies();
        if (_wrappedMarkKey != null)
        {
            // A stored wrapped key is dropped and rescheduled when it no longer matches the
            // document or selection. Either way the method returns here.
            if (!_wrappedMarkKey.IsCurrent(document, selectionMode, selection))
            {
                InvalidateWrappedMarkPreparation();
                ScheduleF2Preparation();
            }
            return;
        }
        // This is a debounce: with no stored key, work waits until the quiet period has passed
        // since the last scheduling.
        if (Stopwatch.GetElapsedTime(_f2PreparationScheduledAt) < F2PreparationQuietPeriod)
            return;
        if (WrappedMarkGeometrySnapshot.CanPrepare(selection))
        {
            // The wrapped path does not require the pending flag. It only clears it so the normal
            // path does not also run.
            _f2PreparationPending = false;
            var settings = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings") ??
                new ConfigParametersSettings();
            var wrappedKey = CreateWrappedMarkKey(owner, document, selectionMode,
                selection, settings.ResolveExternalConfigFile() ?? settings);
            GetWrappedMarkPreparation(wrappedKey,
                MarkPipelineTimingLog.NewOperationId("cc3d-wrapped-idle"), false);
            return;
        }
        if (!_f2PreparationPending) return;
        // The flag is cleared before the exclusion checks. An excluded selection is therefore not
        // retried until something schedules preparation again.
        _f2PreparationPending = false;
        if (selectionMode || ContinuousProcessing.IsChecked == true ||
            selection.Count == 0 || HasDynamicAutoText(selection) || HasAutoRotateHatch(selection) ||
            WrappedMarkGeometrySnapshot.HasWrappedGeometry(selection)) return;
        // Setting this before the await stops overlapping preparations. The finally block resets
        // it after success, cancellation or failure.
        _f2PreparationBusy = true;
        var operation = Stopwatch.StartNew();
        var operationId = MarkPipelineTimingLog.NewOperationId("cc3d-idle-prepare");
        try
        {
            var settings = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings") ??
                new ConfigParametersSettings();
            var groups = MarkJobBuilder.BuildPenGroups(selection, document.Pens,
                LaserDeviceState.CurrentType, settings.MaxSpeedMmPerS, settings.MinSpeedMmPerS,
                true, SelectionSortService.Settings.ReversePath, null, false, null, true);
            if (groups.Count == 0) return;
            var snapshotTask = owner.PrepareNormalF2Async(groups);
            MarkPipelineTimingLog.Write(operationId, "StageCompleted", "CC3D.Idle.Snapshot",
                operation.ElapsedMilliseconds, null, null, null);
            operation.Restart();
            var prepared = await snapshotTask;
            // A null result from PrepareNormalF2Async is logged as Skipped.
            MarkPipelineTimingLog.Write(operationId, "StageCompleted", "CC3D.Idle.Compile",
                operation.ElapsedMilliseconds, prepared == null ? "Skipped" : "Prepared", null, null);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) { MarkPipelineTimingLog.Write(operationId, "StageCompleted", "CC3D.Idle.Compile", operation.ElapsedMilliseconds, "Skipped", null, ex); }
        finally { _f2PreparationBusy = false; }
    }

    #endregion
}
