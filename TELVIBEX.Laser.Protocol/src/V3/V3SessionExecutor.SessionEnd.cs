/*
 * Ends an FPGA session and enforces the boundary between parameter groups. It decides when the
 * board counts as idle by polling the status snapshot that another thread publishes. After
 * SESSION_END is written, FinishSessionEnd waits for idle, with FinalizeSessionEnd as the stricter
 * path that also requires session_active to clear. On timeout, both record LastError, unless an
 * earlier error exists, then issue EmergencyAbort and return false. A group switch first waits
 * until the points are consumed, then confirms idle. Nested types wrap producer and fiber faults,
 * hold immutable status snapshots and gate one-shot focus-axis commands.
 */
using System.Collections.Concurrent;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Laser.Protocol.Usb;

namespace TELVIBEX.Laser.Protocol.V3;

internal sealed partial class V3SessionExecutor
{
    /// <summary>
    /// Keeps the producer's exception both as InnerException and as ProducerFailure, and folds its
    /// message and the context into this message.
    /// </summary>
    private sealed class StreamingProducerFailureException : Exception
    {
        internal StreamingProducerFailureException(string context, Exception producerFailure)
            : base($"Streaming producer failed {context}: {producerFailure.Message}", producerFailure)
        {
            ProducerFailure = producerFailure;
        }

        internal Exception ProducerFailure { get; }
    }

    /// <summary>
    /// Immutable, so one Volatile.Read of the reference yields Status, UtcTicks and Tick from the
    /// same frame.
    /// </summary>
    private sealed class PublishedStatusSnapshot
    {
        public PublishedStatusSnapshot(ILaserProtocol.V3Status status, long utcTicks, int tick)
        {
            Status = status;
            UtcTicks = utcTicks;
            Tick = tick;
        }

        public ILaserProtocol.V3Status Status { get; }
        public long UtcTicks { get; }
        public int Tick { get; }
    }

    /// <summary>
    /// Threshold 65,535 = (1 &lt;&lt; 16) - 1: 65,534 points return false, 65,535 return true;
    /// RequireGroupSwitchCompletion repeats the same test inline.
    /// </summary>
    internal static bool RequiresIdleCompletion(int totalPoints)
        => totalPoints >= (1 << 16) - 1;

    internal static bool IsMovedModuloWithinCompletionTolerance(
        int movedBaseline, int movedNow, long expectedPoints)
    {
        // Masking to 16 bits survives counter wrap: baseline 65,530 and now 4 give (4 - 65,530) &
        // 0xFFFF = 10.
        int delta = (movedNow - movedBaseline) & 0xFFFF;
        // Only the low 16 bits are compared, so 70,000 expected points compare as 4,464.
        int expected = (int)(expectedPoints & 0xFFFFL);
        if (delta == expected)
        {
            return true;
        }

        // A group whose 65,535 points round up to 66 cycles spans 67 samples.
        // Reaching only the second last of those samples proves tick completion;
        // the explicit idle confirmation then proves the FPGA stream has stopped.
        if (expectedPoints <= 1)
        {
            // For 0 or 1 expected points the one-short value would be 0 or below, which would
            // accept a counter that never moved.
            return false;
        }

        // Example: 65,535 expected points also accept a delta of 65,534.
        int oneSampleShort = (int)((expectedPoints - 1L) & 0xFFFFL);
        return delta == oneSampleShort;
    }

    /// <summary>
    /// Strict variant with no one-sample tolerance.
    /// </summary>
    internal static bool IsMovedModuloExactlyComplete(
        int movedBaseline, int movedNow, long expectedPoints)
        => ((movedNow - movedBaseline) & 0xFFFF)
            == (int)(expectedPoints & 0xFFFFL);

    // ==================== 阶段切换 / 尾部排空 / 转档等待 ====================

    // 结束协议必须先向 FPGA 写入 SESSION_END，再接受用户取消。
    // FPGA 的 session_active 在写入后具有固定 1 us 尾段；若等待用户取消再写，
    // 高频操作很容易错过这个极短窗口，使 PC 认为停止、板卡却仍拒绝启动。
    private bool FinishSessionEnd(string ctx, CancellationToken ct, int statusTickAfterEndWrite)
    {
        // Strict path with a fixed 800 ms budget that also requires session_active to clear.
        if (RequireSessionInactiveAfterEnd)
            return FinalizeSessionEnd(ctx, 800, ct, statusTickAfterEndWrite);

        // Lenient path: session_active may still be set, but a status frame newer than the
        // SESSION_END write is still required.
        if (WaitForFpgaIdle(
                RotaryDoneConfirmTimeoutMs,
                ct,
                requireSessionInactive: false,
                statusTickAfterEndWrite))
            return true;

        // An earlier, more specific error is kept rather than overwritten.
        if (LastError == null)
        {
            LastError =
                $"SESSION_END 后未确认板卡空闲 ({ctx})，本次加工按失败处理。" +
                LatestStatusDiag();
        }

        // The abort's outcome is only logged; the run fails either way.
        bool recovered = EmergencyAbort($"{ctx}-post-session-end-timeout", true);
        LogSafetyCritical(
            $"[V3Executor] SESSION_END timeout handled by immediate ABORT " +
            $"(confirmed={recovered}): {LastError}");
        return false;
    }

