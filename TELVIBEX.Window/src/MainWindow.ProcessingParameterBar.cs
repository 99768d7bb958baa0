/*
 * Starts red-pointer outline guidance on several laser boards in a multi-head layout, along two
 * routes. The CC3D route builds one zero-power pen group of 3D outline tracks and runs it through
 * a session under the laser launch gate until cancelled. It then releases the gate and completes a
 * task that other code can await. The other route tiles a flat outline over the layout and starts
 * the red light on each board from a background task. Both routes share the _redLightLaunching
 * flag and the mark-run checks. Each ends by starting a mark if the progress dialog's hotkey asked
 * for one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Occt;
using SOLROVIA.CalibrationBench;

namespace TELVIBEX.Window;

public partial class MainWindowProcessingParameterBar : UserControl
{
    private enum ProcessingOptionsLayout
    {
        Inline,
        BatchInline,
        Overflow
    }

    private async Task StartCC3DMultiHeadRedLightAsync(IReadOnlyList<LaserBoardConnection> boards, MultiHeadLayout layout)
    {
        // Refuses while manual calibration is open. The same condition is checked again inside the
        // try by ThrowIfActive, where it becomes a message through the catch.
        if (ManualCalibrationSessionScope.IsActive)
        {
            ShowInfo("正在手动校正，请先完成或关闭校正窗口。");
            return;
        }
        // A non-null cancellation source means a CC3D preview is running. _redLightLaunching stays
        // true from just before ExecuteAsync until the finally block, so a second click in either
        // state is silently ignored.
        if (_cc3dMultiHeadPreviewCancellation != null || _redLightLaunching) return;

        // The gate is only tried when no mark run is active. An active run or a failed TryAcquire
        // both leave owner null and show the blocked-by-marking message. On success this method
        // owns the guard and releases it in the finally.
        IDisposable? owner =
            Volatile.Read(ref _activeMarkRun) == null && LaserOperationLaunchGate.TryAcquire(
                Tr.T("PpBar_RedLight"),
                LaserOperationCapability.RedLight,
                out IDisposable guard)
                ? guard
                : null;
        if (owner == null)
        {
            ShowInfo(Tr.T("MW_RedLightBlockedByMarking"));
            return;
        }

        CancellationTokenSource? stop = null;
        ProcessingProgressDialog? progressDialog = null;
        Task run = Task.CompletedTask;
        // The task is published before any work, so callers await the whole preview including
        // cleanup. RunContinuationsAsynchronously keeps their continuations from running inline
        // inside TrySetResult in the finally.
        var previewTaskSource = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _cc3dMultiHeadPreviewTask = previewTaskSource.Task;
        Exception? failure = null;
        try
        {
            // Keyed by StableId, ignoring case. Add throws if two boards share an id, and the
            // outer catch shows that as a message.
            var boardSettings = new Dictionary<string, ConfigParametersSettings>(
                StringComparer.OrdinalIgnoreCase);
            ManualCalibrationSessionScope.ThrowIfActive();
            ConfigParametersSettings activeSettings =
                AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings")
                ?? new ConfigParametersSettings();
            foreach (LaserBoardConnection board in boards)
            {
                // The active board uses the local settings just loaded. Every other board must
                // already have a saved profile, or the run stops and asks for that board's profile
                // to be saved.
                ConfigParametersSettings? settings = ReferenceEquals(board, BoardManager.ActiveBoard)
                    ? activeSettings
                    : BoardConfigProfileStore.LoadExisting(board);
                if (settings == null)
                {
                    throw new InvalidOperationException(
                        AxisSettingsText.F("MultiHeadSaveBoardProfile", board.DisplayName));
                }
                boardSettings.Add(board.StableId, settings.ResolveRuntimeSettings());
            }

            MainWindow.Cc3dMultiHeadSession session =
                ResolveModeOwner().CreateMultiHeadCc3dSession(boards, layout, boardSettings);
            List<Body> bodies = GetTargetBodiesForRedLight(true);
            if (bodies.Count == 0)
            {
                throw new InvalidOperationException(Tr.T("MW_DocEmptyNoPreview"));
            }

            var runtimeSettings = activeSettings.ResolveRuntimeSettings();
            // Offsets 0,0 and scales 1,1 trace the outline exactly as built, unlike the other
            // route, which applies the configured offset and scale.
            List<LaserTrack> outline = RedLightPreviewHelper.BuildNormalThreeDOutlineTracks(
                runtimeSettings.RedLightStyle,
                bodies,
                0,
                0,
                1,
                1);
            // Clamped to at least 1 mm/s, so a configured 0 becomes 1. The same value serves for
            // both marking and jumping.
            double speed = Math.Max(1, runtimeSettings.RedLightSpeedMmPerSec);
            foreach (LaserTrack track in outline)
            {
                track.MarkSpeed = track.JumpSpeed = speed;
                track.JumpDelay = track.MarkDelay = track.PolyDelay = track.LaserOnDelay =
                    track.LaserOffDelay = 0;
                track.Passes = 1;
                track.IsDotMode = track.AdjustPowerByGray = track.IsPointCloud = false;
            }
            // PowerPercent 0 keeps the source dark while the heads still trace the outline in Mark
            // mode.
            var groups = new List<TELVIBEXPenGroup> {
                new() {
                    Label = "CC3D multi-head red-pointer outline",
                    PowerPercent = 0,
                    SpeedMmPerS = speed,
                    JumpSpeedMmPerS = speed,
                    FrequencyHz = 20000,
                    PulseWidthUs = 1,
                    ContinuousWave = false,
                    LaserOnDelayUs = 0,
                    EndWaitUs = 0,
                    Tracks = outline
                }
            };
            // Either continuous box enables looping. In loop mode ExecuteAsync repeats until stop
            // is cancelled.
            bool loop = RedLightContinuous.IsChecked == true || ContinuousProcessing.IsChecked == true;
            stop = new CancellationTokenSource();
            _cc3dMultiHeadPreviewCancellation = stop;
            _redLightLaunching = true;
            run = session.ExecuteAsync(groups, CC3DExecutionMode.Mark, owner, stop.Token,
                loop);

            // The dialog's stop button and the mark-hotkey transition both cancel the same token.
            // That ends run through the cancellation catch below.
            progressDialog = ShowProgressDialog(
                Tr.T("MultiHead_RedLightGuiding"),
                () => stop?.IsCancellationRequested == true,
                () => stop?.Cancel(),
                () => boards.All(board => GetLaserSourceReadyForProgress(board.Service)),
                enableMarkHotkey: true,
                markTransitionStopAction: () => stop?.Cancel());
            try
            {
                await run;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                // 用户停止红光是正常路径，不能弹起动异常。
            }
        }
        catch (Exception exception)
        {
            // Cancels and drains any started run before reporting, so the message appears after
            // the heads stop. If the failure came before ExecuteAsync, run is still the completed
            // placeholder.
            failure = exception;
            stop?.Cancel();
            try { await run; } catch { }
            ShowInfo(failure.Message);
        }
        finally
        {
            // The run is stopped and awaited before the gate is finished and released. The flags
            // are cleared before the preview task completes, so anyone awaiting it sees a fully
            // idle state.
            stop?.Cancel();
            try { await run; } catch { }
            await LaserOperationLaunchGate.FinishAsync(owner);
            _redLightLaunching = false;
            _cc3dMultiHeadPreviewCancellation = null;
            stop?.Dispose();
            owner.Dispose();
            previewTaskSource.TrySetResult();
        }
        // Runs after the gate is released, so the mark started by the hotkey can acquire it.
        if (progressDialog?.MarkRequestedByHotkey == true) OnMarkClick(this, null);
    }

    private async Task StartMultiHeadRedLightAsync(
        IReadOnlyList<LaserBoardConnection> targets,
        MultiHeadLayout layout)
    {
        if (_redLightLaunching)
        {
            // 先发停启动会在 await 中短暂保持标志；只允许这一帧再次点击忽略，忙碌时仍允许切换。
            return;
        }

        // An enabled saved layout must cover the targets' StableIds. A null or empty list gets the
        // same mismatch message.
        if (targets == null || targets.Count == 0 || !MultiHeadLayoutStore.HasEnabledLayoutFor(targets.Select(board => board.StableId).ToArray()))
        {
            ShowInfo(Tr.T("MultiHead_Error_LayoutTargetMismatch"));
            return;
        }

        // Works as a toggle: if any target's red light is already on, this click stops them
        // instead.
        if (targets.Any(board => board.Service.IsRedLightRunning))
        {
            StopMultiHeadRedLight(targets);
            return;
        }

        // Blocked while the gate is held, a mark run is active, a board is marking or processing,
        // or a stop-before-mark request is pending.
        if (LaserOperationLaunchGate.IsHeld || Volatile.Read(ref _activeMarkRun) != null ||
            targets.Any(board => board.Service.MarkLoopBusy || board.Service.IsProcessing) ||
            Volatile.Read(ref _redLightStopBeforeMarkPending) != 0)
        {
            ShowInfo(Tr.T("MW_RedLightBlockedByMarking"));
            return;
        }

        string validation = MultiBoardMarkCoordinator.ValidateTargets(targets);
        if (!string.IsNullOrWhiteSpace(validation))
        {
            ShowInfo(validation);
            return;
        }

        bool loop = ContinuousProcessing.IsChecked == true || RedLightContinuous.IsChecked == true;
        bool selectedOnly = SelectionProcessing.IsChecked == true;
        List<Body> bodies = GetTargetBodiesForRedLight(false);
        if (bodies.Count == 0)
        {
            ShowInfo(selectedOnly
                ? Tr.T("MW_SelectAtLeastOneShape")
                : Tr.T("MW_DocEmptyNoPreview"));
            return;
        }

        ConfigParametersSettings active =
            AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings")
            ?? new ConfigParametersSettings();
        var boardConfigs = new Dictionary<string, ConfigParametersSettings>(
            StringComparer.OrdinalIgnoreCase);
        foreach (LaserBoardConnection board in targets)
        {
            // Other boards load their profile, or get one created from the active settings. A
            // resolved external config file replaces the settings before calibration is pushed to
            // the board.
            ConfigParametersSettings settings = ReferenceEquals(board, BoardManager.ActiveBoard)
                ? active
                : BoardConfigProfileStore.LoadOrCreate(board, active);
            settings = settings.ResolveExternalConfigFile() ?? settings;
            try
            {
                board.Service.Calibration = settings.ToCalibrationParams();
            }
            catch (Exception exception)
            {
                // One board's calibration failure aborts the whole start. Boards earlier in the
                // loop keep the calibration already assigned.
                ShowInfo(Tr.F(
                    "MultiHead_Error_BoardCalibration",
                    board.DisplayName,
                    OperatorErrorText.Format(exception)));
                return;
            }

            boardConfigs[board.StableId] = settings;
        }
        List<Pnt> outline;
        try
        {
            // Offset and scale are applied once to the whole outline, before the outline is split
            // between heads.
            outline = RedLightPreviewHelper.BuildOutline(
                active.RedLightStyle,
                bodies,
                active.RedLightOffsetXMm,
                active.RedLightOffsetYMm,
                active.RedLightScaleX,
                active.RedLightScaleY);
        }
        catch (Exception exception)
        {
            ShowInfo(Tr.F("MW_RedLightStartException", OperatorErrorText.Format(exception)));
            return;
        }
        if (outline.Count < 2)
        {
            ShowInfo(Tr.T("MW_RedLightNoOutlineBox"));
            return;
        }
        // The outline is wrapped as one pen group with one track, so the planner splits it into
        // per-head jobs as it would a mark job.
        MultiHeadTilePlan plan =
            MultiHeadTilingPlanner.Plan(layout, new List<TELVIBEXPenGroup> {
                new()
                {
                    Label = "Multi-head red-light outline",
                    Tracks = new List<LaserTrack> { new() { Points = outline } }
                }
            });
        if (!plan.IsValid)
        {
            ShowInfo(MultiHeadPlanMessageFormatter.Describe(plan));
            return;
        }
        string diagnosticId = MarkPipelineTimingLog.NewOperationId("multi-head-red-light");
        _activeRedLightDiagnosticId = diagnosticId;
        _activeRedLightTargets = targets.ToArray();
        _redLightLaunching = true;
        string? launchError = null;
        // Fire/broadcast/wait is a Layer-7 socket protocol and can take several
        // seconds. Keep it off the WPF dispatcher; otherwise a successful red-light
        // launch still freezes the title/toolbar until every TCP command replies.
        Task<bool> launchTask = Task.Run(() =>
        {
            try
            {
                // Each board traces the outline part that the plan gives its head.
                string? result = MultiBoardMarkCoordinator.TryCreateStitchedAssignments(
                    targets, plan, out var assignments);
                // Each assignment's tracks are flattened into one point list, and lists under two
                // points are skipped. ??= keeps only the first failure, and the loop goes on
                // starting the remaining boards.
                foreach (var assignment in assignments)
                {
                    var points = assignment.Job.Groups.SelectMany(group => group.Tracks)
                        .SelectMany(track => track.Points).ToList();
                    if (points.Count >= 2 && !assignment.Board.Service.StartRedLight(points, true, loop))
                        result ??= Tr.T("MW_RedLightStartFailed") + " " + assignment.Board.DisplayName;
                }
                // Written on the pool thread but read only after awaiting launchTask, which orders
                // the read after the write.
                launchError = result;
                return result == null;
            }
            catch (Exception exception)
            {
                launchError = OperatorErrorText.Format(exception);
                return false;
            }
        });
        // A volatile write, so other code can find and await the launch in progress.
        Volatile.Write(ref _redLightLaunchTask, launchTask);

        ProcessingProgressDialog? progressDialog = null;
        // The dialog is shown only in loop mode. It finishes once no target reports its red light
        // running, and both of its stop actions stop all targets.
        if (loop)
        {
            progressDialog = ShowProgressDialog(
                Tr.T("MultiHead_RedLightGuiding"),
                () => !targets.Any(board => board.Service.IsRedLightRunning),
                () => StopMultiHeadRedLight(targets, true),
                () => targets.All(board => GetLaserSourceReadyForProgress(board.Service)),
                enableMarkHotkey: true,
                true,
                false,
                markTransitionStopAction: () => StopMultiHeadRedLight(targets, true),
                diagnosticOperationId: diagnosticId);
        }
        bool started;
        started = await launchTask;
        // Cleared only after the background launch finishes, so the guard at the top ignores
        // clicks for that whole time.
        _redLightLaunching = false;
        MarkPipelineTimingLog.Write(
            diagnosticId, "Completed", "MultiHeadRedLight.UserFlow",
            status: started ? "Started" : "Failed",
            data: new Dictionary<string, object?> {
                ["boardCount"] = targets.Count,
                ["headJobCount"] = plan.Jobs.Count,
                ["loop"] = loop
            });
        // On failure the stored targets are emptied and the first recorded error is shown.
        if (!started)
        {
            _activeRedLightTargets = Array.Empty<LaserBoardConnection>();
            ShowInfo(launchError ?? Tr.T("MW_RedLightStartFailed"));
        }
        if (progressDialog?.MarkRequestedByHotkey == true) OnMarkClick(this, null);
    }
}
