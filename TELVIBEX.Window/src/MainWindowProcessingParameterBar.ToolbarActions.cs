namespace TELVIBEX.Window;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Resources.Localization;
using GravityLabel = TELVIBEX.Resources.Localization.Tr;
using TELVIBEX.Laser.Protocol;

public partial class MainWindowProcessingParameterBar : UserControl
{
    /// <summary>
    /// Starting with completed tasks means these fields can be awaited before any launch has
    /// happened.
    /// </summary>
    private Task _cc3dMultiHeadPreviewTask = Task.CompletedTask;
    private readonly MarkingPreviewTransition _cc3dPreviewToMark = new();
    private Task<bool> _redLightLaunchTask = Task.FromResult(false);
    private IReadOnlyList<LaserBoardConnection> _activeMarkTargets = [];
    private IReadOnlyList<LaserBoardConnection> _activeRedLightTargets = [];
    private ProcessingBarSettings _settings = new();
    private LifetimeStatistics _lifetimeStats = new();
    private readonly object _persistPendingLock = new();
    private readonly AutoResetEvent _persistSignal = new(false);
    private readonly ManualResetEventSlim _persistIdle = new(true);
    private readonly PausableElapsedClock _markExecutionClock = new();
    // Bar thread only: monotonic elapsed last published for Current / Accumulated run displays.
    private readonly object _markTimerStateLock = new();
    private long _markExecutionReportedTicks = -1;
    /// <summary>
    /// Yields null when keyboard focus is not a DependencyObject.
    /// </summary>
    internal Func<DependencyObject> MarkHotkeyFocusResolver { get; set; } = () => Keyboard.FocusedElement as DependencyObject;