    private bool FinalizeSessionEnd(
        string ctx,
        int timeoutMs,
        CancellationToken ct,
        int statusTickAfterEndWrite)
    {
        // Returns at once on a confirmed idle frame; otherwise it aborts and returns false.
        if (WaitForFpgaIdle(
                timeoutMs,
                ct,
                requireSessionInactive: true,
                statusTickAfterEndWrite))
            return true;

        // SESSION_END 的行为规范允许尾段保活。超时表示 PC 未能确认板卡已离开工作态；
        // 此时 ABORT 是安全兜底，但不能被解释为本次加工已经完成。
        bool recovered = EmergencyAbort($"{ctx}-post-session-end", true);
        LogSafetyCritical(
            $"[V3Executor] SESSION_END did not clear session_active ({ctx}); " +
            $"immediate ABORT confirmed={recovered}.");
        // A timeout caused by cancellation, from the token or the IsCancelRequested callback, is
        // not reported as a board fault; a null callback counts as not cancelled.
        if (!ct.IsCancellationRequested &&
            IsCancelRequested?.Invoke() != true &&
            LastError == null)
        {
            string message =
                recovered
                    ? "SESSION_END did not clear board session; ABORT recovered the link but task completion is unknown."
                    : "SESSION_END did not clear board session; board reset is required.";
            LastError = message;
        }

        return false;
    }

