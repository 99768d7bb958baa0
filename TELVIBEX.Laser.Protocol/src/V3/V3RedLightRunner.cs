/*
 * Runs a looping or one-shot red-light outline preview over USB on a dedicated background thread,
 * and can stop it from another thread. Start precomputes the encoded preview points, then RunLoop
 * runs the whole session in order: drain stale EP4 input, crypto handshake, register setup,
 * confirmed SESSION_START, throttled POINT batches, and a shutdown that must see the board go
 * idle. The nested Ep4ReaderHelper owns a second thread that decodes EP4 status, ack and
 * register-response packets, and wakes the runner's waits through monitors. Stop cancels the run
 * and resets the EP2 OUT pipe, and the abort path waits for that reset before it writes ABORT.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Laser.Protocol.Usb;
using TELVIBEX.Occt;

namespace TELVIBEX.Laser.Protocol.V3
{
    /// <summary>
    /// 红光轮廓运行器 - 通过 USB 向控制板发送红光预览轨迹，让用户观察图形范围。
    /// 
    /// 流程：
    ///   1. CryptoTime + RandA + RandB + CryptoVerify + 验证 + CryptoAck
    ///   2. REG_WRITE: reg16 = 2400
    ///   3. REG_WRITE: reg20 = laserType
    ///   4. REG_WRITE: reg32 = 16384
    ///   5. REG_WRITE: reg50 = 60
    ///   6. SESSION_START（确认会话激活后再开启红光指示）
    ///   7. POINT 包（红光轮廓路径，按 FIFO 水位节流）
    ///   8. SESSION_END 或 ABORT，并关闭红光指示
    /// </summary>
    internal sealed class V3RedLightRunner
    {
        /// <summary>
        /// Only the transport supplied at construction is used; UsesTransport compares against it
        /// by reference.
        /// </summary>
        private readonly IXD2DUsbTransport _transport;
        private readonly V3Protocol _proto;
        /// <summary>
        /// Optional safety callbacks. Each is invoked inside try/catch, so an exception thrown by a
        /// subscriber never interrupts shutdown.
        /// </summary>
        private readonly Action? _onSafetyStopLatched;
        private readonly Action<bool>? _onStopOutputWritten;
        private readonly Action<bool>? _onRedPointerOutputWritten;
        /// <summary>
        /// The current run's execution thread. StopAndWait joins it, and Start clears it if the
        /// thread fails to start.
        /// </summary>
        private Thread? _thread;
        /// <summary>
        /// Set by Stop and never cleared in this class, so Start refuses to run once any stop has
        /// been requested. RunLoop polls it between batches.
        /// </summary>
        private volatile bool _stopRequested;
        private volatile bool _isRunning;
        /// <summary>
        /// Default true means "no reader running". RunLoop sets it false before starting the EP4
        /// reader and stores the result of the reader's Stop at shutdown.
        /// </summary>
        private volatile bool _ep4ReaderStopped = true;
        /// <summary>
        /// Drops to false once SESSION_START is about to be sent. It only becomes true again if
        /// shutdown saw a fresh idle status and the red pointer was released.
        /// </summary>
        private volatile bool _hardwareIdleConfirmed = true;
        /// <summary>
        /// Set when ABORT was confirmed by a fresh session-inactive status. CipherWasReset lets
        /// callers see this after the run.
        /// </summary>
        private volatile bool _cipherResetDuringStop;
        /// <summary>
        /// Guards the run/stop transition: _isRunning, _stopRequested, _runCts and _thread are read
        /// and changed together under this lock.
        /// </summary>
        private readonly object _runStateLock = new();
        /// <summary>
        /// Handoff between Stop and AbortAndConfirmIdle. Stop resets it before it resets the EP2
        /// OUT pipe and sets it afterwards, and the abort path waits on it for up to 1500 ms.
        /// </summary>
        private readonly ManualResetEventSlim _stopWakeResetCompleted = new(initialState: true);
        /// <summary>
        /// Cancellation source of the current run. It is cleared, only if it still belongs to that
        /// run, when the run ends or fails to start.
        /// </summary>
        private CancellationTokenSource? _runCts;

        public bool IsRunning => _isRunning;
        public bool IsEp4ReaderStopped => _ep4ReaderStopped;
        public bool IsHardwareIdleConfirmed => _hardwareIdleConfirmed;
        public bool CipherWasReset => _cipherResetDuringStop;
        /// <summary>
        /// Reference comparison only. Two wrappers around the same device count as different
        /// transports.
        /// </summary>
        internal bool UsesTransport(IXD2DUsbTransport transport) => ReferenceEquals(_transport, transport);

        /// <summary>
        /// Raised on the execution thread at the end of every RunLoop, including runs that failed
        /// early. Exceptions thrown by handlers are swallowed.
        /// </summary>
        public event Action<V3RedLightRunner>? Stopped;

        /// <summary>
        /// A null protocol gets a fresh V3Protocol. A null transport throws ArgumentNullException
        /// at once.
        /// </summary>
        public V3RedLightRunner(
            IXD2DUsbTransport transport,
            V3Protocol? proto = null,
            Action? onSafetyStopLatched = null,
            Action<bool>? onStopOutputWritten = null,
            Action<bool>? onRedPointerOutputWritten = null)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _proto = proto ?? new V3Protocol();
            _onSafetyStopLatched = onSafetyStopLatched;
            _onStopOutputWritten = onStopOutputWritten;
            _onRedPointerOutputWritten = onRedPointerOutputWritten;
        }

        /// <summary>
        /// 启动红光轮廓预览。
        /// 预览只经由 EP2 发送红光位姿。红光占用独立 GPIO4，不进入运动流水线。
        /// </summary>
        public bool Start(
            IReadOnlyList<Pnt> outline,
            double fieldSizeMm,
            bool loop = true,
            double speedMmPerS = 5000.0,
            byte laserType = 0x00,
            TELVIBEX.Core.Laser.Calibration.TELVIBEXCalibrationParams? calibration = null,
            byte? redPointerGpioIndex = null,
            bool enableRedPointer = false)
        {
            // First check, done before any expensive work. It is repeated under the lock at 113
            // because Stop or another Start may run while the points are being encoded.
            lock (_runStateLock)
            {
                if (_isRunning || _stopRequested)
                    return false;
            }

            // Rejects a null outline, one with fewer than two points, or a non-positive speed or
            // field size, without touching any state.
            if (outline == null || outline.Count < 2)
                return false;
            if (speedMmPerS <= 0 || fieldSizeMm <= 0)
                return false;

            // These flags are reset outside the lock, before the second check. They describe the
            // previous run only while no new run is active.
            _ep4ReaderStopped = true;
            _hardwareIdleConfirmed = true;
            _cipherResetDuringStop = false;

            // 预计算红光帧，启动前失败不得进入执行状态。
            byte[] outlineBytes;
            // Any exception during conversion or encoding returns false, so a failed
            // precomputation never marks the runner as running.
            List<ILaserProtocol.V3Point> redPoints;
            CancellationTokenSource runCts;
            Thread runner;
            try
            {
                // Converts the outline into red-light preview points using a 0.1 time interval and
                // the optional calibration. An empty result is treated as failure.
                redPoints = V3TrackConverter.GenerateRedLightOutline(
                    outline, fieldSizeMm, speedMmPerS, timeInterval: 0.1, calibration);
                if (redPoints.Count == 0)
                    return false;

                // Encoded once. RunLoop rewrites the sequence bytes in this same array for every
                // loop pass.
                outlineBytes = _proto.EncodeBatchPoints(redPoints);
            }
            catch (Exception)
            {
                return false;
            }

            // Second check. Only this block publishes _runCts, _thread and _isRunning, so two
            // racing Start calls cannot both succeed.
            lock (_runStateLock)
            {
                if (_stopRequested || _isRunning)
                    return false;
                // Disposes any cancellation source left over from an earlier run before replacing
                // it.
                _runCts?.Dispose();
                runCts = new CancellationTokenSource();
                _runCts = runCts;
                // Leaves the handoff event signalled, so an abort that happens without a
                // Stop-initiated reset does not wait 1500 ms.
                _stopWakeResetCompleted.Set();
                // The lambda captures this run's own runCts, so the thread's cleanup only clears
                // _runCts if no newer run has replaced it.
                runner = new Thread(() => RunLoop(
                    outlineBytes,
                    redPoints.Count,
                    loop,
                    laserType,
                    redPointerGpioIndex,
                    enableRedPointer,
                    runCts))
                {
                    IsBackground = true,
                    Name = "V3RedLightRunner"
                };
                _thread = runner;
                _isRunning = true;
            }

            // If Thread.Start throws, the state published above is rolled back and false is
            // returned. The Stopped event is not raised in that case because RunLoop never ran.
            try
            {
                runner.Start();
                return true;
            }
            catch (Exception)
            {
                // Clears only the fields that still refer to this attempt, then marks the runner
                // idle and the reader stopped.
                lock (_runStateLock)
                {
                    if (ReferenceEquals(_thread, runner))
                        _thread = null;
                    if (ReferenceEquals(_runCts, runCts))
                        _runCts = null;
                    _isRunning = false;
                    _ep4ReaderStopped = true;
                }
                try { runCts.Dispose(); } catch { }
                return false;
            }
        }

        /// <summary>
        /// 立刻请求停止。USB ABORT 由执行线程发送，
        /// 避免从消息泵同步调用产生不可控阻塞。
        /// </summary>
        public void Stop()
        {
            // Stop does no USB work except an EP2 OUT pipe reset. ABORT itself is written later by
            // the execution thread in AbortAndConfirmIdle.
            CancellationTokenSource? cts;
            bool waitingForExecutionThread;
            lock (_runStateLock)
            {
                // Only the first Stop call during an active run performs the handoff. Later calls
                // just cancel again, which is harmless.
                bool initiatedStop = !_stopRequested;
                _stopRequested = true;
                cts = _runCts;
                // Example: if Stop is called while idle, _runCts is null, so the event is not
                // reset and no pipe reset happens.
                waitingForExecutionThread = initiatedStop && _isRunning && cts != null;
                if (waitingForExecutionThread)
                    _stopWakeResetCompleted.Reset();
            }

            // The source may already have been disposed by the run's own cleanup.
            // ObjectDisposedException is ignored in that case.
            try { cts?.Cancel(); }
            catch (ObjectDisposedException) { }

            // The pipe reset can unblock an EP2 write that is stuck on the execution thread. The
            // finally block signals the abort path even when the reset throws.
            if (waitingForExecutionThread)
            {
                try { _transport.ResetEp2OutPipe(); }
                catch { }
                finally { _stopWakeResetCompleted.Set(); }
            }
        }

        /// <summary>
        /// Returns true only if the execution thread finished in time and the last run both stopped
        /// its EP4 reader and confirmed hardware idle.
        /// </summary>
        public bool StopAndWait(int timeoutMs)
        {
            Stop();
            var t = _thread;
            if (t == null)
                return !_isRunning && _ep4ReaderStopped && _hardwareIdleConfirmed;
            // When called from the execution thread itself, for example from a Stopped handler,
            // joining would deadlock, so only the current flags are reported.
            if (ReferenceEquals(t, Thread.CurrentThread))
                return !_isRunning && _ep4ReaderStopped && _hardwareIdleConfirmed;
            bool joined = false;
            try { joined = t.Join(Math.Max(0, timeoutMs)); }
            catch { }
            // A negative timeout is clamped to 0, which makes this a non-blocking check. Join
            // exceptions count as not joined.
            return joined && !_isRunning && _ep4ReaderStopped && _hardwareIdleConfirmed;
        }

        /// <summary>
        /// Session body for one run. The inner finally always runs the shutdown path once the EP4
        /// reader is started, and the outer finally always raises Stopped and clears run state,
        /// whatever exception ended the session.
        /// </summary>
        private void RunLoop(byte[] outlineBytes, int totalPoints, bool loop, byte laserType,
            byte? redPointerGpioIndex, bool enableRedPointer, CancellationTokenSource cts)
        {
            try
            {
                // A Stop that landed between Start and thread entry ends the run here, before any
                // USB traffic.
                cts.Token.ThrowIfCancellationRequested();

                // Runs before the reader thread starts, so the packets it discards cannot be taken
                // as answers to this run's handshake or register reads.
                DrainStaleEp4BeforeHandshake(cts.Token);

                // 启动 EP4 读取线程（同时检查 ALARM 和读寄存器响应）
                var ep4Reader = new Ep4ReaderHelper(_transport, _proto, cts.Token);
                // Marked false before the reader starts, so a failure in between still reports the
                // reader as not stopped.
                _ep4ReaderStopped = false;
                ep4Reader.Start();

                bool sessionStarted = false;
                bool completedSuccessfully = false;
                bool handshakeCompleted = false;
                bool faulted = false;

                try
                {
                // 加密握手
                if (!PerformCryptoHandshake(ep4Reader, cts.Token))
                    return;
                // From here on, shutdown treats the pointer output as something that must be
                // released explicitly.
                handshakeCompleted = true;

                // Start monitoring only for this redlight run. Declaring a
                // destination servo fault earlier would also latch stale FIFO
                // status from a previous cutting run.
                ep4Reader.ArmAlarmDetection();

                // 先把停止输出置为正常运行电平，并确保红光指示关闭。
                SetStopOutput(normalRun: true, ct: cts.Token);
                // The pointer is forced off before configuration. SetRedPointer throws for any
                // GPIO index other than 4, which ends the run through the outer catch.
                if (redPointerGpioIndex.HasValue)
                    SetRedPointer(redPointerGpioIndex.Value, false, cts.Token);

                // 配置红光寄存器
                SendRegWrite(16, 2400, cts.Token);
                SendRegWrite(20, laserType, cts.Token);
                SendRegWrite(32, 16384, cts.Token);
                SendRegWrite(50, 60, cts.Token);

                // Register 91 is the moved-count register named in the exception text. Its low 16
                // bits become the baseline that WaitForMovedCount measures progress from.
                uint movedBaselineRaw = ep4Reader.ReadRegister(
                    _proto, _transport, 91, cts.Token);
                if (movedBaselineRaw == uint.MaxValue)
                    throw new TimeoutException("REDPT session start rejected: moved_cnt baseline unavailable.");
                // Example: raw 0x0001_2345 gives a baseline of 0x2345. Only the low 16 bits take
                // part in the wraparound arithmetic.
                int movedBaseline = (int)movedBaselineRaw & 0xFFFF;
                // Throws if the integrity register cannot be read or if either of its two low bits
                // is set. Either way no session is opened.
                EnsurePointIntegrityClear(ep4Reader, "before REDPT SESSION_START", cts.Token);
                // Cleared before SESSION_START is written, so a failure while writing it still
                // counts as "session started" and takes the abort path.
                _hardwareIdleConfirmed = false;
                sessionStarted = true;

                // Confirm SESSION_START before any POINT can occupy the board input FIFO.
                long sessionSequence = ep4Reader.StatusSequence;
                // The sequence captured above makes WaitForSessionActive ignore any status that
                // arrived before this write, and it fails after 800 ms or on a fresh alarm status.
                _transport.WriteEp2Async(_proto.EncodeSessionStart(), cts.Token)
                    .GetAwaiter().GetResult();
                // v0.5.5 status semantics: SessionActive only, no observed driver idle transition yet.
                if (!ep4Reader.WaitForSessionActive(sessionSequence, 800))
                    throw new TimeoutException("REDPT SESSION_START was not confirmed active; no POINT was submitted.");

                    // Turn on the pointer only after the board has confirmed
                    // that the REDPT session is active.
                    if (redPointerGpioIndex.HasValue && enableRedPointer)
                        SetRedPointer(redPointerGpioIndex.Value, true, cts.Token);

                // 发送红光轮廓点
                int bytesPerPoint = V3Protocol.BytesPerPoint;
                // Points are sent ten per EP2 write. Example: a 25-point outline goes out as
                // batches of 10, 10 and 5 points.
                const int pointsPerBatch = 10;
                byte packetSequence = 0;
                long submittedPoints = 0;

                do
                {
                    // Checked once per pass. An armed alarm marks the run faulted, so shutdown
                    // asserts the safety stop during abort.
                    if (_stopRequested)
                        break;
                    if (ep4Reader.HasError)
                    {
                        faulted = true;
                        break;
                    }

                    // Renumbers the per-point sequence bytes in place before every pass,
                    // continuing from packetSequence, so repeated passes do not reuse earlier
                    // sequence values.
                    V3Protocol.RewritePointSequences(outlineBytes, bytesPerPoint, ref packetSequence);

                    int batchOffset = 0;
                    while (batchOffset < outlineBytes.Length)
                    {
                        // Throttle: while the last reported FIFO fill is above 8000, the loop
                        // waits in steps of up to 500 ms for it to fall to 5000 or below, and
                        // leaves early on stop or alarm.
                        if (_stopRequested)
                            break;

                        // FIFO 水位过高时等待回落
                        while (ep4Reader.FifoFill > 8000 && !_stopRequested)
                        {
                            if (ep4Reader.HasError)
                                break;
                            ep4Reader.WaitForFifoAtMost(5000, 500);
                        }

                        if (_stopRequested || ep4Reader.HasError)
                            break;
                        // The last batch may be short. Example: after two full batches of a
                        // 25-point outline, only 5 points' worth of bytes remain.
                        int submitBytes = Math.Min(pointsPerBatch * bytesPerPoint,
                            outlineBytes.Length - batchOffset);
                        byte[] batch = new byte[submitBytes];
                        Array.Copy(outlineBytes, batchOffset, batch, 0, submitBytes);
                        int batchPoints = submitBytes / bytesPerPoint;
                        // Counted before the write, so a batch ack that arrives quickly is not
                        // rejected for exceeding the points submitted so far.
                        ep4Reader.NotePointsSubmitted(batchPoints);
                        _transport.WriteEp2Async(batch, cts.Token).GetAwaiter().GetResult();
                        submittedPoints += batchPoints;
                        // Advances by a full batch even after a short final batch, which only
                        // overshoots the array length and ends the inner loop.
                        batchOffset += pointsPerBatch * bytesPerPoint;
                    }

                    // In loop mode, waits 20 ms between passes. A one-shot run leaves the do-while
                    // after one pass.
                    if (loop && !_stopRequested)
                    {
                        Thread.Sleep(20); // 等待上一帧完成
                    }
                } while (loop && !_stopRequested);

                // One-shot runs must see the board's moved count advance by every submitted point
                // before ending the session, otherwise the run throws and shuts down through the
                // abort path.
                if (!loop && !_stopRequested && !ep4Reader.HasError &&
                    !WaitForMovedCount(ep4Reader, movedBaseline, submittedPoints, cts.Token))
                    throw new TimeoutException("REDPT preview points did not reach moved_cnt before SESSION_END.");
                if (!loop && !_stopRequested && !ep4Reader.HasError)
                    EnsurePointIntegrityClear(ep4Reader, "after REDPT point stream", cts.Token);

                // Success requires that no stop, cancellation or alarm happened. A looping preview
                // therefore never completes successfully and always ends in ABORT.
                completedSuccessfully = !_stopRequested && !cts.IsCancellationRequested && !ep4Reader.HasError;

                }
                finally
                {
                    // Any session that ended without success and without a user stop is treated as
                    // a fault, which makes the abort path assert the safety stop.
                    if (sessionStarted && !completedSuccessfully && !_stopRequested && !cts.IsCancellationRequested)
                        faulted = true;
                    // Terminate only after the driver has gone quiet. FPGA may still be
                    // draining buffered motion when the host finishes transmitting bytes.
                    bool shutdownObserved;
                    bool confirmedByAbort = false;
                    // Pre-set to true when no session was started, so the pointer-off write below
                    // is still attempted after a completed handshake.
                    bool releasePhysicsUnconfirmed = !sessionStarted;
                    if (sessionStarted)
                    {
                        // The out values report whether the abort path already turned the pointer
                        // off, and whether the pointer-off step is known to apply.
                        shutdownObserved = TerminateSessionAndConfirmIdle(
                            ep4Reader,
                            completedSuccessfully,
                            faulted,
                            redPointerGpioIndex,
                            out confirmedByAbort,
                            out releasePhysicsUnconfirmed);
                    }
                    else
                    {
                        // Without a session, only an idle status received after this point, and
                        // one that passes the validated abort-idle check within 500 ms, counts as
                        // quiet. A failed handshake never counts.
                        long s = ep4Reader.StatusSequence;
                        shutdownObserved = handshakeCompleted &&
                            ep4Reader.WaitForFreshIdle(s, 500, requireValidatedAbortIdle: true);
                    }
                    // The pointer counts as released if the handshake never completed, if the
                    // abort path released it, or if a fresh pointer-off write here succeeds.
                    // Example: a graceful SESSION_END gives false and true, so
                    // TryReleaseRedPointer decides.
                    bool redReleased = !handshakeCompleted || confirmedByAbort ||
                        (releasePhysicsUnconfirmed && TryReleaseRedPointer(redPointerGpioIndex));
                    // An unconfirmed shutdown of a started session, or a pointer that may still be
                    // on, latches the external safety stop.
                    if ((sessionStarted && !shutdownObserved) || !redReleased)
                    {
                        try { _onSafetyStopLatched?.Invoke(); }
                        catch { }
                    }
                    // A run whose handshake failed leaves this false, because shutdownObserved
                    // requires a completed handshake.
                    _hardwareIdleConfirmed = shutdownObserved && redReleased;
                    // Stop joins the reader for up to about one second, and its result feeds
                    // IsEp4ReaderStopped.
                    _ep4ReaderStopped = ep4Reader.Stop();
                }
            }
            catch (OperationCanceledException)
            {
                // 正常停止
            }
            catch (Exception)
            {
                // 连接丢失或其他错误
            }
            finally
            {
                try
                {
                    // Handlers may call StopAndWait. At this point _isRunning is still true, so
                    // they see the run as not yet finished.
                    Stopped?.Invoke(this);
                }
                catch { }
                finally
                {
                    // Clears _runCts only if a newer run has not replaced it, then disposes this
                    // run's source.
                    lock (_runStateLock)
                    {
                        if (ReferenceEquals(_runCts, cts))
                            _runCts = null;
                    }
                    try { cts.Dispose(); }
                    catch { }
                    // Set last, so a caller that sees IsRunning false knows every cleanup step
                    // above has finished.
                    _isRunning = false;
                }
            }
        }

        /// <summary>
        /// Only GPIO index 4 is accepted, matching the dedicated pointer output. The callback hears
        /// about the new state only after the EP2 write succeeded.
        /// </summary>
        private void SetRedPointer(byte gpioIndex, bool enabled, CancellationToken ct)
        {
            if (gpioIndex != 4)
                throw new ArgumentOutOfRangeException(nameof(gpioIndex));
            var command = _proto.EncodeRedPointer(enabled);
            _transport.WriteEp2Async(command, ct).GetAwaiter().GetResult();
            try { _onRedPointerOutputWritten?.Invoke(enabled); } catch { }
        }

        /// <summary>
        /// With normalRun true, writes the stop command with its enabled flag cleared, then reports
        /// false to the stop-output callback.
        /// </summary>
        private void SetStopOutput(bool normalRun, CancellationToken ct)
        {
            if (!normalRun)
                return;
            bool enabled = !normalRun;
            var cmd = _proto.EncodeStop(enabled);
            _transport.WriteEp2Async(cmd, ct).GetAwaiter().GetResult();
            try { _onStopOutputWritten?.Invoke(enabled); } catch { }
        }

        /// <summary>
        /// Polls register 91 every 2 ms and adds up its forward 16-bit movement until
        /// expectedPoints have moved. It returns false on alarm or when the deadline passes.
        /// </summary>
        private bool WaitForMovedCount(
            Ep4ReaderHelper ep4Reader,
            int movedBaseline,
            long expectedPoints,
            CancellationToken ct)
        {
            long delivered = 0;
            int previous = movedBaseline;
            // The deadline allows 3000 ms plus expectedPoints × 500 / 48000. Example: 96000 points
            // give 1000 + 3000 = 4000 ms, and zero points give the 3000 ms floor.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(
                Math.Max(3_000, expectedPoints * 500 / 48_000 + 3_000));
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                if (ep4Reader.HasError)
                    return false;
                uint raw = ep4Reader.ReadRegister(_proto, _transport, 91, ct);
                if (raw != uint.MaxValue)
                {
                    int current = (int)raw & 0xFFFF;
                    // Masking handles the 16-bit wrap. Example: previous 65530 and current 5 give
                    // a delta of 11. A raw step of 32768 or more, such as 100 to 99 (delta 65535),
                    // is ignored, and previous stays unchanged.
                    int delta = (current - previous) & 0xFFFF;
                    if (delta < 32768)
                    {
                        delivered += delta;
                        previous = current;
                        if (delivered >= expectedPoints)
                            return true;
                    }
                }
                // A failed read (uint.MaxValue) simply retries, because ReadRegister already
                // waited up to 2 s.
                Thread.Sleep(2);
            }
            return false;
        }

        /// <summary>
        /// Reads register 92, named POINT_INTEGRITY in the messages. It throws TimeoutException
        /// when no value arrives and InvalidOperationException when either of the two low bits is
        /// set.
        /// </summary>
        private void EnsurePointIntegrityClear(
            Ep4ReaderHelper ep4Reader,
            string context,
            CancellationToken ct)
        {
            uint integrity = ep4Reader.ReadRegister(
                _proto, _transport,
                92, ct);
            if (integrity == uint.MaxValue)
                throw new TimeoutException("Unable to read POINT_INTEGRITY " + context + ".");
            if ((integrity & 0x3u) != 0)
                throw new InvalidOperationException($"POINT_INTEGRITY {context}: value=0x{integrity:X8}.");
        }

        /// <summary>
        /// True when no pointer GPIO was configured, or when the pointer-off write succeeded. Any
        /// exception, including the index check in SetRedPointer, gives false.
        /// </summary>
        private bool TryReleaseRedPointer(byte? gpioIndex)
        {
            if (!gpioIndex.HasValue)
                return true;

            try
            {
                // A stop request must still be able to de-assert the physical
                // pointer output. Do not observe the transport cancellation
                // token here; it may already have been cancelled by Stop.
                SetRedPointer(gpioIndex.Value, false, CancellationToken.None);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A graceful end is tried only when the run succeeded and no stop is pending. Otherwise,
        /// or if the graceful end fails or times out, the session falls through to ABORT.
        /// </summary>
        private bool TerminateSessionAndConfirmIdle(
            Ep4ReaderHelper ep4Reader,
            bool graceful,
            bool assertSafetyStop,
            byte? redPointerGpioIndex,
            out bool redPointerReleased,
            out bool redPointerReleaseStateKnown)
        {
            redPointerReleased = false;
            redPointerReleaseStateKnown = false;

            // A user/pause stop must get the fastest and most explicit hardware
            // abort; do not first spend up to 3 s in a routine graceful
            // SESSION_END drain.
            if (graceful && !_stopRequested)
            {
                try
                {
                    // Written with CancellationToken.None, because the run's token may already be
                    // cancelled and SESSION_END must still reach the board.
                    _transport.WriteEp2Async(_proto.EncodeSessionEnd(), CancellationToken.None)
                        .GetAwaiter().GetResult();
                    long sequence = ep4Reader.StatusSequence;
                    // Waits up to 3 s for a fresh status showing no session, no marking and an
                    // empty FIFO, and gives up early if Stop is called meanwhile.
                    if (ep4Reader.WaitForFreshIdle(sequence, 3000, requireValidatedAbortIdle: false,
                            interruptWait: () => _stopRequested))
                    {
                        // The graceful end does not touch the pointer, so "release pointer" stays
                        // false and the caller sends pointer-off itself.
                        redPointerReleaseStateKnown = true;
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }

            // The abort path gets a 2000 ms budget, which becomes a 1200 ms per-attempt
            // confirmation window.
            return AbortAndConfirmIdle(
                ep4Reader, 2000, assertSafetyStop, redPointerGpioIndex,
                out redPointerReleased, out redPointerReleaseStateKnown);
        }

        /// <summary>
        /// Makes up to three attempts, each resetting the EP2 OUT pipe, writing ABORT and waiting
        /// for a fresh session-inactive status. The first confirmed attempt then releases the
        /// pointer and checks for validated idle, and its result is final.
        /// </summary>
        private bool AbortAndConfirmIdle(
            Ep4ReaderHelper ep4Reader,
            int timeoutMs,
            bool assertSafetyStop,
            byte? redPointerGpioIndex,
            out bool redPointerReleased,
            out bool redPointerReleaseStateKnown)
        {
            redPointerReleased = false;
            redPointerReleaseStateKnown = false;
            var abort = _proto.EncodeAbort();
            // Clamps the per-attempt wait to 500–1200 ms. Example: 2000 gives 1200, and 300 gives
            // 500.
            int shortTimeoutMs = Math.Min(1200, Math.Max(500, timeoutMs));
            bool stopLatchPublished = false;
            bool abortWasWritten = false;

            // Invokes the safety-latch callback at most once per abort call. The reason text is
            // not used in the body.
            void PublishStopLatch(string reason)
            {
                if (stopLatchPublished)
                    return;
                stopLatchPublished = true;
                try { _onSafetyStopLatched?.Invoke(); }
                catch { }
            }

            // Always publishes the latch. Further action happens only the first time it is reached
            // with no safety stop asserted yet and an ABORT already written.
            void AssertStopAfterAbort(string reason)
            {
                PublishStopLatch(reason);
                if (assertSafetyStop || !abortWasWritten)
                    return;
                assertSafetyStop = true;
                try
                {
                    using var stopCts = new CancellationTokenSource(500);
                    SetStopOutput(false, stopCts.Token);
                }
                catch (Exception)
                {
                }
            }
            // Every log entry of this abort shares one operation id, so its phases can be matched
            // up.
            string stopOp = MarkPipelineTimingLog.NewOperationId("red-light-abort");
            MarkPipelineTimingLog.Write(
                stopOp,
                "Entered",
                "RedLight.ProtocolAbort",
                status: "AwaitingStopResetHandoff");
            // Waits for Stop to finish resetting the EP2 OUT pipe, so ABORT is not written into a
            // pipe that is about to be reset. A timeout is logged and the abort goes ahead anyway.
            bool handoffCompleted = _stopWakeResetCompleted.Wait(1500);
            MarkPipelineTimingLog.Write(
                stopOp,
                "ResetHandoff",
                "RedLight.ProtocolAbort",
                status: handoffCompleted ? "Completed" : "TimedOut");

            // Latch output immediately. A queued stop-flow write must not be
            // able to land after the direct low command.
            if (assertSafetyStop)
                PublishStopLatch("FPGA alarm or red-light protocol fault");

            // Each attempt resets the EP2 OUT pipe first, which clears any earlier write still
            // queued ahead of ABORT.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try { _transport.ResetEp2OutPipe(); }
                catch (Exception) { }
                MarkPipelineTimingLog.Write(
                    stopOp,
                    "AttemptResetCompleted",
                    "RedLight.ProtocolAbort",
                    status: "Completed",
                    data: new Dictionary<string, object?> { ["attempt"] = attempt });
                bool aborted = false;
                // Recorded only to choose the log status. The same type test decides the write
                // path below.
                bool boardConfirmationArmed = _transport is EncryptingTELVIBEXUsbTransport;
                try
                {
                    using var abortCts = new CancellationTokenSource(500);
                    if (assertSafetyStop)
                        SetStopOutput(normalRun: false, ct: abortCts.Token);
                    // An encrypting transport gets ABORT through its confirmation path, and every
                    // attempt that writes ABORT through it ends in a CompleteAbortConfirmation
                    // call. Other transports get a plain EP2 write.
                    if (_transport is EncryptingTELVIBEXUsbTransport stoppable)
                        stoppable.WriteAbortForConfirmationAsync(abort, abortCts.Token)
                            .GetAwaiter().GetResult();
                    else
                        _transport.WriteEp2Async(abort, abortCts.Token)
                            .GetAwaiter().GetResult();
                    aborted = true;
                    abortWasWritten = true;
                    MarkPipelineTimingLog.Write(
                        stopOp,
                        "AttemptWritten",
                        "RedLight.ProtocolAbort",
                        status: boardConfirmationArmed ? "AwaitingBoardConfirmation" : "Written",
                        data: new Dictionary<string, object?> { ["attempt"] = attempt });
                }
                catch (Exception ex)
                {
                    // A failed write tells the encrypting transport the confirmation failed,
                    // latches the safety stop, and moves on to the next attempt.
                    if (_transport is EncryptingTELVIBEXUsbTransport confirmationFailure)
                        confirmationFailure.CompleteAbortConfirmation(false);
                    PublishStopLatch("ABORT delivery failed");
                    MarkPipelineTimingLog.Write(
                        stopOp,
                        "AttemptFailed",
                        "RedLight.ProtocolAbort",
                        status: "WriteFailed",
                        data: new Dictionary<string, object?> { ["attempt"] = attempt },
                        exception: ex);
                }

                if (!aborted)
                    continue;

                // Resets the EP4 IN pipe before capturing the sequence, so only statuses read
                // after ABORT can confirm it.
                try { _transport.ResetEp4InPipe(); }
                catch (Exception) { }
                long sequence = ep4Reader.StatusSequence;
                // Only the session-active bit must clear here. Full idle is checked separately
                // after the pointer is released.
                bool syncConfirmed =
                    ep4Reader.WaitForFreshSessionInactive(sequence, shortTimeoutMs);
                // Reports the outcome to the encrypting transport. According to the log status, an
                // unconfirmed attempt keeps its cipher for the retry.
                if (_transport is EncryptingTELVIBEXUsbTransport confirmed)
                    confirmed.CompleteAbortConfirmation(syncConfirmed);
                if (!syncConfirmed)
                {
                    MarkPipelineTimingLog.Write(
                        stopOp,
                        "AttemptUnconfirmed",
                        "RedLight.ProtocolAbort",
                        status: "CipherRetainedForRetry",
                        data: new Dictionary<string, object?> { ["attempt"] = attempt });
                    continue;
                }

                // _hardwareIdleConfirmed remains false until the complete
                // status snapshot also proves output release below.
                _cipherResetDuringStop = true;
                redPointerReleaseStateKnown = true;
                redPointerReleased = TryReleaseRedPointer(redPointerGpioIndex);
                if (!redPointerReleased)
                    AssertStopAfterAbort("REDPT release failed after ABORT");

                // Reuses the sequence from before the inactive wait, so the status that confirmed
                // ABORT can also satisfy this 350 ms check if it already shows validated idle.
                bool idle = ep4Reader.WaitForFreshIdle(
                    sequence, 350, requireValidatedAbortIdle: true);
                MarkPipelineTimingLog.Write(
                    stopOp,
                    "BoardConfirmed",
                    "RedLight.ProtocolAbort",
                    status: idle && redPointerReleased ? "Success" : "UnsafeAfterAccept",
                    data: new Dictionary<string, object?>
                    {
                        ["attempt"] = attempt,
                        ["safeIdle"] = idle,
                        ["redPointerReleased"] = redPointerReleased
                    });

                // Success requires both a validated idle status and a pointer-off write that
                // succeeded. Anything less latches and returns false without another attempt.
                if (idle && redPointerReleased)
                    return true;
                AssertStopAfterAbort("ABORT accepted but safe idle/output release was not confirmed");
                return false;
            }

            // Reached only when none of the three attempts got a confirmed ABORT.
            AssertStopAfterAbort("ABORT hardware idle was not confirmed");
            return false;
        }

        /// <summary>
        /// Discard stale evidence committed before the freshly encrypted
        /// handshake. This is deliberately contained by this red-light sender:
        /// it must not quarantine valid ALARM evidence for other senders.
        /// </summary>
        private void DrainStaleEp4BeforeHandshake(CancellationToken ct)
        {
            // Cancellation is checked before and during the drain and rethrown. Reset and read
            // errors just end the drain.
            ct.ThrowIfCancellationRequested();
            try { _transport.ResetEp4InPipe(); }
            catch (Exception) { }

            try
            {
                // Keep the short read timeout and drain until a read times out
                // or the 300 ms wall budget expires.
                var swTotal = Stopwatch.StartNew();
                var swRead = new Stopwatch();
                byte[] packet = new byte[12];
                int drained = 0;
                // Drains for at most 300 ms and at most 4096 twelve-byte packets.
                while (swTotal.ElapsedMilliseconds < 300 && drained < 4096)
                {
                    ct.ThrowIfCancellationRequested();
                    swRead.Restart();
                    int readBytes = _transport.ReadEp4Async(
                            packet, 0, packet.Length, ct)
                        .GetAwaiter().GetResult();
                    swRead.Stop();
                    // A short read is taken as an empty endpoint and ends the drain.
                    if (readBytes < packet.Length)
                        break; // Timeout or partial stale residue.
                    drained++;
                    // A full packet that took 5 ms or more suggests reads are now pacing on
                    // timeouts rather than on queued data, so draining stops.
                    if (swRead.ElapsedMilliseconds >= 5)
                        break; // The endpoint still has time-out-paced residue.
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // Best effort: the crypto/register transaction remains guarded
                // by sequence-bearing status packets below.
            }
        }

        // ------------------------------------------------------------------
        // 加密握手
        // ------------------------------------------------------------------

        private bool PerformCryptoHandshake(Ep4ReaderHelper ep4Reader, CancellationToken ct)
        {
            // When the transport supports staged cipher sessions, the verified session is staged
            // through it. Otherwise V3Crypto checks the result directly.
            var cipherSession = _transport as IV3CipherSessionControl;
            try
            {
                // Any staged session left from an earlier attempt is dropped before a new
                // challenge begins. Cancellation and failures drop it again.
                cipherSession?.CancelStagedSession();
                // Stage authentication until the background hardware reader
                // receives the computed VERIFY_RESULT.
                using var challenge = V3Crypto.BeginChallenge();

                // The challenge goes out in a fixed order, timestamp then RandA then RandB, and
                // the VERIFY command is written last.
                _transport.WriteEp2Async(_proto.EncodeCryptoTime(challenge.Timestamp), ct).GetAwaiter().GetResult();
                _transport.WriteEp2Async(_proto.EncodeCryptoRandA(challenge.RandHigh), ct).GetAwaiter().GetResult();
                _transport.WriteEp2Async(_proto.EncodeCryptoRandB(challenge.RandLow), ct).GetAwaiter().GetResult();
                _transport.WriteEp2Async(_proto.EncodeCryptoVerify(), ct).GetAwaiter().GetResult();

                // Read crypto verify result (reg 0x54)
                uint verifyResult = 0;
                bool verifyReceived = false;
                // Polls register 0x54 up to 100 times with a 5 ms sleep, each read waiting up to 2
                // s. The result counts only when bit 0x04 is clear and bit 0x01 is set.
                for (int i = 0; i < 100; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    Thread.Sleep(5);
                    verifyResult = ep4Reader.ReadRegister(_proto, _transport, 0x54, ct);
                    // 支持 reg 0x54 先返回 0x0004 (DIN msg error)，随后回落到空闲 0x0001 的情况
                    if (verifyResult != uint.MaxValue && (verifyResult & 0x04) == 0 && (verifyResult & 0x01) != 0)
                    {
                        verifyReceived = true;
                        break;
                    }
                }

                // No usable status in time means the handshake fails, with no exception.
                if (!verifyReceived)
                    return false;
                // Bit 0x02 must be set as well, as the inline comment describes.
                if ((verifyResult & 0x02) == 0) // suc=0 means verification failed
                    return false;

                // Read result registers (reg 0x50-0x53) and verify
                var result = new uint[4];
                // Reads registers 0x50–0x53 in order. A timed-out read leaves uint.MaxValue in
                // that slot, and verification below then decides.
                for (int i = 0; i < 4; i++)
                    result[i] = ep4Reader.ReadRegister(_proto, _transport, (byte)(0x50 + i), ct);

                // Each path needs VerificationResult.Success before the ack is sent.
                if (cipherSession != null)
                {
                    var stagedVerification = cipherSession.VerifyAndStage(challenge, result);
                    if (stagedVerification != V3Crypto.VerificationResult.Success)
                        return false;
                }
                else
                {
                    var verification = V3Crypto.FinishChallenge(
                        challenge, result, false, out _);
                    if (verification != V3Crypto.VerificationResult.Success)
                        return false;
                }

                // Send CryptoAck
                _transport.WriteEp2Async(_proto.EncodeCryptoAck(), ct).GetAwaiter().GetResult();

                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation drops the staged session and is rethrown, so RunLoop's outer catch
                // ends the run. Any other exception just fails the handshake.
                cipherSession?.CancelStagedSession();
                throw;
            }
            catch (Exception)
            {
                cipherSession?.CancelStagedSession();
                return false;
            }
        }
        // ------------------------------------------------------------------

        private void SendRegWrite(byte regAddr, uint value, CancellationToken ct)
        {
            // Checks cancellation before encoding, then writes the register command on EP2 with no
            // read-back.
            ct.ThrowIfCancellationRequested();
            var cmd = _proto.EncodeRegWrite(regAddr, value);
            _transport.WriteEp2Async(cmd, ct).GetAwaiter().GetResult();
        }

        // ------------------------------------------------------------------
        // EP4 读取辅助类
        // ------------------------------------------------------------------

        private class Ep4ReaderHelper
        {
            /// <summary>
            /// Owns the EP4 reader thread. It publishes the latest valid status with a sequence
            /// counter, alarm state, ack-based completion counts, and one register-read response
            /// slot.
            /// </summary>
            private readonly IXD2DUsbTransport _transport;
            private readonly V3Protocol _proto;
            private Thread? _thread;
            private volatile bool _stop;

            /// <summary>
            /// One shared slot for register replies. ReadRegister clears it before each request,
            /// and ReaderLoop fills it and pulses waiters.
            /// </summary>
            private byte _regReadAddr;
            private uint _regReadValue;
            private volatile bool _regReadDone;
            private readonly object _regReadLock = new();

            private volatile bool _watchdogWarn;
            private volatile bool _hasError;
            private volatile byte _errorFlags;
            /// <summary>
            /// Alarms reported before ArmAlarmDetection are ignored, so stale FIFO or alarm state
            /// from a previous run does not fault this one.
            /// </summary>
            private volatile bool _alarmDetectionArmed;
            private readonly object _statusLock = new();
            /// <summary>
            /// Protected by _statusLock. _statusSequence grows by one for each valid status packet,
            /// and the Wait methods compare against it to require a status newer than a given
            /// point.
            /// </summary>
            private ILaserProtocol.V3Status _latestStatus;
            private bool _hasStatus;
            private long _statusSequence;
            /// <summary>
            /// Points the board has completed. It is advanced by single read acks until the first
            /// accepted batch ack, after which it is set from the extended batch total.
            /// </summary>
            private long _completedCount;
            /// <summary>
            /// Upper bound for batch ack totals. A batch total above the points submitted so far is
            /// rejected.
            /// </summary>
            private long _submittedPoints;
            private bool _batchSeen;
            /// <summary>
            /// 32-bit batch totals are extended into a 64-bit count by
            /// V3Protocol.TryExtendBatchCompleted, which uses these fields.
            /// </summary>
            private bool _batchTotalInitialized;
            private uint _batchPreviousRawTotal;
            private long _batchExtendedCompleted;

            public Ep4ReaderHelper(IXD2DUsbTransport transport, V3Protocol proto, CancellationToken ct)
            {
                _transport = transport;
                _proto = proto;
            }

            public bool WatchdogWarn => _watchdogWarn;
            public void ClearWatchdogWarn() => _watchdogWarn = false;
            public bool HasError => _hasError;
            public byte ErrorFlags => _errorFlags;
            /// <summary>
            /// Callers capture this before sending a command, then pass it as afterSequence so only
            /// later statuses count.
            /// </summary>
            public long StatusSequence { get { lock (_statusLock) return _statusSequence; } }
            /// <summary>
            /// Reads 0 until the first status arrives, so the send loop's throttle never blocks
            /// before the board has reported.
            /// </summary>
            public int FifoFill
            {
                get
                {
                    lock (_statusLock)
                        return _hasStatus ? _latestStatus.FifoFill : 0;
                }
            }
            /// <summary>
            /// Returns true once a status shows the FIFO at or below maximum. It returns false on
            /// timeout, on an armed alarm, or after Stop.
            /// </summary>
            public bool WaitForFifoAtMost(int maximum, int timeoutMs)
            {
                lock (_statusLock)
                {
                    long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
                    // Waits in slices of at most 25 ms. Each status pulse wakes it early to
                    // recheck.
                    while (!_hasStatus || _latestStatus.FifoFill > maximum)
                    {
                        if (_hasError || _stop)
                            return false;
                        long remaining = deadline - Environment.TickCount64;
                        if (remaining <= 0)
                            return false;
                        Monitor.Wait(_statusLock, (int)Math.Min(25, remaining));
                    }
                    return true;
                }
            }

            /// <summary>
            /// Only a status newer than afterSequence counts. That status fails the wait if it
            /// carries alarm flags, even when detection is not armed, and passes it if the session
            /// bit is set.
            /// </summary>
            public bool WaitForSessionActive(long afterSequence, int timeoutMs)
            {
                lock (_statusLock)
                {
                    long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
                    while (true)
                    {
                        // Older statuses are ignored, so an active session left from before
                        // SESSION_START cannot satisfy this wait.
                        if (_hasStatus && _statusSequence > afterSequence)
                        {
                            // ALARM is higher priority than session_active: it can
                            // immediately clear the same status bit in v0.5.9.
                            if (_latestStatus.AlarmFlags != 0)
                            {
                                return false;
                            }
                            if (_latestStatus.SessionActive)
                                return true;
                        }
                        if (_hasError || _stop)
                            return false;
                        long remaining = deadline - Environment.TickCount64;
                        if (remaining <= 0)
                            return false;
                        Monitor.Wait(_statusLock, (int)Math.Min(25, remaining));
                    }
                }
            }

            /// <summary>
            /// Idle means a fresh status with no session, no marking and zero FIFO fill. It may
            /// also require V3SessionExecutor's safe-abort-idle check, and an optional callback can
            /// end the wait early.
            /// </summary>
            public bool WaitForFreshIdle(
                long afterSequence,
                int timeoutMs,
                bool requireValidatedAbortIdle,
                Func<bool>? interruptWait = null)
            {
                lock (_statusLock)
                {
                    long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
                    while (true)
                    {
                        if (_hasStatus && _statusSequence > afterSequence)
                        {
                            var status = _latestStatus;
                            if (!status.SessionActive && !status.MarkingActive && status.FifoFill == 0)
                            {
                                // The graceful SESSION_END path passes false here. Abort paths
                                // require the validated idle check.
                                if (!requireValidatedAbortIdle
                                    || V3SessionExecutor.IsSafeAbortIdleStatus(status))
                                    return true;
                            }
                        }
                        // The interrupt callback is checked every slice, even when no new status
                        // arrived.
                        if (interruptWait != null && interruptWait())
                            return false;
                        long remaining = deadline - Environment.TickCount64;
                        if (remaining <= 0)
                            return false;
                        Monitor.Wait(_statusLock, (int)Math.Min(25, remaining));
                    }
                }
            }

            /// <summary>
            /// Succeeds on the first fresh status with the session bit clear. It ignores alarms,
            /// errors and Stop, so only the timeout bounds it.
            /// </summary>
            public bool WaitForFreshSessionInactive(long afterSequence, int timeoutMs)
            {
                lock (_statusLock)
                {
                    long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
                    while (true)
                    {
                        if (_hasStatus && _statusSequence > afterSequence &&
                            !_latestStatus.SessionActive)
                            return true;
                        long remaining = deadline - Environment.TickCount64;
                        if (remaining <= 0)
                            return false;
                        Monitor.Wait(_statusLock, (int)Math.Min(25, remaining));
                    }
                }
            }

            /// <summary>
            /// Clears any alarm latched earlier and starts latching alarms from later status
            /// packets.
            /// </summary>
            public void ArmAlarmDetection()
            {
                _errorFlags = 0;
                _hasError = false;
                _alarmDetectionArmed = true;
            }
            public long CompletedCount => Interlocked.Read(ref _completedCount);
            /// <summary>
            /// Zero or negative counts are ignored.
            /// </summary>
            public void NotePointsSubmitted(int count)
            {
                if (count > 0)
                    Interlocked.Add(ref _submittedPoints, count);
            }

            /// <summary>
            /// Polls the completion count every 1 ms until target is reached or the timeout passes,
            /// with one last check at the deadline.
            /// </summary>
            public bool WaitForCompletedCount(long target, int timeoutMs)
            {
                var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (DateTime.UtcNow < deadline)
                {
                    if (Interlocked.Read(ref _completedCount) >= target)
                        return true;
                    Thread.Sleep(1);
                }
                return Interlocked.Read(ref _completedCount) >= target;
            }

            /// <summary>
            /// Resets all counters and status before starting the thread, so a helper can be
            /// started fresh without carrying over earlier results.
            /// </summary>
            public void Start()
            {
                _stop = false;
                _watchdogWarn = false;
                _hasError = false;
                _errorFlags = 0;
                _alarmDetectionArmed = false;
                _completedCount = 0;
                _submittedPoints = 0;
                _batchSeen = false;
                _batchTotalInitialized = false;
                _batchPreviousRawTotal = 0;
                _batchExtendedCompleted = 0;
                lock (_statusLock)
                {
                    // Clearing this under the lock makes FifoFill read 0 until the new reader
                    // delivers a status.
                    _latestStatus = default;
                    _hasStatus = false;
                    _statusSequence = 0;
                }
                // A background thread, so it cannot keep the process alive if a read never
                // returns.
                _thread = new Thread(ReaderLoop) { IsBackground = true, Name = "V3RedLightEp4Reader" };
                _thread.Start();
            }

            /// <summary>
            /// Joins for up to 500 ms. If that fails, it resets the EP4 IN pipe to break a blocked
            /// read and joins for another 500 ms. Returns whether the thread ended.
            /// </summary>
            public bool Stop()
            {
                _stop = true;
                var thread = _thread;
                if (thread == null)
                    return true;
                bool stopped = false;
                try { stopped = thread.Join(500); }
                catch { }
                if (!stopped)
                {
                    // Bounded reset attempt to release a pending EP4 read.
                    try { _transport.ResetEp4InPipe(); }
                    catch (Exception) { }
                    try { stopped = thread.Join(500); }
                    catch { }
                }
                return stopped;
            }

            /// <summary>
            /// Reads 12-byte EP4 packets until _stop is set and dispatches on the first two bytes.
            /// Short reads and read exceptions are skipped, and the loop goes on.
            /// </summary>
            private void ReaderLoop()
            {
                byte[] packet = new byte[12];
                while (!_stop)
                {
                    try
                    {
                        int read = _transport.ReadEp4Async(packet, 0, 12, CancellationToken.None)
                            .GetAwaiter().GetResult();
                        // Short or empty reads, such as timeouts, are dropped without decoding.
                        if (read < 12)
                            continue;
                        // Packets starting with 0x5A are decoded as status. Invalid ones are
                        // discarded before they can touch the sequence or alarm state.
                        if (packet[0] == 0x5A)
                        {
                            var status = _proto.DecodeStatus(packet);
                            if (!V3SessionExecutor.IsStructurallyValidStatus(status))
                                continue;
                            // Publishes the status and bumps the sequence in one step, then wakes
                            // every waiter so each rechecks its own condition.
                            lock (_statusLock)
                            {
                                _latestStatus = status;
                                _hasStatus = true;
                                _statusSequence++;
                                Monitor.PulseAll(_statusLock);
                            }
                            // Checked outside the lock. The alarm latches only while detection is
                            // armed, and stays latched until ArmAlarmDetection clears it.
                            if (_alarmDetectionArmed && status.AlarmFlags != 0)
                            {
                                _errorFlags = status.AlarmFlags;
                                _hasError = true;
                            }
                        }
                        else if (packet[0] == 0x04 && packet[1] == 0x80)
                        {
                            // Singular READ_ACK is unconditional.  A polling read that
                            // observes 128 must never then wait forever for an ACK that
                            // was already delivered.  BATCH_READ_ACK remains optional.
                            if (!_batchSeen)
                                Interlocked.Increment(ref _completedCount);
                            // Bit 0x04 of the third byte flags a watchdog warning on a single read
                            // ack.
                            if ((packet[2] & 0x04) != 0)
                                _watchdogWarn = true;
                        }
                        else if (packet[0] == 0x04 && packet[1] == 0x81)
                        {
                            // Invalid batch acks are skipped. Valid ones are extended on local
                            // copies and committed only if the extended total does not exceed the
                            // submitted points.
                            var ack = _proto.DecodeBatchAck(packet);
                            if (!ack.Valid)
                                continue;
                            bool typeAInitialized = _batchTotalInitialized;
                            uint typeAPreviousRaw = _batchPreviousRawTotal;
                            long typeACompleted = _batchExtendedCompleted;
                            bool typeAAccepted = false;
                            // Working on copies means a rejected total leaves the extension state
                            // untouched for the next ack.
                            if (V3Protocol.TryExtendBatchCompleted(
                                    ref typeAInitialized,
                                    ref typeAPreviousRaw,
                                    ref typeACompleted,
                                    ack.TotalCompleted) &&
                                typeACompleted <= Interlocked.Read(ref _submittedPoints))
                            {
                                // Once a batch ack is accepted, _batchSeen stops single read acks
                                // from adding to the count, and the batch total becomes the
                                // completion count.
                                _batchTotalInitialized = typeAInitialized;
                                _batchPreviousRawTotal = typeAPreviousRaw;
                                _batchExtendedCompleted = typeACompleted;
                                _batchSeen = true;
                                Interlocked.Exchange(ref _completedCount, typeACompleted);
                                typeAAccepted = true;
                            }
                            // A watchdog warning from a batch ack counts only when that ack was
                            // accepted and is not final.
                            if (typeAAccepted && ack.WatchdogWarn && !ack.Final)
                                _watchdogWarn = true;
                            // A simple READ_ACK already published a valid prefix.
                            // BATCH_READ_ACK is an additive exact total for that
                            // same coalesced segment; it does not advance the
                            // preview counter a second time.
                            if (typeAAccepted)
                                _ = ack.Coalesced;
                        }
                        else if (packet[0] == 0x04 && packet[1] == 0x02)
                        {
                            // EP4 register response
                            if (_proto.DecodeRegReadResponse(packet, out var addr, out var val))
                            {
                                // Stores the reply with its address. ReadRegister accepts it only
                                // when the address matches its request.
                                lock (_regReadLock)
                                {
                                    _regReadAddr = addr;
                                    _regReadValue = val;
                                    _regReadDone = true;
                                    Monitor.Pulse(_regReadLock);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // EP4 timeout or read error, continue
                    }
                }
            }

            /// <summary>
            /// Clears the shared reply slot, writes a REG_READ on EP2, then waits up to 2000 ms for
            /// a matching reply. It returns uint.MaxValue on timeout or address mismatch and throws
            /// on cancellation.
            /// </summary>
            public uint ReadRegister(V3Protocol proto, IXD2DUsbTransport transport, byte regAddr, CancellationToken ct)
            {
                // The slot is cleared before the request is written, so a reply to an earlier
                // request is not taken for this one.
                lock (_regReadLock)
                {
                    _regReadDone = false;
                    _regReadAddr = 0xFF;
                    _regReadValue = uint.MaxValue;
                }

                // Uses the protocol and transport passed in rather than the helper's own fields.
                transport.WriteEp2Async(proto.EncodeRegRead(regAddr), ct).GetAwaiter().GetResult();

                lock (_regReadLock)
                {
                    // Waits in slices of at most 25 ms, checking cancellation in each.
                    long deadline = Environment.TickCount64 + 2000;
                    while (!_regReadDone)
                    {
                        ct.ThrowIfCancellationRequested();
                        long remaining = deadline - Environment.TickCount64;
                        if (remaining <= 0)
                            break;
                        Monitor.Wait(_regReadLock, (int)Math.Min(25, remaining));
                    }
                    if (_regReadDone && _regReadAddr == regAddr)
                        return _regReadValue;
                }

                // uint.MaxValue doubles as the failure marker. Callers compare against it, so a
                // register that really holds all ones reads as a failure.
                return uint.MaxValue;
            }
        }
    }
}