    public MainWindowProcessingParameterBar()
    {
        InitializeComponent();
        NormalThreeDTrajectoryPreviewButton = null;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// 所有模式统一的播放按钮状态。
    /// </summary>
    internal bool CanPreviewFromToolbar
    {
        get
        {
            if (IsActive25DMode()) return Preview25DButton.IsEnabled;
            // Rotary mode must not fall through to the main-window path, which ignores the
            // rotary workflow and leaves the preview button incorrectly enabled.
            if (IsActiveRotaryAxisMode())
                return AppCommands.ActiveRotaryWorkflow?.CanPreviewFromToolbar == true;

            MainWindow owner = ResolveModeOwner();
            // The tiled-panel owner overrides the workspace mode.
            if (owner?.IsTiledPanelOwnerActive == true)
                return owner.CanPreviewTiledFromToolbar;

            MarkingWorkspaceMode? workspace = owner?.CurrentMarkingWorkspace;
            // A null owner gives no workspace, so the result is false. Inside the switch the owner
            // is therefore non-null.
            return workspace.HasValue && workspace.GetValueOrDefault() switch
            {
                MarkingWorkspaceMode.None or MarkingWorkspaceMode.ThreeD => owner.IsNormalThreeDMarkModeActive,
                // 多头只能运行自身的 Layout Preview，不能借用普通 TA3。
                MarkingWorkspaceMode.MultiHead => !MainWindow.IsMultiHeadWorkspaceBusy,
                // 多文件的预览语义尚未实现；禁用是当前真实能力。
                MarkingWorkspaceMode.MultiFile => false,
                // 旋转盘不是 TA3 普通预览，由它自己的 effect preview 接管。
                MarkingWorkspaceMode.Rotary => false,
                _ => false
            };
        }
    }

    /// <summary>物理旋转盘预览由旋转盘自己的 token 标识；不要让仅有 TA3 预览的判断停在停止态。</summary>
    internal bool IsToolbarPreviewPlaying => IsActiveRotaryAxisMode()
        && (AppCommands.ActiveRotaryWorkflow?.IsToolbarPreviewPlaying ?? false);

    /// <summary>只在所属 owner 模式中提供旋转/多文件真实可用状态。</summary>
    internal bool? OwnedToolbarPreviewAvailability => IsActive25DMode()
        ? Preview25DButton.IsEnabled
        : IsActiveRotaryAxisMode()
            ? AppCommands.ActiveRotaryWorkflow?.CanPreviewFromToolbar == true
            : ResolveModeOwner()?.IsTiledPanelOwnerActive == true
                ? ResolveModeOwner().CanPreviewTiledFromToolbar
            : null;

    internal string ToolbarPreviewHint
    {
        get
        {
            if (IsToolbarPreviewPlaying)
                return ProcessingActionContent.Text("StopPreview");
            return ResolveModeOwner()?.CurrentMarkingWorkspace switch
            {
                MarkingWorkspaceMode.MultiHead => ProcessingActionContent.Text("LayoutPreview"),
                MarkingWorkspaceMode.MultiFile => ProcessingActionContent.Text("PreviewUnavailable"),
                MarkingWorkspaceMode.Rotary => ProcessingActionContent.Text("EffectPreview"),
                _ => GravityLabel.T("ThreeD_Debug_MarkPreview")
            };
        }
    }

    /// <summary>返回顶部工具栏按钮的逻辑意图，而不是随语言变化的按钮文本。</summary>
    internal (ProcessingAction Red, ProcessingAction Mark) ToolbarActionState
    {
        get
        {
            // Action content already on the buttons takes precedence over all derived state.
            if (RedLightButton.Content is ProcessingActionContent red
                && MarkButton.Content is ProcessingActionContent mark)
                return (red.Action, mark.Action);
            // In multi-file mode a pending mark transition turns both buttons into Stop.
            if (AppCommands.IsMultiFileMarkActive
                && AppCommands.ActiveMultiFileMarkPanel is { } fileMark)
                return (fileMark.IsMarkTransitionPending || fileMark.IsPreviewActive ? ProcessingAction.Stop : ProcessingAction.RedLight,
                    fileMark.IsMarkTransitionPending || (fileMark.HasActiveOperation && !fileMark.IsPreviewActive)
                        ? ProcessingAction.Stop : ProcessingAction.Mark);
            if (IsActive25DMode())
            {
                var relief = TELVIBEX.Interaction.Panels.Relief.ReliefMarkPanelViewModel.Shared;
                return (relief.IsRedLightPreviewing ? ProcessingAction.Stop : ProcessingAction.RedLight,
                    relief.IsMarking ? ProcessingAction.Stop : ProcessingAction.Mark);
            }

            // The prepared mapping gate is a launchable pre-hardware turnaround.
            // Mark/Stop stays engaged until physical hardware starts or the operation is cancelled.
            if (_cc3dPreviewToMark.IsWaiting) return (ProcessingAction.Stop, ProcessingAction.Stop);

            MainWindow owner = ResolveModeOwner();
            MarkRunContext run = Volatile.Read(in _activeMarkRun);
            // Red shows Stop while a hardware preview or a multi-head preview cancellation is
            // live, and Preparing while red light is starting.
            ProcessingAction redState = owner?.IsNormalThreeDHardwarePreviewActive == true || _cc3dMultiHeadPreviewCancellation != null
                ? ProcessingAction.Stop
                : _redLightLaunching ? ProcessingAction.Preparing : ProcessingAction.RedLight;
            // A run that exists but cannot yet be stopped by hotkey shows Preparing, not Mark.
            ProcessingAction markState = owner?.IsNormalThreeDHardwareMarkActive == true
                    || run?.IsStopOrStoppingForHotkey == true
                ? ProcessingAction.Stop
                : run == null ? ProcessingAction.Mark : ProcessingAction.Preparing;
            return (redState, markState);
        }
    }

    /// <summary>
    /// Re-applies the current action without rebuilding the two buttons. Locale, mode and run
    /// state all funnel through here; grayscale PNGs follow the foreground, so only the labels change.
    /// </summary>
    internal void RefreshToolbarActionLabels()
    {
        // When either button holds a ProcessingActionContent, that object presents its own action.
        // Writing string labels here would replace it.
        if (RedLightButton.Content is ProcessingActionContent
            || MarkButton.Content is ProcessingActionContent) return;
        (ProcessingAction redAction, ProcessingAction markAction) = ToolbarActionState;
        // The icon key is built from the enum name, for example "Processing-Stop".
        ProcessingBarIcon.SetKey(RedLightButton, "Processing-" + redAction);
        ProcessingBarIcon.SetKey(MarkButton, "Processing-" + markAction);
        bool fileAction = IsActive25DMode() || AppCommands.IsMultiFileMarkActive;
        string redLabel = redAction == ProcessingAction.RedLight
            ? fileAction ? GravityLabel.T("ThreeD_Bottom_RedLight") : Strings.PpBar_RedLight
            : ProcessingActionContent.Label(redAction, Key.F1);
        string markLabel;
        if (markAction == ProcessingAction.Mark)
            markLabel = fileAction ? GravityLabel.T("ThreeD_Bottom_Mark")
                : ResolveModeOwner()?.IsIn3DMode == true && IsActiveNormalThreeDMode() ? GravityLabel.T("ThreeDWorkflow_F2Mark")
                : Strings.PpBar_Mark;
        else
            markLabel = ProcessingActionContent.Label(markAction, Key.F2);
        // Content is assigned only when the text differs, so repeated refreshes leave unchanged
        // buttons alone.
        if (!Equals(RedLightButton.Content, redLabel)) RedLightButton.Content = redLabel;
        if (!Equals(MarkButton.Content, markLabel)) MarkButton.Content = markLabel;
    }

    /// <summary>工具栏和 F7 的启动/停止语义必须一致。</summary>
    internal void PreviewFromToolbar()
    {
        // The same gate as the toolbar button, so F7 cannot start what the button would refuse.
        if (!CanPreviewFromToolbar) return;
        try
        {
            if (IsActive25DMode()) { TryHandleActive25DPreview(); return; }
            if (IsActiveRotaryAxisMode())
            {
                AppCommands.ActiveRotaryWorkflow?.PreviewFromToolbar();
                return;
            }
            MainWindow owner = ResolveModeOwner();
            if (owner?.IsTiledPanelOwnerActive == true)
            {
                owner.PreviewTiledFromToolbar();
                return;
            }
            if (owner?.CurrentMarkingWorkspace == MarkingWorkspaceMode.MultiHead)
                owner.PreviewMultiHeadLayoutFromToolbar();
            else owner?.TryPreviewNormalThreeDTrajectory();
        }
        catch (Exception ex)
        {
            ShowPreviewInfo(OperatorErrorText.Format(ex));
        }
    }

    internal void StopFromToolbar()
    {
        // Every stop path is issued, not only the one for the current mode.
        if (IsActiveRotaryAxisMode())
            AppCommands.ActiveRotaryWorkflow?.StopToolbarPreview();
        TryStopMarkFromEscape();
        MainWindow owner = ResolveModeOwner();
        owner?.TryStopNormalThreeDHardwarePreview();
        owner?.TryStopNormalThreeDHardwareMark();
    }

    /// <summary>Release/zero may encounter laser/I/O latency. Marking waits for the preview cleanup instead of silently dropping the request.</summary>
    private async Task ResumeCc3dMarkAfterPreviewAsync(Task cleanup)
    {
        MainWindow owner = ResolveModeOwner();
        Model document = InteractiveContext.Current?.Document;
        MarkingWorkspaceMode? workspace = owner?.CurrentMarkingWorkspace;
        long calibrationGeneration = SOLROVIA.CalibrationBench.ManualCalibrationSessionScope.Generation;
        // These values are captured now and compared when cleanup ends. The mark resumes only if
        // the owner, document, mode, workspace and calibration generation are all unchanged.
        // Cleanup errors go to RejectMark.
        Task stopped = _cc3dPreviewToMark.WaitAsync(cleanup,
            () => IsLoaded && ReferenceEquals(ResolveModeOwner(), owner)
                && ReferenceEquals(InteractiveContext.Current?.Document, document)
                && owner?.IsNormalThreeDMarkModeActive == true
                && owner.CurrentMarkingWorkspace == workspace
                && SOLROVIA.CalibrationBench.ManualCalibrationSessionScope.AllowsDocumentStart(calibrationGeneration),
            () => OnMarkClick(this, null),
            error => RejectMark(OperatorErrorText.Format(error)));
        // Raised before and after the wait. While the transition waits, ToolbarActionState reports
        // Stop for both buttons.
        ActionPresentationChanged?.Invoke();
        try { await stopped; }
        finally { ActionPresentationChanged?.Invoke(); }
    }

    /// <summary>
    /// Synchronous shutdown guard: abort the intentionally asynchronous smoothing-mapping
    /// preview before its queued task can observe a disposed dialog/viewport and attempt
    /// recovery. Individual dialogs remain the writers of their persisted settings.
    /// </summary>
    internal bool TryPrepareForWindowClose(bool commitWhenIdle = false)
    {
        Dispatcher.VerifyAccess();
        // Passing true invalidates any restart that is still queued or is in flight.
        CancelPendingMarkRestart(true);
        _cc3dPreviewToMark.Cancel();
        MarkRunContext run = Volatile.Read(in _activeMarkRun);
        // A running mark blocks the close. Stop is requested and the caller must try again after
        // the run ends.
        if (run != null)
        {
            RequestStop(run);
            return false;
        }

        // Mutating MainWindow retains a persistence reference. A negative ShowDialog result
        // therefore leaves this availability-only bar intact unless the save actually committed.
        if (commitWhenIdle) _windowCloseCommitted = true;
        return true;
    }

    /// <summary>Reopen the normal HandleClosing contract after a committed close proves abortive.</summary>
    internal void CancelWindowCloseCommit() => _windowCloseCommitted = false;

    private bool CancelPendingMarkRestart(bool invalidateRunning = false)
    {
        // Exchange hands the pending operation to a single caller, so it is aborted at most once.
        DispatcherOperation pending = Interlocked.Exchange(ref _pendingMarkRestart, null);
        if (pending == null && !invalidateRunning) return false;
        // The generation is bumped even when nothing was pending (invalidateRunning). Any restart
        // queued with the old generation then exits at its own generation check. The method
        // returns true only if a queued operation was actually taken.
        Interlocked.Increment(ref _markRestartGeneration);
        pending?.Abort();
        return pending != null;
    }

    private void QueueMarkRestart(long restartGeneration, long calibrationGeneration)
    {
        Dispatcher.VerifyAccess();
        Window owner = Window.GetWindow(this);
        if (_windowCloseCommitted || !IsLoaded || owner == null
            || restartGeneration != Volatile.Read(ref _markRestartGeneration)) return;
        // Mode/locale/selection notifications coalesce behind one queued continuation. Stopping
        // the path therefore performs exactly one restart after the latest input state.
        DispatcherOperation operation = null;
        operation = Dispatcher.BeginInvoke(() =>
        {
            if (!ReferenceEquals(_pendingMarkRestart, operation)) return;
            _pendingMarkRestart = null;
            // Re-check when the restart runs, because any of these can change while it waits in
            // the queue: the close is committed, the bar is unloaded or moved to another window,
            // the generation is bumped, or another run has already started.
            if (_windowCloseCommitted || !IsLoaded || !ReferenceEquals(owner, Window.GetWindow(this))
                || restartGeneration != Volatile.Read(ref _markRestartGeneration)
                || Volatile.Read(ref _activeMarkRun) != null) return;
            if (SOLROVIA.CalibrationBench.ManualCalibrationSessionScope.AllowsDocumentStart(calibrationGeneration))
                OnMarkClick(this, null);
        });
        _pendingMarkRestart = operation;
    }

    private void InvalidateWrappedMarkPreparation()
    {
        // Raising the revision makes every key built before this point fail to match, even if the
        // document stamp has not changed.
        _wrappedMarkRevision++;
        _wrappedMarkKey = null;
        _wrappedMarkPreparation = null;
        _wrappedMarkBuildCancellation?.Cancel();
        _wrappedMarkBuildCancellation = null;
    }

    private WrappedMarkKey CreateWrappedMarkKey(MainWindow owner, Model document,
        bool selectedOnly, List<Body> bodies, ConfigParametersSettings config)
    {
        UpdateF2PreparationSource(owner, document);
        // Pen maps can change while retaining the input major (nestedStoryId remap).
        _f2PreparationObserver?.RefreshPenStructure();
        return new WrappedMarkKey(document, document.ChangeStamp, _wrappedMarkRevision,
            selectedOnly, bodies, LaserDeviceState.CurrentType, config.MaxSpeedMmPerS,
            config.MinSpeedMmPerS, SelectionSortService.Settings.ReversePath);
    }

    private Task<WrappedMarkResult> GetWrappedMarkPreparation(WrappedMarkKey key, string operation, bool userRequested = false)
    {
        // Clone/group/ungroup then returning to the same input state invalidates other pipelines but
        // leaves this clone's stamp unchanged, so reuse means the full DAG-keyed snapshot still matches.
        if (key.Matches(_wrappedMarkKey) && (!userRequested
            || !(_wrappedMarkPreparation.IsFaulted || _wrappedMarkPreparation.IsCanceled)))
        {
            if (userRequested)
                MarkPipelineTimingLog.Write(operation, "StageCompleted", "Mark.Wrapped.TrajectoryCache", null,
                    _wrappedMarkPreparation.IsCompletedSuccessfully ? "Hit" : "InFlight");
            return _wrappedMarkPreparation;
        }

        // The old build is cancelled before the key is replaced, so at most one build can still
        // produce a result for the current key.
        _wrappedMarkBuildCancellation?.Cancel();
        _wrappedMarkKey = key;
        var cancellation = new CancellationTokenSource();
        _wrappedMarkBuildCancellation = cancellation;
        _wrappedMarkPreparation = BuildWrappedMarkAsync(key, cancellation, operation);
        // This continuation runs only on fault and reads Exception, so an un-awaited faulted build
        // does not raise UnobservedTaskException.
        _ = _wrappedMarkPreparation.ContinueWith(task => task.Exception,
            CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion
            | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        if (userRequested)
            MarkPipelineTimingLog.Write(operation, "StageCompleted", "Mark.Wrapped.TrajectoryCache", null, "Miss");
        return _wrappedMarkPreparation;
    }

    private async Task<WrappedMarkResult> BuildWrappedMarkAsync(WrappedMarkKey key,
        CancellationTokenSource cancellation, string operation)
    {
        CancellationToken token = cancellation.Token;
        try
        {
            // Yielding at Background priority lets pending input and rendering run first. A cancel
            // issued during that time is caught by the next check, before any waiting or capture.
            await Dispatcher.Yield(DispatcherPriority.Background);
            token.ThrowIfCancellationRequested();
            // Builds are serialized. A new pass waits for the previous worker to end and ignores
            // how it ended, so two Build calls never overlap.
            Task<WrappedMarkResult> previous = _wrappedMarkWorker;
            if (previous is { IsCompleted: false })
                try { await previous; } catch { }
            token.ThrowIfCancellationRequested();
            // Switching documents while the guard waits cancels this pass; never capture stale geometry.
            if (!ReferenceEquals(CoreContext.Current?.Document, key.Document)
                || key.ChangeStamp != key.Document.ChangeStamp) throw new OperationCanceledException(token);

            var clock = Stopwatch.StartNew();
            using WrappedMarkGeometrySnapshot snapshot = WrappedMarkGeometrySnapshot.Capture(key.Document, key.Bodies);
            MarkPipelineTimingLog.Write(operation, "StageCompleted", "Mark.Wrapped.Capture", clock.ElapsedMilliseconds, null);
            token.ThrowIfCancellationRequested();
            clock.Restart();
            Task<WrappedMarkResult> worker = Task.Run(() =>
            {
                (List<TELVIBEXPenGroup> groups, MarkBuildStatistics stats) =
                    snapshot.Build(key.LaserType, key.MaxSpeed, key.MinSpeed, key.ReversePath, token);
                return new WrappedMarkResult(groups, stats);
            });
            _wrappedMarkWorker = worker;
            try
            {
                // The worker completes the kernel (bounded zero supplement) without this guard. It
                // is a pure prepared payload, so its late result can only be discarded, never drawn.
                WrappedMarkResult result = await worker;
                // A pass cancelled while the worker ran throws here, so its result is discarded
                // and never returned.
                token.ThrowIfCancellationRequested();
                MarkPipelineTimingLog.Write(operation, "StageCompleted", "Mark.Wrapped.Build", clock.ElapsedMilliseconds,
                    null, GetPenGroupDiagnostics(result.Statistics, key.Bodies.Count));
                return result;
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                // One token is consumed on every loop thread; a cancellation exception can otherwise
                // be observed as TaskCanceled by the waiter but omission for the worker itself.
                throw new OperationCanceledException(token);
            }
            finally { if (ReferenceEquals(_wrappedMarkWorker, worker)) _wrappedMarkWorker = null; }
        }
        finally
        {
            // Same rule for the source: a newer build's CancellationTokenSource is left in the
            // field. This pass's own source is always disposed.
            if (ReferenceEquals(_wrappedMarkBuildCancellation, cancellation)) _wrappedMarkBuildCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>Single entry for PLT/gravity boards from this bar.</summary>
    private TELVIBEX.Laser.Protocol.ILaserHardwareService Svc => TELVIBEX.Laser.Protocol.LaserHardwareServiceFactory.Instance;

    /// <summary>Same object as Svc; use manager names where clearer.</summary>
    private LaserBoardManager BoardManager => TELVIBEX.Laser.Protocol.LaserHardwareServiceFactory.BoardManager;

    /// <summary>Hardware output failed after send/connection preflight while a run was active.</summary>
    internal void RecordNormalThreeDOutputFailure()
    {
        // A failure is recorded only while a run is active. Outside a run it is ignored here.
        if (Volatile.Read(in _activeMarkRun) != null) _hwFailureNotifiedThisRun = true;
    }

    /// <summary>
    /// UI-thread presence is sufficient for "may enter"; mutators must do that same check
    /// synchronously at the beginning of their handler. Document sessions then replace this
    /// coarse gate with their own HistorySession token.
    /// </summary>
    internal static bool IsUiLaserOperationBusy
        => SOLROVIA.CalibrationBench.ManualCalibrationSessionScope.IsActive || IsUiLaserPipelineBusy;

    internal static bool IsUiLaserPipelineBusy
    {
        get
        {
            // With no loaded bar the pipeline reports idle.
            MainWindowProcessingParameterBar bar = Volatile.Read(ref _loadedInstance);
            return bar != null && (Volatile.Read(in bar._activeMarkRun) != null
                || bar._redLightLaunching
                || bar._cc3dPreviewToMark.IsWaiting
                || Volatile.Read(ref bar._redLightStopBeforeMarkPending) != 0);
        }
    }

    internal static ConfigParametersSettings CaptureCurrentCalibrationConfiguration(
        LaserBoardConnection expectedBoard, out long revision)
    {
        // With no Application the thread check is skipped.
        Application.Current?.Dispatcher.VerifyAccess();
        // Throws unless the expected board is the active one and has an applied configuration.
        // Revision is reset to 0 before the throw.
        if (!ReferenceEquals(expectedBoard, LaserHardwareServiceFactory.BoardManager.ActiveBoard)
            || !BoardConfigProfileStore.TryGetAppliedConfiguration(expectedBoard,
                out ConfigParametersSettings configuration, out revision))
        {
            revision = 0;
            throw new InvalidOperationException("当前板卡的设备配置尚未生效，请先在设备设置中确认本机 IO 与激光器配置。");
        }
        return configuration;
    }
}