    /// <summary>轮询板卡状态直到 FIFO 为空且 marking_active 已清除 (规范 §5.5/§5.6 的空闲判据)。
    /// 调用方队列需使用固定 1 Hz 状态轮询。新增 EP6 状态中继物理送达只证明每
    /// 个采样点已执行；轻量读取可同时观察内部 marking_active 淬尾。空闲确认前
    /// 还需观察到命令确认后的新状态帧，避免把上一轮历史行误判为本次尾部执行。</summary>
    private bool WaitForFpgaIdle(
        int timeoutMs,
        CancellationToken ct,
        bool requireSessionInactive = false,
        int? statusTickMustAdvanceFrom = null,
        Action? terminalProbe = null)
    {
        // Wall-clock deadline polled about every millisecond; false means timeout, while faults
        // and cancellation throw out of the loop.
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            // The final FIFO update and the idle status may arrive on different
            // USB packets.  A prompt cancellation/idle token therefore has to be
            // re-checked for every snapshot, not only after FIFO has drained.
            terminalProbe?.Invoke();
            ThrowIfCancellationOrTerminalFault(ct);
            // Reads the reference that the status thread last published; null means no frame yet,
            // so the loop keeps waiting.
            PublishedStatusSnapshot? snapshot =
                Volatile.Read(ref _publishedStatus);
            if (snapshot != null)
            {
                ILaserProtocol.V3Status status = snapshot.Status;
                // Every snapshot is screened for alarms before the idle test.
                RejectAlarmStatus(status, "FPGA idle confirmation");
                // With no tick given, any snapshot counts, including one older than the command.
                bool freshObservation =
                    statusTickMustAdvanceFrom == null ||
                    HasStatusFrameAdvanced(
                        statusTickMustAdvanceFrom.Value,
                        snapshot.Tick);
                bool sessionInactive =
                    !requireSessionInactive || !status.SessionActive;
                if (freshObservation &&
                    sessionInactive &&
                    !status.MarkingActive &&
                    status.FifoFill == 0)
                {
                    // Probe and cancellation are checked again so that a fault arriving together
                    // with the idle frame is not reported as success.
                    terminalProbe?.Invoke();
                    ThrowIfCancellationOrTerminalFault(ct);
                    return true;
                }
            }
            Thread.Sleep(1);
        }
        return false;
    }

    /// <summary>
    /// Fixed 2 s wait without the session or tick conditions; MayApplyGroupParametersAfterIdleWait
    /// has the final say, and a false result becomes a TimeoutException.
    /// </summary>
    private void RequireGroupSwitchIdle(
        CancellationToken ct,
        string context)
    {
        if (!MayApplyGroupParametersAfterIdleWait(
                WaitForFpgaIdle(2000, ct)))
        {
            throw new TimeoutException(
                $"FPGA idle was not confirmed before parameter switch ({context}).");
        }
    }

    private int EstimatePointDrainTimeoutMs(long holdCycles, long pointCount)
    {
        // max(holdCycles, max(1, points) × 500) / 48,000, rounded up, plus 500 and a non-negative
        // buffer: 1,000,000 points give 10,417 + 500 = 10,917 ms with a zero buffer.
        double computedTimeoutMs =
            Math.Ceiling(
                Math.Max(
                    Math.Max(0.0, holdCycles),
                    Math.Max(1.0, pointCount) * 500.0) /
                48_000.0) +
            500.0 +
            Math.Max(0, PointDrainBufferMs);
        // Clamped before the cast to avoid overflow; small jobs get at least 8,000 ms (1,000
        // points would compute 511).
        return computedTimeoutMs >= int.MaxValue
            ? int.MaxValue
            : Math.Max(8_000, (int)computedTimeoutMs);
    }

    /// <summary>组切换顺序是 FPGA 真源：先确认本组总循环数已离开 FIFO，并且
    /// FPGA marking_active/session 已空闲，再允许写入下一组 ParamGroup。握手 ACK 与
    /// ProcessControl 全局计数可提前完成，不能单独构成转档边界。</summary>
    private void RequireGroupSwitchCompletion(
        int movedBaseline,
        long expectedPoints,
        int timeoutMs,
        ushort? expectedFinalX,
        ushort? expectedFinalY,
        CancellationToken ct,
        string context)
    {
        // Zero or negative point counts skip the consumption wait and go straight to the idle
        // check.
        if (expectedPoints > 0)
        {
            WaitForPointsConsumed(
                movedBaseline,
                expectedPoints,
                timeoutMs,
                ct,
                $"切换参数 ({context})",
                requireIdleConfirmation: expectedPoints >= (1 << 16) - 1,
                expectedFinalX: expectedFinalX,
                expectedFinalY: expectedFinalY);
        }
        // Cancellation is checked on both sides of the idle wait so that a cancel is not logged as
        // a confirmed boundary.
        CheckCancel(ct);
        RequireGroupSwitchIdle(ct, context);
        CheckCancel(ct);
        Log($"[V3Executor] 参数切换边界已确认: {context}, points={expectedPoints}, " +
            $"target=({expectedFinalX?.ToString() ?? "-"},{expectedFinalY?.ToString() ?? "-"}).");
    }

    private void RunPostSessionFiberWait(
        V3FiberSessionConfig? configuration,
        string context,
        CancellationToken ct)
    {
        // No configuration or a settle time of zero or less means no hardware wait.
        if (configuration == null || configuration.PostSessionSettleUs <= 0)
        {
            return;
        }

        CheckCancel(ct);
        RunFiberHardwareWait(
            configuration.PostSessionSettleUs,
            $"{context}/post-session",
            ct);
        CheckCancel(ct);
    }

    /// <summary>
    /// Status is shown in the message as eight hex digits and also kept raw for callers.
    /// </summary>
    private sealed class FiberExecutorNotReadyException : InvalidOperationException
    {
        public FiberExecutorNotReadyException(
            string executorName,
            string context,
            uint status)
            : base(
                $"{executorName} executor is not in a safe start state " +
                $"({context}, status=0x{status:X8}).")
        {
            ExecutorName = executorName;
            Context = context;
            Status = status;
        }

        public string ExecutorName { get; }
        public string Context { get; }
        public uint Status { get; }
    }

    /// <summary>
    /// _state is 0 while pending, 1 once started and 2 once cancelled; both transitions CAS from 0,
    /// so begin and cancel cannot both win.
    /// </summary>
    private sealed class FocusAxisCommand<T> : IFocusAxisCommand
    {
        private readonly Func<V3SessionExecutor, CancellationToken, T> _operation;
        /// <summary>
        /// Asynchronous continuations keep awaiters from running inline on the thread that
        /// completes the command.
        /// </summary>
        private readonly TaskCompletionSource<T> _completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        private int _state;

        internal FocusAxisCommand(Func<V3SessionExecutor, CancellationToken, T> operation)
        {
            _operation = operation;
        }

        internal Task<T> Completion => _completion.Task;

        public bool TryBegin()
            => Interlocked.CompareExchange(ref _state, 1, 0) == 0;

        internal void CancelIfPending()
        {
            if (Interlocked.CompareExchange(ref _state, 2, 0) == 0)
            {
                _completion.TrySetCanceled();
            }
        }

        /// <summary>
        /// The operation's result or exception goes only to Completion and never propagates to the
        /// executor.
        /// </summary>
        public void Execute(V3SessionExecutor executor, CancellationToken ct)
        {
            try
            {
                _completion.TrySetResult(_operation(executor, ct));
            }
            catch (Exception ex)
            {
                _completion.TrySetException(ex);
            }
        }
    }
}
