/*
 * Binds the calibration bench to the main application's active CC3D board and runs trial
 * engravings on it without ever opening its own connection. ConnectAsync snapshots the active
 * board, its configuration and that configuration's revision. RunAsync freezes a plan, compiles it
 * off the UI thread and passes the trace to the trial runner, rechecking board, configuration and
 * session around each await. RunOperationAsync admits one operation at a time under _stateGate;
 * StopAsync cancels it and waits for it, and ReleaseAsync stops it, unsubscribes from manager
 * events and detaches from the scope. HostedCalibrationLog appends JSON lines and swallows its own
 * failures.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;
using TELVIBEX.Window;
using TELVIBEX.Window.SystemParameters;

namespace SOLROVIA.CalibrationBench;

/// <summary>The main application owns the only board connection and hardware service.</summary>
internal sealed class HostedCalibrationDevice : IBenchDevice
{
    private readonly ManualCalibrationSessionScope _scope;
    private readonly Window? _owner;
    private readonly LaserBoardManager _manager;
    private readonly IMm3dCalibrationTrialRunner _runner;
    /// <summary>
    /// Null until ConnectAsync succeeds and cleared again by DisconnectAsync or release; read and
    /// written through Volatile because event handlers and background continuations read it too.
    /// </summary>
    private LaserBoardConnection? _board;
    private ConfigParametersSettings? _configuration;
    /// <summary>
    /// Revision captured together with _configuration; HasPortConfiguration compares it with the
    /// store so a newer applied configuration makes the snapshot stale.
    /// </summary>
    private long _configurationRevision;
    /// <summary>
    /// The single in-flight operation; while set, IsBusy is true and RunOperationAsync refuses
    /// another one.
    /// </summary>
    private OperationState? _operation;
    /// <summary>
    /// Shared by concurrent ReleaseAsync callers and reset to null after a failed release so a
    /// later call can retry.
    /// </summary>
    private Task? _releaseTask;
    private bool _releasing;
    private bool _released;
    /// <summary>
    /// True only during the compile and dispatch part of RunAsync, so board-change events cancel
    /// just that phase.
    /// </summary>
    private bool _trialRunning;
    /// <summary>
    /// A counter rather than a flag because StopAsync calls can overlap, for example from
    /// DisconnectAsync and ReleaseAsync; new operations are refused while it is nonzero.
    /// </summary>
    private int _stopping;
    private readonly object _stateGate = new();

    internal HostedCalibrationDevice(ManualCalibrationSessionScope scope, Window? owner)
    {
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _owner = owner;
        _manager = LaserHardwareServiceFactory.BoardManager;
        // The runner gets IsConfigurationReady as a callback, so it applies the same readiness
        // rule as this class.
        _runner = new Mm3dCalibrationTrialRunner(IsConfigurationReady);
        // Paired with DetachDevice in ReleaseCoreAsync; the two event subscriptions below are
        // removed only there.
        _scope.AttachDevice();
        _manager.ActiveBoardChanged += OnBoardContextChanged;
        _manager.BoardsChanged += OnBoardContextChanged;
    }

    public bool IsBusy { get { lock (_stateGate) return _operation is not null || _releasing || _stopping != 0; } }
    public bool HasBoard => Volatile.Read(ref _board) is not null;
    public bool Connected
    {
        get
        {
            if (!_scope.IsCurrent) return false;
            var values = Volatile.Read(ref _board);
            // The bench counts as connected only while its bound board is still the manager's
            // active, connected board with a SOLROVIA service.
            return values is not null && ReferenceEquals(values, _manager.ActiveBoard) && values.Service is SOLROVIALaserHardwareService && values.IsConnected;
        }
    }
    /// <summary>
    /// Falls back to the board's StableId when its serial number is blank.
    /// </summary>
    public string? Serial { get { var board = Volatile.Read(ref _board); if (board is null) return null; return string.IsNullOrWhiteSpace(board.SerialNumber) ? board.StableId : board.SerialNumber; } }
    public bool IsOfflineSimulation => false;
    /// <summary>
    /// True only while connected, with a snapshot whose captured revision the store still reports
    /// as applied to this board.
    /// </summary>
    public bool HasPortConfiguration => Connected && _configuration is not null && BoardConfigProfileStore.IsAppliedConfigurationCurrent(_board, Interlocked.Read(ref _configurationRevision));
    /// <summary>
    /// Before binding this is the global device type; after binding it comes from the snapshot, so
    /// IsConfigurationReady can catch the two diverging.
    /// </summary>
    internal TELVIBEX.Core.Laser.LaserPhysicalType CurrentLaserType => _configuration is null
        ? TELVIBEX.Core.Laser.LaserDeviceState.CurrentType
        : Mm3dCalibrationPenSnapshot.ResolveType(_configuration.LaserType, _configuration.FiberModel);
    /// <summary>
    /// Conditions are tested in order and the first failing one picks the message, so a lost board
    /// is reported before door, stop-input or laser-ready state.
    /// </summary>
    public string Status => !HasBoard ? "请先在主程序连接并选择板卡。" :
        !Connected ? "板卡已断开或切换。" :
        !HasPortConfiguration ? "正在同步主程序设备配置。" :
        _board!.Service.IsDoorOpen ? "门禁未就绪" :
        _board!.Service.IsDb25StopInterlockLatched ? "停止输入有效" :
        !_board!.Service.IsLaserReady ? "激光器未就绪" : "已绑定主程序当前 CC3D 板卡";
    public string PortSummary
    {
        get
        {
            var settings = _configuration;
            if (settings is null) return "请先在主程序设备设置中确认本机 IO 配置。";
            // Formats an input role as its port index plus polarity, for example port 3
            // active-high gives "IN3 高有效"; a null role or null port index gives the unused text.
            string Input(PortRole? input) => input?.PortIndex is { } port
                ? "IN" + port + (input.ActiveHigh ? " 高有效" : " 低有效")
                : "未使用";
            // Stop masks print as four hex digits, so a mask of 0x12 shows as 0012.
            return $"门禁：{Input(settings.DoorInput)}；就绪：{Input(settings.LaserReadyInput)}；停止高/低掩码 {settings.StopIoHighMask:X4}/{settings.StopIoLowMask:X4}";
        }
    }

    public string[] Enumerate()
    {
        RequireScope();
        var board = _manager.ActiveBoard;
        // Yields at most one path, the active board's, and only when it is a connected SOLROVIA
        // board.
        return board?.Service is not SOLROVIALaserHardwareService || !board.IsConnected
            ? System.Array.Empty<string>()
            : new[] { board.DevicePath };
    }

    /// <summary>Binding only reads main-program state; it never opens or replaces a board.</summary>
    public Task ConnectAsync(string path, Window? owner)
    {
        // Thread and permission checks throw directly to the caller before the operation slot is
        // taken.
        VerifyUiAccess();
        RequireEditPermission(owner);
        return RunOperationAsync(token =>
        {
            token.ThrowIfCancellationRequested();
            var board = _manager.ActiveBoard;
            // The path is compared case-insensitively, so binding fails if the active board
            // changed after Enumerate.
            if (board?.Service is not SOLROVIALaserHardwareService || !board.IsConnected || !string.Equals(board.DevicePath, path, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("请先在主程序连接并选择需要校正的 CC3D 板卡。");
            if (LaserOperationLaunchGate.IsHeld || board.IsProcessing || board.Service.MarkLoopBusy || board.Service.IsRedLightRunning || board.Service.IsTestLaserRunning)
                throw new InvalidOperationException("板卡正在运行或收尾，请等待完成后再校正。");
            // Configuration and revision come from one call, so later staleness checks compare
            // against exactly the revision this snapshot reflects.
            var configuration = MainWindowProcessingParameterBar.CaptureCurrentCalibrationConfiguration(board, out var revision);
            Volatile.Write(ref _board, board);
            _configuration = configuration;
            Interlocked.Exchange(ref _configurationRevision, revision);
            HostedCalibrationLog.Write("host-board-bound", new { Serial, board.DevicePath, revision });
            return Task.CompletedTask;
        });
    }

    /// <summary>Returns trial settings built from the main program's current pen.</summary>
    internal Mm3dWizardTrialSettings CaptureCurrentPenSettings()
    {
        VerifyUiAccess();
        RequireScope();
        if (!HasPortConfiguration)
            throw new InvalidOperationException("主程序当前板卡的设备配置尚未生效。");
        // A missing context, document or pen collection passes a null pen to the snapshot builder.
        var pens = TELVIBEX.Interaction.InteractiveContext.Current?.Document?.Pens;
        return Mm3dCalibrationPenSnapshot.Create(pens?.GetPen(pens.CurrentIndex), CurrentLaserType,
            _configuration!.FiberPrrHighWidthUs, _configuration.Cc3dFiberPrrContinuous,
            _configuration.MoOpenDelayMs, _configuration.Cc3dFiberPowerLatchUs);
    }

    public Task RunAsync(BenchSession session, BenchPlan plan, Mm3dWizardTrialSettings settings,
        TELVIBEX.Core.Laser.LaserPhysicalType laserType, bool preview, bool authorized, bool wiringReviewed)
    {
        VerifyUiAccess();
        RequireEditPermission(_owner);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(settings);
        return RunOperationAsync(async token =>
        {
            token.ThrowIfCancellationRequested();
            if (!IsConfigurationReady())
                throw new InvalidOperationException("原板卡或已应用配置已改变，请重新确认设备。");
            BenchTrialCompiler.RequireSupported(laserType);
            // The requested type must match both the snapshot-derived type and the global device
            // type.
            if (laserType != CurrentLaserType || laserType != TELVIBEX.Core.Laser.LaserDeviceState.CurrentType)
                throw new InvalidOperationException("试刻激光器类型与主程序当前设备不一致，请重新确认参数。");
            if (!wiringReviewed || !HasPortConfiguration)
                throw new InvalidOperationException("请先核对当前板卡的 IO 配置。");
            // Authorization is demanded only for real lasing; preview runs need only the wiring
            // review.
            if (!preview && !authorized)
                throw new UnauthorizedAccessException("每次激光试刻都需要明确确认。");
            session.BindBoard(Serial);
            session.VerifySource();
            RequireCurrentPlan(session, plan);
            // Accepts 1 to 250,000 points; a null plan or null points list also fails here.
            if (plan.Plan?.Points is not { Count: > 0 and <= 250_000 })
                throw new InvalidOperationException("校正图的点数无效。");
            // Deep-copies the correction bytes and every array, so caller changes during
            // compilation cannot alter what is sent, and the later plan check hashes the copy.
            var frozen = plan with { Cor = (byte[])plan.Cor.Clone(), Plan = plan.Plan with { Points = System.Array.AsReadOnly(plan.Plan.Points.ToArray()) }, FocusValues = plan.FocusValues?.ToArray(), Groups = plan.Groups?.ToArray(), GroupValues = plan.GroupValues?.Select(values => values?.ToArray()).ToArray() };
            var parameters = settings.Snapshot();
            // Remembered so a rebinding during compilation is detected by reference comparison.
            var board = _board;
            // Set before compiling so a board change cancels compilation as well as dispatch.
            lock (_stateGate) _trialRunning = true;
            try
            {
                // Compilation runs on the thread pool with the operation token; points map
                // straight to their X, Y and Z.
                var trace = await Task.Run(() => BenchTrialCompiler.Compile(frozen.Plan, parameters, frozen.Cor, frozen.AddressSpan, frozen.Revision, preview,
                    point => (point.X, point.Y, point.Z), laserType), token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // Board, configuration and session may all change while compiling, so each is
                // rechecked and nothing is dispatched on a mismatch.
                if (!ReferenceEquals(board, _board) || !IsConfigurationReady())
                    throw new InvalidOperationException("准备试刻期间板卡或设备配置发生变化，未下发。");
                session.VerifySource();
                RequireCurrentPlan(session, frozen);
                HostedCalibrationLog.Write(preview ? "host-preview-start" : "host-trial-start", new { session.Id, Serial, frozen.Revision, frozen.Description });
                await _runner.RunAsync(trace, preview, authorized, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // Checked again after the run so a completion receipt is never recorded against a
                // changed context; previews never mark the session completed.
                if (!IsConfigurationReady())
                    throw new InvalidOperationException("试刻期间设备上下文改变，未记录测量回执。");
                session.VerifySource();
                if (!preview) session.MarkCompleted(frozen);
                HostedCalibrationLog.Write("host-trial-complete", new { session.Id, preview, frozen.Revision });
            }
            finally { lock (_stateGate) _trialRunning = false; }
        });
    }

    private static void RequireCurrentPlan(BenchSession session, BenchPlan plan)
    {
        // The revision must equal stamp, session revision and correction hash joined by colons;
        // stamp "A", revision 3 and hash "h" require "A:3:h".
        if (plan.Cor is null || plan.Revision != session.InputStamp + ":" + session.Revision + ":" + BenchSession.Hash(plan.Cor))
            throw new InvalidOperationException("校正任务或数据已变化，请重新生成试刻图。");
    }

    private bool IsConfigurationReady() => _scope.IsCurrent && Connected && HasPortConfiguration
        && CurrentLaserType == TELVIBEX.Core.Laser.LaserDeviceState.CurrentType;

    /// <summary>Cancels only trial compilation/dispatch when the main board changes.</summary>
    private void OnBoardContextChanged()
    {
        // Events that leave the bench connected are ignored.
        if (Connected) return;
        CancellationTokenSource? cancellation;
        lock (_stateGate) cancellation = _trialRunning ? _operation?.Cancellation : null;
        // The operation's token source may be disposed between the read and Cancel, so that
        // exception is swallowed.
        try { cancellation?.Cancel(); } catch (ObjectDisposedException) { }
    }

    private Task RunOperationAsync(Func<CancellationToken, Task> action)
    {
        OperationState operation;
        lock (_stateGate)
        {
            // Checks and reservation share one lock so two callers cannot both start, and a
            // refusal throws synchronously instead of through the returned task.
            RequireScope();
            if (_released || _releasing) throw new ObjectDisposedException(nameof(HostedCalibrationDevice));
            if (_operation is not null || _stopping != 0)
                throw new InvalidOperationException("校正操作尚未完成，请稍候。");
            operation = _operation = new OperationState();
        }
        return ExecuteAsync();

        async Task ExecuteAsync()
        {
            // The failure is kept for StopAsync and still rethrown to the original caller.
            try { await action(operation.Cancellation.Token).ConfigureAwait(false); }
            catch (Exception exception) { operation.Failure = exception; throw; }
            finally
            {
                // Clearing, disposing and signaling happen together under the lock; asynchronous
                // continuations keep waiting stoppers from running inside it.
                lock (_stateGate)
                {
                    _operation = null;
                    operation.Cancellation.Dispose();
                    operation.Completion.TrySetResult();
                }
            }
        }
    }

    /// <summary>Only the immediate/preview runner is stopped. Existing lasing belongs to the main program.</summary>
    public async Task StopAsync()
    {
        OperationState? operation;
        // The stop counter and the operation snapshot are taken atomically, so no operation can
        // start between them.
        lock (_stateGate) { _stopping++; operation = _operation; }
        try
        {
            try { operation?.Cancellation.Cancel(); } catch (ObjectDisposedException) { }
            Exception? stopError = null;
            // Runner stop errors are held rather than thrown so the method still waits for the
            // operation to finish.
            try { await _runner.StopAsync().ConfigureAwait(false); }
            catch (Exception exception) { stopError = exception; }
            if (operation is not null) await operation.Completion.Task.ConfigureAwait(false);
            // A runner stop error takes precedence; an operation ending in cancellation counts as
            // success, and any other operation failure is reported here too.
            stopError ??= operation?.Failure is OperationCanceledException ? null : operation?.Failure;
            if (stopError is not null)
                throw new InvalidOperationException("校正操作结束时发生错误，请核对设备状态后重试关闭。", stopError);
        }
        finally { lock (_stateGate) _stopping--; }
    }

    /// <summary>Explicitly closes the shared main-program board; closing the bench never uses this.</summary>
    public async Task DisconnectAsync()
    {
        VerifyUiAccess();
        RequireEditPermission(_owner);
        // Stopping first frees the operation slot; if stopping throws, the board is not
        // disconnected.
        await StopAsync().ConfigureAwait(false);
        await RunOperationAsync(async token =>
        {
            var board = _board;
            // Nothing bound means nothing to disconnect.
            if (board is null) return;
            if (LaserOperationLaunchGate.IsHeld || board.Service.IsProcessing || board.Service.MarkLoopBusy)
                throw new InvalidOperationException("板卡仍在运行，不能断开。");
            await _manager.DisconnectAsync(board.DevicePath, token).ConfigureAwait(false);
            // Drop the stale snapshot on success so a later re-open cannot bind
            // to a configuration captured from the previous connection.
            Volatile.Write(ref _board, null);
            _configuration = null;
            Interlocked.Exchange(ref _configurationRevision, 0);
        });
    }

    public Task ReleaseAsync()
    {
        TaskCompletionSource completion;
        lock (_stateGate)
        {
            // Release happens only once; callers after success get a completed task, and
            // concurrent callers share the pending one.
            if (_released) return Task.CompletedTask;
            if (_releaseTask is not null) return _releaseTask;
            // Blocks new operations and keeps IsBusy true until release finishes.
            _releasing = true;
            completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _releaseTask = completion.Task;
        }
        // Not awaited here; its outcome reaches callers only through the completion task.
        _ = ReleaseCoreAsync(completion);
        return completion.Task;
    }

    private async Task ReleaseCoreAsync(TaskCompletionSource completion)
    {
        Exception? failure = null;
        try
        {
            // If stopping throws, the unsubscribe and detach steps below are skipped, _released
            // stays false and a later ReleaseAsync retries everything.
            await StopAsync().ConfigureAwait(false);
            _manager.ActiveBoardChanged -= OnBoardContextChanged;
            _manager.BoardsChanged -= OnBoardContextChanged;
            Volatile.Write(ref _board, null);
            _configuration = null;
            Interlocked.Exchange(ref _configurationRevision, 0);
            _scope.DetachDevice();
        }
        catch (Exception exception) { failure = exception; }
        finally
        {
            lock (_stateGate)
            {
                _releasing = false;
                _released = failure is null;
                if (failure is null) completion.TrySetResult();
                else
                {
                    _releaseTask = null;
                    completion.TrySetException(failure);
                }
            }
        }
    }

    private void RequireScope()
    {
        // Also fails after release, even while the scope is still current.
        if (!_scope.IsCurrent || Volatile.Read(ref _released)) throw new ObjectDisposedException(nameof(ManualCalibrationSessionScope));
    }

    private void RequireEditPermission(Window? owner)
    {
        RequireScope();
        // Permission UI is owned by the given window, else the constructor's owner, else the main
        // window.
        if (!UserSession.EnsurePermission(TELVIBEX.Common.UserPermission.LaserDeviceCorrection,
                owner ?? _owner ?? MainWindow.Current))
            throw new UnauthorizedAccessException("当前用户没有校正设备权限。");
    }

    /// <summary>
    /// Without a WPF application there is no dispatcher and no thread check.
    /// </summary>
    private static void VerifyUiAccess() => System.Windows.Application.Current?.Dispatcher.VerifyAccess();

    /// <summary>
    /// One per operation; Failure is set before Completion is signaled, so StopAsync reads it only
    /// after awaiting Completion.
    /// </summary>
    private sealed class OperationState
    {
        internal readonly CancellationTokenSource Cancellation = new();
        internal readonly TaskCompletionSource Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal Exception? Failure;
    }
}

internal static class HostedCalibrationLog
{
    private static readonly object Gate = new();

    /// <summary>
    /// Files go to ManualCalibration\Logs under the application's data directory, or under
    /// LocalApplicationData\SOLROVIA; each local day gets its own .jsonl file, and each record is
    /// one line holding UTC time, type and data.
    /// </summary>
    internal static void Write(string type, object data)
    {
        try
        {
            var directory = Path.Combine(TELVIBEX.Window.AppContext.Current?.LocalAppDataDirectory
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLROVIA"),
                "ManualCalibration", "Logs");
            // The lock serializes directory creation and appends from threads in this process.
            lock (Gate)
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, DateTime.Now.ToString("yyyyMMdd") + ".jsonl"),
                    JsonSerializer.Serialize(new { utc = DateTime.UtcNow, type, data }) + Environment.NewLine);
            }
        }
        catch (Exception)
        {
            // Logging must never affect calibration output or completion state.
        }
    }
}
