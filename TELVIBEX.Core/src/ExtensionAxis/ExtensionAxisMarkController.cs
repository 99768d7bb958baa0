/*
 * Drives an extension axis, linear or rotary, through repeated mark cycles. StartMarkAsync runs
 * each cycle in order: wait for the input trigger, build a transformed clone of the provided
 * shape, submit it through RealMarkAsync or the motion card, update the counters, ask the subclass
 * whether to continue, then move the axis. Subclasses supply the transform, the continue test and
 * the per-cycle move. The base class owns the run state, the linked cancellation source, and the
 * fan-out of events and messages. StartLayerWorkpiecesAsync is a second loop that marks prepared
 * ILayerMarkWorkpiece objects layer by layer. Homing, relative moves and in-loop rotation go
 * through the rotary driver when one applies; otherwise they go through the motion card, using
 * pulses from the pulse calculator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.ExtensionAxis
{
    /// <summary>
    /// A workpiece already split into layers. StartLayerWorkpiecesAsync marks layers 0 to
    /// LayerCount-1 in order and disposes the piece once all its layers are done.
    /// </summary>
    public interface ILayerMarkWorkpiece : IDisposable
    {
        int LayerCount { get; }
        /// <summary>
        /// When false, StartLayerWorkpiecesAsync stops before marking this piece and treats the run
        /// as ended rather than failed.
        /// </summary>
        bool HasOutput { get; }
        Task<bool> MarkAsync(int layer, CancellationToken ct);

        /// <summary>
        /// Read after the last layer. When false, the prepared-workpiece loop stops instead of
        /// counting the piece as completed. Defaults to true.
        /// </summary>
        bool HasConfirmedOutput => true;

        /// <summary>
        /// Read after each successful layer. True triggers UpdateTotalDistance and, in per-layer
        /// counting mode, adds to TotalMarkCount. Defaults to true.
        /// </summary>
        bool LastSubmissionHadOutput => true;

        /// <summary>
        /// Read only when a layer throws and the controller counts once per workpiece. True still
        /// counts the piece before the exception propagates.
        /// </summary>
        bool CompletedOutputConfirmed => false;

        /// <summary>
        /// Plays the same role as CompletedOutputConfirmed, but for per-layer counting mode when a
        /// layer throws.
        /// </summary>
        bool SubmissionOutputConfirmed => false;

        /// <summary>
        /// Awaits the optional positioning step before marking, so the axis is in place before any
        /// output. A null callback marks directly.
        /// </summary>
        async Task<bool> MarkAsync(int layer, Func<CancellationToken, Task>? position, CancellationToken ct)
        {
            if (position != null) await position(ct);
            return await MarkAsync(layer, ct);
        }
    }

    // =====================================================================
    // ExtensionAxisMarkController - 扩展轴雕刻控制器基类
    // 核心机制: 独立发布消息，不依赖 PostMessage
    // =====================================================================

    /// <summary>
    /// 扩展轴消息常量 (0x052D ~ 0x0533)
    /// </summary>
    public static class ExtensionAxisMessages
    {
        /// <summary>
        /// The seven codes are consecutive, which the range test in IsExtensionAxisMessage depends
        /// on.
        /// </summary>
        public const int WM_MARK_COMPLETE = 0x052D;       // 1325
        public const int WM_AXIS_MOVE_COMPLETE = 0x052E;  // 1326
        public const int WM_ERROR_NOTIFY = 0x052F;        // 1327
        public const int WM_STATUS_UPDATE = 0x0530;       // 1328
        public const int WM_PROGRESS_UPDATE = 0x0531;     // 1329
        public const int WM_IO_TRIGGER = 0x0532;          // 1330
        public const int WM_STOP_CONFIRM = 0x0533;        // 1331

        /// <summary>
        /// Unknown codes are rendered as four hex digits; for example, 0x0600 gives
        /// UNKNOWN(0x0600).
        /// </summary>
        public static string GetMessageName(int message) => message switch
        {
            WM_MARK_COMPLETE => nameof(WM_MARK_COMPLETE),
            WM_AXIS_MOVE_COMPLETE => nameof(WM_AXIS_MOVE_COMPLETE),
            WM_ERROR_NOTIFY => nameof(WM_ERROR_NOTIFY),
            WM_STATUS_UPDATE => nameof(WM_STATUS_UPDATE),
            WM_PROGRESS_UPDATE => nameof(WM_PROGRESS_UPDATE),
            WM_IO_TRIGGER => nameof(WM_IO_TRIGGER),
            WM_STOP_CONFIRM => nameof(WM_STOP_CONFIRM),
            _ => $"UNKNOWN(0x{message:X4})"
        };

        /// <summary>
        /// Checks whether the posted window message belongs to the extension-axis range.
        /// </summary>
        public static bool IsExtensionAxisMessage(int message) =>
            message >= WM_MARK_COMPLETE && message <= WM_STOP_CONFIRM;
    }

    /// <summary>
    /// 扩展轴消息参数
    /// </summary>
    public readonly struct ExtensionAxisMessageArgs
    {
        public int Message { get; }
        public IntPtr WParam { get; }
        public IntPtr LParam { get; }
        /// <summary>
        /// Local wall-clock time captured at construction, shown to the millisecond by ToString.
        /// </summary>
        public DateTime Timestamp { get; }

        public ExtensionAxisMessageArgs(int message, IntPtr wParam, IntPtr lParam)
        {
            Message = message;
            WParam = wParam;
            LParam = lParam;
            Timestamp = DateTime.Now;
        }

        /// <summary>
        /// WParam can encode loop count, progress, state, or input state depending on message type.
        /// </summary>
        public int WParamAsInt => WParam.ToInt32();

        /// <summary>
        /// LParam can encode axis distance, input/output parameters, or strings depending on message type.
        /// </summary>
        public int LParamAsInt => LParam.ToInt32();

        /// <summary>
        /// The current count goes in WParam and the total in LParam; for example, step 3 of 10
        /// gives WParam=3, LParam=10.
        /// </summary>
        public static ExtensionAxisMessageArgs ProgressUpdate(int current, int total) =>
            new(ExtensionAxisMessages.WM_PROGRESS_UPDATE, current, total);

        public static ExtensionAxisMessageArgs ErrorNotify(int errorCode, string message) =>
            new(ExtensionAxisMessages.WM_ERROR_NOTIFY, errorCode, IntPtr.Zero);

        /// <summary>
        /// The state travels as its integer value in WParam. SetState sends it with subState 0, and
        /// WaitForInputTriggerAsync sends state 5 while waiting.
        /// </summary>
        public static ExtensionAxisMessageArgs StatusUpdate(int state, int subState = 0) =>
            new(ExtensionAxisMessages.WM_STATUS_UPDATE, state, subState);

        /// <summary>
        /// Both parameters are printed through ToInt32, which on a 64-bit process throws
        /// OverflowException for values outside the int range.
        /// </summary>
        public override string ToString() =>
            $"[{Timestamp:HH:mm:ss.fff}] {ExtensionAxisMessages.GetMessageName(Message)} " +
            $"WParam={WParamAsInt} LParam={LParamAsInt}";
    }

    /// <summary>
    /// 扩展轴雕刻控制器抽象基类
    /// 实现 Template Method 模式:
    /// BeforeMark → ExecuteMarking → [ScheduleNextMark / MoveAxisToNextPosition] → AfterMark → Cleanup
    /// </summary>
    public abstract class ExtensionAxisMarkController : BaseObject
    {
        // ====== 公共状态 ======
        public ExtensionAxisRunState State { get; protected set; } = ExtensionAxisRunState.Idle;

        /// <summary>
        /// Error counts as not busy, so a new run, homing or move may start straight after a
        /// failure without a separate reset.
        /// </summary>
        public bool IsBusy => State != ExtensionAxisRunState.Idle && State != ExtensionAxisRunState.Error;

        public bool IsMarking => State == ExtensionAxisRunState.Marking;

        /// <summary>
        /// Incremented by both mark loops and cleared only by ResetCounters.
        /// </summary>
        public int TotalMarkCount { get; protected set; }

        /// <summary>
        /// Accumulated absolute travel. Manual moves and linear in-loop moves add |distance|;
        /// subclasses add more through UpdateTotalDistance.
        /// </summary>
        public double TotalDistance { get; protected set; }

        /// <summary>
        /// Tracked in software from completed moves, not read back from hardware. Rotary values are
        /// kept in [0, 360).
        /// </summary>
        public double CurrentPosition { get; protected set; }

        /// <summary>
        /// Holds text only while State is Error; SetState clears it on any other transition.
        /// </summary>
        public string? LastError { get; protected set; }

        /// <summary>
        /// 扩展轴索引
        /// </summary>
        public int AxisIndex
        {
            // Reads and writes go straight to the config object, so setting the index changes it
            // for everything holding that same config.
            get => _config.AxisIndex;
            set => _config.AxisIndex = value;
        }

        /// <summary>
        /// Used for homing, moves and input reads. For motion it applies only when the axis is
        /// rotary or the driver requires rotary configuration.
        /// </summary>
        public IRotaryAxisDriver? RotaryDriver { get; set; }

        /// <summary>
        /// 当前扩展轴配置
        /// </summary>
        public ExtensionAxisConfig AxisConfiguration => _config;

        /// <summary>
        /// 实际雕刻委托；为空时直接交给运动卡雕刻
        /// </summary>
        public Func<TopoDS_Shape, CancellationToken, Task<bool>>? RealMarkAsync { get; set; }

        /// <summary>
        /// 每次雕刻前是否等待外部输入触发
        /// </summary>
        public bool InputTriggerEnabled { get; set; }

        /// <summary>
        /// 输入触发端口
        /// </summary>
        public int InputPort { get; set; }

        // ====== 事件 (独立发布，不依赖 PostMessage) ======
        public event EventHandler<ExtensionAxisRunState>? StateChanged;
        /// <summary>
        /// Raised by ReportProgress, together with a WM_PROGRESS_UPDATE message.
        /// </summary>
        public event EventHandler<(int current, int total)>? ProgressChanged;
        /// <summary>
        /// Carries operator-readable text for run failures and for moves refused by the travel
        /// limits.
        /// </summary>
        public event EventHandler<string>? ErrorOccurred;
        /// <summary>
        /// Single channel that receives every status, progress and stop-confirm message this
        /// controller sends.
        /// </summary>
        public event EventHandler<ExtensionAxisMessageArgs>? MessageReceived;

        // ====== 受保护成员 ======
        protected readonly ExtensionAxisConfig _config;
        /// <summary>
        /// Used for pulse moves, speed setup, homing and position polling. It is also the marking
        /// backend whenever RealMarkAsync is null.
        /// </summary>
        protected readonly IMotionCard _motionCard;
        protected readonly ExtensionAxisPulseCalculator _pulseCalculator;
        /// <summary>
        /// A fresh clone for the current cycle, built in BeforeMark and dropped in Cleanup. Null
        /// means no shape and ends the mark loop.
        /// </summary>
        protected TopoDS_Shape? _clonedShape;
        /// <summary>
        /// Filled by the subclass in CalculateTransformMatrix, applied to the clone before marking,
        /// and passed to RestoreTransformFromShape after it.
        /// </summary>
        protected ExtensionAxisTransformMatrix _transformMatrix;
        /// <summary>
        /// Replaced at the start of each run and linked to the caller's token, so both StopMark and
        /// the caller can cancel the run.
        /// </summary>
        protected CancellationTokenSource? _cts;
        /// <summary>
        /// Serialises BeforeMark, so the clone, matrix and tick lists are built as one step.
        /// </summary>
        protected readonly object _markLock = new();

        /// <summary>
        /// Called once per cycle right after cloning; it must leave _transformMatrix set for this
        /// cycle.
        /// </summary>
        protected abstract void CalculateTransformMatrix();
        /// <summary>
        /// Checked after each counted mark. False ends the loop as completed and lets
        /// AfterMarkingCompletedAsync run.
        /// </summary>
        protected abstract bool ShouldContinue();
        /// <summary>
        /// Called by the default MoveAxisToNextPositionAsync, and only after ShouldContinue
        /// returned true.
        /// </summary>
        protected abstract void MoveAxisToNextPosition();
        /// <summary>
        /// The last step of a cycle, called after the axis move and before the next input wait.
        /// </summary>
        protected abstract void ScheduleNextMark();

        /// <summary>
        /// Emptied at the start of each cycle by PrepareTickLists and at the end of a run by
        /// Cleanup.
        /// </summary>
        protected List<RulerTickGroup> _tickGroups = new();
        protected List<RulerTickEntity> _tickEntities = new();

        protected ExtensionAxisMarkController(
            ExtensionAxisConfig config,
            IMotionCard motionCard)
        {
            // Both dependencies are required; a null throws before the pulse calculator is built
            // from the config.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _motionCard = motionCard ?? throw new ArgumentNullException(nameof(motionCard));
            _pulseCalculator = new ExtensionAxisPulseCalculator(config);
        }

        // ====== 状态管理 ======

        protected void SetState(ExtensionAxisRunState state, string? error = null)
        {
            // Setting the current state again does nothing, so no duplicate StateChanged event or
            // status message is raised.
            if (State != state)
            {
                State = state;
                LastError = state == ExtensionAxisRunState.Error ? error : null;
                StateChanged?.Invoke(this, state);
                // The status message goes out after the event, carrying the enum's integer value.
                SendMessage(ExtensionAxisMessageArgs.StatusUpdate((int)state));
            }
        }

        protected void SendMessage(ExtensionAxisMessageArgs args)
        {
            MessageReceived?.Invoke(this, args);
        }

        protected void ReportProgress(int current, int total)
        {
            ProgressChanged?.Invoke(this, (current, total));
            SendMessage(ExtensionAxisMessageArgs.ProgressUpdate(current, total));
        }

        /// <summary>
        /// Only raises ErrorOccurred; it neither changes State nor sends a message.
        /// </summary>
        protected void ReportError(string error)
        {
            ErrorOccurred?.Invoke(this, error);
        }

        // ====== Template Method ======

        /// <summary>
        /// 标记前钩子 - 获取图形、克隆、计算变换矩阵、拷贝待雕刻对象（Template Method）
        /// </summary>
        protected virtual void BeforeMark()
        {
            lock (_markLock)
            {
                try
                {
                    var shapeToMark = GetShapeToMark();
                    // With no shape, the clone is cleared; StartMarkAsync then sees null and ends
                    // the loop without marking.
                    if (shapeToMark is null) { _clonedShape = null; return; }
                    // The transform is applied to this clone, not to the shape returned by the
                    // provider.
                    _clonedShape = CloneShape(shapeToMark);
                    CalculateTransformMatrix();
                    if (!_transformMatrix.Equals(null))
                        ApplyTransformToShape(_clonedShape, ref _transformMatrix);
                    // The tick lists are reset after the transform, so each cycle starts with
                    // empty lists.
                    PrepareTickLists();
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// 标记后钩子
        /// </summary>
        protected virtual void AfterMark() { }

        /// <summary>
        /// 获取图形委托 - 子类可覆盖以自定义图形获取方式
        /// </summary>
        public Func<TopoDS_Shape?>? ShapeProvider { get; set; }

        /// <summary>
        /// The default source is the ShapeProvider delegate. A null provider yields null, which
        /// stops the mark loop.
        /// </summary>
        protected virtual TopoDS_Shape? GetShapeToMark() => ShapeProvider?.Invoke();

        /// <summary>
        /// The default ignores ct and runs the synchronous move on the calling thread; overrides
        /// can honour the token.
        /// </summary>
        protected virtual Task MoveAxisToNextPositionAsync(CancellationToken ct = default)
        {
            // 默认实现：调用同步方法，兼容旧代码
            MoveAxisToNextPosition();
            return Task.CompletedTask;
        }

        /// <summary>
        /// 标记前钩子 - 准备阶段 (Template Method)
        /// </summary>
        public void ExecuteBeforeMark() => BeforeMark();

        /// <summary>
        /// 标记后钩子 - 清理资源 (Template Method)
        /// </summary>
        public void ExecuteAfterMark() => AfterMark();

        /// <summary>
        /// 克隆图形 - 延迟克隆优化: 标记前才克隆
        /// </summary>
        protected virtual TopoDS_Shape CloneShape(TopoDS_Shape shape) => ExtensionAxisShapeTransform.CloneShape(shape);

        /// <summary>
        /// If the transform helper returns null, the untransformed clone is kept and marked as is.
        /// </summary>
        protected virtual void ApplyTransformToShape(TopoDS_Shape shape, ref ExtensionAxisTransformMatrix matrix)
        {
            var transformed = ExtensionAxisShapeTransform.ApplyTransformToShape(shape, matrix);
            if (transformed is not null)
                _clonedShape = transformed;
        }

        protected virtual void RestoreTransformFromShape(TopoDS_Shape shape, ref ExtensionAxisTransformMatrix matrix)
        {
            ExtensionAxisShapeTransform.RestoreTransformFromShape(shape, matrix);
        }

        protected virtual void PrepareTickLists()
        {
            _tickGroups.Clear();
            _tickEntities.Clear();
        }

        /// <summary>
        /// 更新总距离统计 (子类实现)
        /// </summary>
        protected virtual void UpdateTotalDistance()
        {
        }

        /// <summary>
        /// Lets a subclass skip counting a cycle. StartMarkAsync asks after every mark that did not
        /// report missing output.
        /// </summary>
        protected virtual bool ShouldIncrementTotalMarkCount() => true;

        /// <summary>
        /// Runs on every exit from both loops: normal, cancelled or failed.
        /// </summary>
        protected virtual void Cleanup()
        {
            _clonedShape = null;
            _tickGroups.Clear();
            _tickEntities.Clear();
        }

        // ====== 主入口 ======

        /// <summary>
        /// 启动标记流程
        /// </summary>
        public virtual async Task StartMarkAsync(CancellationToken ct = default)
        {
            // A call made while a run, homing or move is active returns silently.
            if (IsBusy) return;

            RotaryAxisDesktopLog.Log(
                $"[ExtAxisLoop] StartMarkAsync enter: controller={GetType().Name}, axisIndex={AxisIndex}, " +
                $"config.IsRotaryAxis={_config.IsRotaryAxis}, hasRotaryDriver={RotaryDriver != null}, " +
                $"currentPosition={CurrentPosition:F6}, totalDistance={TotalDistance:F6}");

            // The previous run's source is disposed before being replaced, so only one source is
            // kept.
            _cts?.Dispose();
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var token = _cts.Token;

            try
            {
                bool completed = false;
                // Entering Marking makes IsBusy true, which blocks other starts, homing, moves and
                // referencing until the loop exits.
                SetState(ExtensionAxisRunState.Marking);

                while (!token.IsCancellationRequested)
                {
                    // 等待输入触发
                    if (InputTriggerEnabled)
                        await WaitForInputTriggerAsync(token);

                    BeforeMark();
                    if (_clonedShape == null) break;

                    // Reset to null so that only a report from this cycle counts. Null, meaning
                    // nothing was reported, is treated as output and the loop goes on.
                    LastOpticalSubmissionHadOutput = null;
                    await ExecuteSingleMarkAsync(token);
                    token.ThrowIfCancellationRequested();
                    // An explicit false ends the loop without counting the cycle, without asking
                    // ShouldContinue and without the completion hook.
                    if (LastOpticalSubmissionHadOutput == false)
                        break;

                    if (ShouldIncrementTotalMarkCount())
                    {
                        TotalMarkCount++;
                        RaisePropertyChanged(nameof(TotalMarkCount));
                    }
                    UpdateTotalDistance();

                    // Restoring uses the same matrix that BeforeMark applied in this cycle.
                    if (_clonedShape != null)
                        RestoreTransformFromShape(_clonedShape, ref _transformMatrix);

                    if (!ShouldContinue())
                    {
                        completed = true;
                        break;
                    }

                    // The move follows ShouldContinue, so the axis does not move after the final
                    // mark.
                    await MoveAxisToNextPositionAsync(token);
                    ScheduleNextMark();
                }

                // Reached on a normal break: no shape, no output, or ShouldContinue returned
                // false.
                Cleanup();
                SetState(ExtensionAxisRunState.Idle);
                RotaryAxisDesktopLog.Log(
                    $"[ExtAxisLoop] Marking exit: completed={completed}, cancelled={token.IsCancellationRequested}, " +
                    $"totalMarks={TotalMarkCount}, totalDistance={TotalDistance:F6}, currentPosition={CurrentPosition:F6}");
                // The completion hook runs after the state is already Idle. If it throws, the
                // general catch below still cleans up and sets Error.
                if (completed && !token.IsCancellationRequested)
                    await AfterMarkingCompletedAsync(token);
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation, including one from StopMark, ends in Idle rather than Error, but
                // production-failure observers are still notified.
                ObserveProductionRunFailure(ex);
                RotaryAxisDesktopLog.Log("[ExtensionAxis] Marking cancelled");
                Cleanup();
                SetState(ExtensionAxisRunState.Idle);
            }
            catch (Exception ex)
            {
                ObserveProductionRunFailure(ex);
                RotaryAxisDesktopLog.Log($"[ExtensionAxis] Marking error: {ex}");
                Cleanup();
                // Known execution failures get operator text; anything else falls back to the raw
                // exception message.
                var error = OperatorErrorText.FormatKnownExecutionFailure(ex) ?? ex.Message;
                SetState(ExtensionAxisRunState.Error, error);
                ErrorOccurred?.Invoke(this, error);
            }
        }

        /// <summary>
        /// Runs only when ShouldContinue ended the loop and no cancellation was requested.
        /// </summary>
        protected virtual Task AfterMarkingCompletedAsync(CancellationToken ct = default) =>
            Task.CompletedTask;
        /// <summary>
        /// 停止标记
        /// </summary>
        public virtual void StopMark()
        {
            // Cancelling first lets the loop unwind through its cancellation path while the driver
            // and card halt. That path, not this method, sets State back to Idle.
            _cts?.Cancel();
            RotaryDriver?.Abort();
            _motionCard.Stop();
            // The stop-confirm message is sent even when no run is active.
            SendMessage(new ExtensionAxisMessageArgs(ExtensionAxisMessages.WM_STOP_CONFIRM, IntPtr.Zero, IntPtr.Zero));
        }

        /// <summary>
        /// 停止扩展轴运动。
        /// </summary>
        public virtual void StopAxis()
        {
            // Unlike StopMark, this cancels no run token and sends no stop-confirm message.
            RotaryDriver?.Abort();
            _motionCard.Stop();
        }

        /// <summary>
        /// 将当前物理位置作为回转原点。
        /// </summary>
        public void EstablishCurrentRotaryReference()
        {
            // Referencing is refused during any run, homing or move.
            if (IsBusy) throw new InvalidOperationException(AxisSettingsText.T("RotaryCc3dMovingReference"));
            RotaryDriver?.ResetPosition();
            // The software position is zeroed even when no rotary driver is set.
            CurrentPosition = 0;
            RaisePropertyChanged(nameof(CurrentPosition));
        }

        /// <summary>
        /// 重置计数器
        /// </summary>
        public virtual void ResetCounters()
        {
            TotalMarkCount = 0;
            // Written with Interlocked because the production counter is only read and incremented
            // through Interlocked.
            Interlocked.Exchange(ref _productionCompletedWorkpieces, 0);
            TotalDistance = 0;
            LastError = null;
            CurrentPosition = 0;
            RotaryDriver?.ResetPosition();
            // Failures from the card reset are ignored, so the software counters are always
            // cleared.
            try { _motionCard.ResetExtensionAxisPosition(AxisIndex); } catch { }
            RaisePropertyChanged(nameof(TotalMarkCount));
            RaisePropertyChanged(nameof(TotalDistance));
            RaisePropertyChanged(nameof(CurrentPosition));
        }

        /// <summary>
        /// 回原点
        /// </summary>
        public virtual async Task GoZeroAsync(CancellationToken ct = default)
        {
            if (IsBusy) return;
            SetState(ExtensionAxisRunState.Homing);
            try
            {
                // On this path the driver homes itself; the motion-card speed setup, homing and
                // position wait are all skipped.
                if (RotaryDriver != null && (_config.IsRotaryAxis || RotaryDriver.RequiresRotaryConfiguration))
                {
                    var homed = await RotaryDriver.HomeAsync(ct);
                    ct.ThrowIfCancellationRequested();
                    // A false result from the driver becomes an exception, which ends in Error
                    // state.
                    if (!homed) throw new InvalidOperationException(Tr.T("ThreeD_Status_HomeFailed"));
                    CurrentPosition = 0;
                    RaisePropertyChanged(nameof(CurrentPosition));
                    SetState(ExtensionAxisRunState.Idle);
                    return;
                }
                uint returnSpeed = _config.HomeSpeed;
                // AccelTime is in milliseconds and is passed to the card in seconds; for example,
                // 200 becomes 0.2.
                _motionCard.SetAxisSpeed(_config.StartSpeed, returnSpeed, _config.AccelTime / 1000.0);
                await _motionCard.HomeAxisAsync(_config.InvertDirection, ct);
                await WaitForPositionAsync(ct);
                ct.ThrowIfCancellationRequested();
                // The command position is zeroed only after the axis reports that it is in
                // position.
                _motionCard.ResetCommandPosition();
                CurrentPosition = 0;
                RaisePropertyChanged(nameof(CurrentPosition));
                SetState(ExtensionAxisRunState.Idle);
            }
            catch (OperationCanceledException)
            {
                // A cancelled or failed home leaves the driver's position invalidated.
                // Cancellation ends in Idle, other errors in Error, and both exceptions are
                // rethrown to the caller.
                RotaryDriver?.InvalidatePosition();
                SetState(ExtensionAxisRunState.Idle);
                throw;
            }
            catch (Exception ex)
            {
                RotaryDriver?.InvalidatePosition();
                SetState(ExtensionAxisRunState.Error, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// 移动轴到相对位置
        /// </summary>
        public virtual async Task MoveAxisRelativeAsync(double distance, CancellationToken ct = default)
        {
            if (IsBusy) return;

            // Linear axes are checked against the configured travel limits.
            if (!_config.IsRotaryAxis)
            {
                // The limits allow 1e-6 of slack. With MaxCoord 100, a target of 100.0000005
                // passes and 100.01 is refused.
                double newPos = CurrentPosition + distance;
                if (newPos < _config.MinCoord - 1e-6 || newPos > _config.MaxCoord + 1e-6)
                {
                    // A refused move raises ErrorOccurred and returns without touching State,
                    // position or distance.
                    ErrorOccurred?.Invoke(this, string.Format(
                        Tr.T("ExtAxis_TravelLimitExceeded"), newPos, _config.MinCoord, _config.MaxCoord));
                    return;
                }
            }

            SetState(ExtensionAxisRunState.Moving);
            try
            {
                if (RotaryDriver != null && (_config.IsRotaryAxis || RotaryDriver.RequiresRotaryConfiguration))
                {
                    await RotaryDriver.RotateByAsync(distance, ct);
                }
                else
                {
                    int pulses;
                    if (_config.IsRotaryAxis)
                    {
                        // 旋转轴按角度换算脉冲
                        pulses = _pulseCalculator.DegreesToPulses(distance);
                    }
                    else
                    {
                        // 直线轴按毫米换算脉冲
                        pulses = _pulseCalculator.MillimetersToPulses(distance);
                    }
                    // InvertDirection flips only the hardware sign; CurrentPosition is still
                    // updated with the requested distance.
                    if (_config.InvertDirection) pulses = -pulses;
                    await _motionCard.MoveAxisRelativeAsync(pulses, ct);
                    // Waits for the card to report in position before the software position is
                    // updated.
                    await WaitForPositionAsync(ct);
                }
                ct.ThrowIfCancellationRequested();

                // The position changes only after the move finished and no cancellation was
                // requested.
                CurrentPosition += distance;
                if (_config.IsRotaryAxis)
                {
                    // For example, 350 + 30 = 380 is stored as 20.
                    CurrentPosition = NormalizeAngle(CurrentPosition);
                }
                RaisePropertyChanged(nameof(CurrentPosition));
                // Here TotalDistance grows by the absolute distance for both axis kinds, unlike
                // RotateInMarkLoopAsync.
                TotalDistance += Math.Abs(distance);
                RaisePropertyChanged(nameof(TotalDistance));

                SetState(ExtensionAxisRunState.Idle);
            }
            catch (AxisMotionNotSubmittedException)
            {
                // A move reported as not submitted returns to Idle instead of Error, and the
                // exception is still rethrown.
                SetState(ExtensionAxisRunState.Idle);
                throw;
            }
            catch (OperationCanceledException)
            {
                SetState(ExtensionAxisRunState.Idle);
                throw;
            }
            catch (Exception ex)
            {
                SetState(ExtensionAxisRunState.Error, ex.Message);
                throw;
            }
        }

        /// <summary>Rotate during mark loop: uses hardware-preferred rotation path.</summary>
        protected async Task RotateInMarkLoopAsync(double deltaDegrees, CancellationToken ct = default)
        {
            // A zero delta does nothing: no move, no wait, and no change to position or distance.
            if (deltaDegrees == 0) return;

            if (RotaryDriver != null && (_config.IsRotaryAxis || RotaryDriver.RequiresRotaryConfiguration))
            {
                _ = RotaryDriver.PositionPulses;
                await RotaryDriver.RotateByAsync(deltaDegrees, ct);
            }
            else
            {
                // On a linear axis the same value is converted as millimetres.
                int pulses;
                if (_config.IsRotaryAxis)
                    // 旋转轴按角度换算脉冲
                    pulses = _pulseCalculator.DegreesToPulses(deltaDegrees);
                else
                    pulses = _pulseCalculator.MillimetersToPulses(deltaDegrees);
                if (_config.InvertDirection) pulses = -pulses;

                // Uses the indexed extension-axis move, whereas MoveAxisRelativeAsync uses the
                // card's plain relative move.
                await _motionCard.MoveExtensionAxisAsync(AxisIndex, pulses, ct);
                await WaitForPositionAsync(ct);
            }
            // A cancelled move may return quietly; the position is then left as it was.
            ct.ThrowIfCancellationRequested();

            CurrentPosition += deltaDegrees;
            if (_config.IsRotaryAxis)
                CurrentPosition = NormalizeAngle(CurrentPosition);
            RaisePropertyChanged(nameof(CurrentPosition));

            // Only linear in-loop travel adds to TotalDistance; rotary in-loop rotation is not
            // added here.
            if (!_config.IsRotaryAxis)
            {
                TotalDistance += Math.Abs(deltaDegrees);
                RaisePropertyChanged(nameof(TotalDistance));
            }
        }

        /// <summary>
        /// Maps any angle into [0, 360): -30 gives 330 and 725 gives 5.
        /// </summary>
        protected static double NormalizeAngle(double deg)
        {
            double r = deg % 360.0;
            return r < 0 ? r + 360.0 : r;
        }

        /// <summary>
        /// 条带偏移补偿：第 segIndex 个雕刻段沿 Y 轴累积偏移。
        /// </summary>
        protected TopoDS_Shape? ApplyMisalignmentComp(TopoDS_Shape? segShape, int segIndex)
        {
            double comp = _config.MisalignmentCompensation;
            // A null shape, segment index 0 or below, or a compensation smaller than 1e-9 returns
            // the input unchanged.
            if (segShape == null || segIndex <= 0 || Math.Abs(comp) < 1e-9) return segShape;

            var trsf = new Trsf();
            // The offset grows linearly with the index; for example, a compensation of 0.2 on
            // segment 3 shifts Y by 0.6.
            trsf.SetTranslation(new Vec(0.0, segIndex * comp, 0.0));

            var transform = new BRepBuilderAPI_Transform(segShape, trsf, true);
            // If the OCCT transform fails, the segment is returned without compensation.
            if (!transform.IsDone()) return segShape;

            return transform.Shape();
        }

        /// <summary>
        /// 执行单次标记
        /// </summary>
        protected virtual async Task ExecuteSingleMarkAsync(CancellationToken ct)
        {
            if (_clonedShape == null) return;
            // Run speed is set before every mark, because homing sets HomeSpeed through the same
            // card call.
            _motionCard.SetAxisSpeed(_config.StartSpeed, _config.RunSpeed, _config.AccelTime / 1000.0);
            await ExecuteRealMarkOrFallbackAsync(_clonedShape, ct);
        }

        protected async Task ExecuteRealMarkOrFallbackAsync(TopoDS_Shape shape, CancellationToken ct)
        {
            // When set, RealMarkAsync replaces the motion card entirely. A false return is treated
            // as a failed mark and thrown.
            if (RealMarkAsync != null)
            {
                var handled = await RealMarkAsync(shape, ct);
                ct.ThrowIfCancellationRequested();
                if (!handled) throw new InvalidOperationException(Tr.T("MW_MarkFailed"));
                return;
            }
            await _motionCard.MarkShapeAsync(shape, ct);
            ct.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Marks exactly once by delegating to ExecuteSingleMarkAsync.
        /// </summary>
        [Obsolete("Use ExecuteSingleMarkAsync instead. The loop is now in StartMarkAsync.")]
        protected virtual async Task ExecuteMarkingAsync(CancellationToken ct)
        {
            // Legacy - delegates to single mark
            await ExecuteSingleMarkAsync(ct);
        }

        /// <summary>
        /// 异步等待轴到位（带超时保护）
        /// </summary>
        protected virtual async Task WaitForPositionAsync(CancellationToken ct, int timeoutMs = 30000)
        {
            var sw = Stopwatch.StartNew();
            // The effective timeout is the smaller of the argument and HomeTimeout; for example,
            // HomeTimeout 5000 with the default 30000 gives 5000 ms.
            var timeout = Math.Min(timeoutMs, (int)_config.HomeTimeout);
            // Polls every 10 ms. A cancellation seen between polls returns without an exception,
            // while one during the delay throws from Task.Delay.
            while (!ct.IsCancellationRequested && sw.ElapsedMilliseconds < timeout)
            {
                if (_motionCard.IsPositionReached())
                    return;
                await Task.Delay(10, ct);
            }
            // The timeout exception is thrown only when the wait was not cancelled.
            if (!ct.IsCancellationRequested)
                throw new TimeoutException(Tr.F("Ext_Error_PositionTimeout", timeout));
        }

        /// <summary>
        /// 异步等待外部数字输入触发。The hardware callback may run on a motion-card
        /// thread; waiting here keeps the mark loop backend-agnostic and cancellable.
        /// </summary>
        protected virtual async Task WaitForInputTriggerAsync(CancellationToken ct, int timeoutMs = 30000)
        {
            // Observers are told the wait started; the finally block always reports its end, even
            // on timeout or cancellation.
            ObserveProductionInputWait(true);
            try
            {
                var sw = Stopwatch.StartNew();
                // The port is clamped to 0..15, so 20 reads port 15 and -1 reads port 0.
                var port = Math.Clamp(InputPort, 0, 15);
            // Status 5 announces the wait to MessageReceived listeners.
            SendMessage(ExtensionAxisMessageArgs.StatusUpdate(5));
            while (!ct.IsCancellationRequested && sw.ElapsedMilliseconds < timeoutMs)
            {
                // The rotary driver's input is read whenever a driver is set, regardless of axis
                // type.
                var active = RotaryDriver != null
                    ? await RotaryDriver.ReadInputAsync(port, ct)
                    : _motionCard.IsDigitalInputActive(port);
                if (active)
                {
                    return;
                }
                await Task.Delay(10, ct);
            }
                // Follows the same timeout rule as WaitForPositionAsync, but uses the full
                // timeoutMs with no HomeTimeout cap.
                if (!ct.IsCancellationRequested)
                    throw new TimeoutException(Tr.F("Ext_Error_InputTimeout", timeoutMs));
            }
            finally
            {
                ObserveProductionInputWait(false);
            }
        }

        /// <summary>
        /// Rotary production clock: submitted optical work and the input wait
        /// belonging to it. This deliberately excludes fixture/rotary motion
        /// after the workpiece has already been submitted.
        /// </summary>
        internal bool? LastOpticalSubmissionHadOutput { get; set; }
        /// <summary>
        /// Accessed only through Interlocked operations, both here and in ResetCounters.
        /// </summary>
        private long _productionCompletedWorkpieces;
        internal long ProductionCompletedWorkpieces
            => System.Threading.Interlocked.Read(ref _productionCompletedWorkpieces);

        /// <summary>
        /// A workpiece contributes to the rotary clock only after its whole optical contour set
        /// has been accepted by the backend. Canceled or hardware-rejected submissions do not count.
        /// </summary>
        internal long ConfirmProductionWorkpiece()
            => System.Threading.Interlocked.Increment(ref _productionCompletedWorkpieces);

        /// <summary>
        /// Raised on cancellation and on errors in either mark loop, before Cleanup and the state
        /// change.
        /// </summary>
        internal event Action<Exception>? ProductionRunFailure;
        internal event Action<bool>? ProductionInputWaitChanged;
        /// <summary>
        /// Observer exceptions are traced and swallowed, so they cannot replace the original
        /// failure or escape the catch block.
        /// </summary>
        protected void ObserveProductionRunFailure(Exception error)
        {
            try { ProductionRunFailure?.Invoke(error); }
            catch (Exception observerError)
            { Trace.TraceError("Rotary production failure observer: " + observerError); }
        }
        private void ObserveProductionInputWait(bool waiting)
        {
            try { ProductionInputWaitChanged?.Invoke(waiting); }
            catch (Exception observerError)
            { Trace.TraceError("Rotary production clock observer: " + observerError); }
        }

        // Counts only accepted submissions; empty final enumerators are not workpieces.
        private void CountPreparedOutput(bool hasOutput, ref bool counted)
        {
            // The ref flag, reset for each layer, lets a layer add to TotalMarkCount at most once.
            if (!hasOutput || counted) return;
            counted = true;
            TotalMarkCount++;
            RaisePropertyChanged(nameof(TotalMarkCount));
        }
        /// <summary>
        /// False counts once per submitted layer; true counts one mark per workpiece, on its last
        /// layer.
        /// </summary>
        protected virtual bool CountPreparedWorkpieceOnce => false;

        /// <summary>
        /// Receives the number of finished pieces; the default ignores it and asks ShouldContinue.
        /// </summary>
        protected virtual bool ContinuePreparedWorkpieces(int completedPieces) => ShouldContinue();

        /// <summary>
        /// Called through the workpiece's MarkAsync before each layer is marked; the default does
        /// no positioning.
        /// </summary>
        protected virtual Task PositionPreparedLayerAsync(int layer, int layers,
            int completedPieces, CancellationToken ct) => Task.CompletedTask;

        /// <summary>
        /// Marking state begins only when the first piece with output arrives, so an empty first
        /// preparation leaves State unchanged.
        /// </summary>
        protected async Task StartLayerWorkpiecesAsync(
            Func<CancellationToken, Task<ILayerMarkWorkpiece>> prepare,
            CancellationToken ct)
        {
            _cts?.Dispose();
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var token = _cts.Token;
            bool started = false;
            try
            {
                bool completed = false;
                int completedPieces = 0;
                while (!token.IsCancellationRequested)
                {
                    // Each piece is disposed at the end of its own iteration, after all of its
                    // layers.
                    using var piece = await prepare(token);
                    token.ThrowIfCancellationRequested();
                    // A null piece, a piece without output, or a piece with zero layers ends the
                    // run normally, without the completion hook.
                    if (piece is null || !piece.HasOutput || piece.LayerCount == 0) break;
                    if (!started)
                    {
                        SetState(ExtensionAxisRunState.Marking);
                        started = true;
                    }

                    for (int layer = 0; layer < piece.LayerCount; layer++)
                    {
                        token.ThrowIfCancellationRequested();
                        if (InputTriggerEnabled)
                            await WaitForInputTriggerAsync(token);
                        bool counted = false;
                        try
                        {
                            if (!await piece.MarkAsync(layer,
                                t => PositionPreparedLayerAsync(layer, piece.LayerCount, completedPieces, t), token))
                                throw new InvalidOperationException(Tr.T("MW_MarkFailed"));
                            token.ThrowIfCancellationRequested();
                        }
                        catch
                        {
                            // On a failing layer, output the piece already confirms is still
                            // counted before the exception propagates.
                            CountPreparedOutput(CountPreparedWorkpieceOnce
                                ? piece.CompletedOutputConfirmed : piece.SubmissionOutputConfirmed, ref counted);
                            throw;
                        }
                        // With 3 layers in once-per-piece mode, only layer index 2 can count, and
                        // only if the piece confirms output. In per-layer mode, each layer whose
                        // submission had output counts, up to 3.
                        CountPreparedOutput(CountPreparedWorkpieceOnce
                            ? layer + 1 == piece.LayerCount && piece.HasConfirmedOutput
                            : piece.LastSubmissionHadOutput, ref counted);
                        // Distance is updated only for layers whose submission produced output.
                        if (piece.LastSubmissionHadOutput) UpdateTotalDistance();
                    }

                    // A piece without confirmed output stops the run with no piece increment and
                    // no completion hook.
                    if (!piece.HasConfirmedOutput)
                        break;
                    completedPieces++;
                    if (!ContinuePreparedWorkpieces(completedPieces))
                    {
                        completed = true;
                        break;
                    }
                }

                Cleanup();
                // If no piece ever started, State is left as it was.
                if (started) SetState(ExtensionAxisRunState.Idle);
                if (completed && !token.IsCancellationRequested)
                    await AfterMarkingCompletedAsync(token);
            }
            catch (OperationCanceledException ex)
            {
                ObserveProductionRunFailure(ex);
                Cleanup();
                if (started) SetState(ExtensionAxisRunState.Idle);
            }
            catch (Exception ex)
            {
                ObserveProductionRunFailure(ex);
                RotaryAxisDesktopLog.Log($"[ExtensionAxis] Prepared layer workpiece error: {ex}");
                Cleanup();
                var error = OperatorErrorText.FormatKnownExecutionFailure(ex) ?? ex.Message;
                // Unlike the cancellation path, a failure sets Error even when marking never
                // started, and it raises ErrorOccurred through ReportError.
                SetState(ExtensionAxisRunState.Error, error);
                ReportError(error);
            }
        }
    }
}
