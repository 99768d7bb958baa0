/*
 * Runs the V3 service's recovery and auxiliary hardware paths: clearing a latched DB25 STOP before
 * an operation, rotary axis speed/move/status register traffic, board identity reads and cached
 * digital inputs, and the lifecycle of the port monitor thread. Steps that need EP4 beyond the
 * status monitor stop that monitor, run a V3SessionExecutor handshake under _deviceLock inside an
 * auxiliary EP4 operation, and restart the monitor only once the executor's reader is confirmed
 * released. Register reads write a request over EP2, then wait on _regCacheLock until the cached
 * sequence number moves and the cached address matches. Axis calls go to the focus-finder executor
 * instead whenever one is set. Port monitoring tags each run with generation counters so stale
 * threads and waiters can see that they were superseded.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Occt;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Laser.Protocol.Usb;

namespace TELVIBEX.Laser.Protocol.V3
{
    public sealed partial class V3LaserHardwareService : ILaserHardwareService, ISynchronizedMarkSessionPreparer
    {
        /// <summary>
        /// Returns true at once when no STOP is latched; otherwise it releases the latch only if a
        /// live, real, non-dump connection with closed door, valid door telemetry, inactive stop
        /// inputs and a ready laser passes both before and after a fresh handshake. Returns false
        /// on any failed check, and re-latches if anything throws.
        /// </summary>
        private bool TryAutomaticallyReleaseDb25Stop(string operation)
        {
            if (!IsDb25StopInterlockLatched)
                return true;
            if (DumpOnly
                || !HasRealTransport
                || !IsConnectedLive
                || IsDoorOpen
                || !IsConfiguredDoorTelemetryValid
                || !AreConfiguredStopInputsInactive
                || !IsLaserReadyInputOk
                || !IsLaserReady)
            {
                return false;
            }

            // The same owner string is used for the reader check, the auxiliary operation and the
            // release confirmation, so all three refer to this one recovery attempt.
            string owner = $"DB25 STOP automatic recovery before {operation}";
            if (!CanAcquireEp4Reader(owner))
                return false;
            // Once this succeeds, the outer finally ends the auxiliary operation on every exit
            // path, including the early returns below.
            if (!TryBeginAuxiliaryEp4Operation(owner))
                return false;

            _deviceLock.Wait();
            try
            {
                V3SessionExecutor? executor = null;
                bool readerReleased = false;
                try
                {
                    // The status monitor is stopped before the executor is built, because the
                    // executor's handshake uses EP4; the finally restarts the monitor only if the
                    // reader is confirmed released.
                    StopStatusMonitor();
                    executor = new V3SessionExecutor(
                        _transport!,
                        _proto,
                        LatchDb25StopInterlock,
                        RecordDb25StopOutput,
                        RecordRedPointerOutput,
                        ownsTransport: true)
                    {
                        OnAuthReset = () => _lastAuthResetUtc = DateTime.UtcNow,
                        OnAuthInvalidated = InvalidateCachedAuth,
                        OnStatusFrame = AcceptStatus
                    };
                    // The handshake gets a fixed 3000 ms budget, independent of the rotary timeout
                    // parameter.
                    using var timeout = new CancellationTokenSource(3000);
                    if (!executor.HandshakeOnly(timeout.Token))
                        return false;
                    // A false result returns without releasing STOP; the finally then tries the
                    // confirmation once more before deciding whether to restart the monitor.
                    readerReleased = ConfirmExecutorEp4ReaderReleased(executor, owner);
                    if (!readerReleased)
                        return false;
                    // The checks are repeated because input state can change during the handshake,
                    // and the latest status must show no active session and zero alarm flags
                    // before STOP is dropped.
                    if (!IsConnectedLive
                        || IsDoorOpen
                        || !IsConfiguredDoorTelemetryValid
                        || !AreConfiguredStopInputsInactive
                        || !IsLaserReadyInputOk
                        || !IsLaserReady
                        || (_hasStatus && (_lastStatus.SessionActive || _lastStatus.AlarmFlags != 0)))
                    {
                        return false;
                    }
                    // The red pointer is driven low before STOP, and each Record call follows its
                    // write, so the recorded output state changes only after the frame was sent.
                    _transport!.WriteEp2Async(_proto.EncodeRedPointer(false), CancellationToken.None)
                       .GetAwaiter().GetResult();
                    RecordRedPointerOutput(false);
                    _transport!.WriteEp2Async(_proto.EncodeStop(false), CancellationToken.None)
                       .GetAwaiter().GetResult();
                    RecordDb25StopOutput(false);
                    // The latch is cleared only after both writes returned without throwing; a
                    // throw before this point reaches the catch and re-latches.
                    Interlocked.Exchange(ref _db25StopInterlockLatched, 0);
                    try { PortStatusChanged?.Invoke(Tr.T("Laser_Db25StopReleased"), TELVIBEX.Core.Hardware.HardwareEventLevel.Info); }
                    catch
                    {
                        // Raising the note is inconsequential; the successful
                        // hardware re-check and STOP LOW clear did that.
                    }
                    return true;
                }
                catch (Exception)
                {
                    // Any exception during recovery, including a failed write or handshake, leaves
                    // the interlock latched with a reason naming the operation.
                    LatchDb25StopInterlock(
                        $"automatic STOP recovery failure before {operation}");
                    return false;
                }
                finally
                {
                    // When the release was never confirmed, the monitor stays stopped rather than
                    // reading EP4 next to an executor that may still hold the reader.
                    if (!readerReleased)
                        readerReleased = ConfirmExecutorEp4ReaderReleased(executor, owner);
                    if (readerReleased)
                        StartStatusMonitor();
                }
            }
            finally
            {
                // The device lock is released before the auxiliary operation ends, the reverse of
                // the order in which they were taken.
                _deviceLock.Release();
                EndAuxiliaryEp4Operation();
            }
        }

        private static void LogRotaryAxis(string message)
        {
            RotaryAxisDesktopLog.Log(message);
        }

        /// <summary>
        /// Formats bytes as space-separated hex for logs, e.g. {0x01, 0xAB} gives "01 AB"; null
        /// gives "&lt;null&gt;".
        /// </summary>
        private static string? HexBytes(byte[]? bytes)
        {
            return bytes == null
                ? "<null>"
                : BitConverter.ToString(bytes).Replace("-", " ");
        }

        /// <summary>
        /// Makes sure axis packets will be accepted: returns true without traffic while cached auth
        /// is fresh and no session is active, otherwise runs a handshake-only executor within
        /// timeoutMs. Returns false with no real transport, when DB25 STOP blocks an idle-axis
        /// operation, or when the EP4 reader or auxiliary slot can't be taken.
        /// </summary>
        public bool EnsureRotaryReady(int timeoutMs = 3000)
        {
            if (!HasRealTransport)
            {
                LogRotaryAxis("[V3Service] EnsureRotaryReady: no real transport");
                return false;
            }
            if (!Db25StopAllowsOperation("rotary handshake", requireIdleAxis: true))
                return false;
            if (!CanAcquireEp4Reader("rotary handshake"))
                return false;
            if (!TryBeginAuxiliaryEp4Operation("rotary handshake"))
                return false;

            try
            {
                // The V3 controller (per hardware developer, 2026-07-12): after a
                // successful re-auth, axis packets (0x40 SPEED / 0x41 MOVE) are
                // accepted continuously for ~20 s. Re-handshaking within that
                // window only ADVANCES the auth nonce S_major by 0x20000 (the
                // same generation being replayed) -- pure overhead. So reuse the
                // cached auth within the window and skip the handshake: the
                // on-air frame becomes H(0xC8) + E(0x40|0x41) + H(0x42) and the
                // firmware stays quiet. Outside the window (first call, or after
                // re-insert) re-establish auth with a full handshake as before.
                if ((DateTime.UtcNow - _lastAuthResetUtc).TotalSeconds < AuthValiditySeconds
                    && (!_hasStatus || !_lastStatus.SessionActive))
                {
                    // This early return still passes through the outer finally, so the auxiliary
                    // EP4 operation is ended.
                    AxisTrafficLog.Log("[Svc] axis auth fresh (<20s) - handshake skipped");
                    LogRotaryAxis("[V3Service] EnsureRotaryReady: auth fresh, handshake skipped.");
                    return true;
                }

                _deviceLock.Wait();
                try
                {
                    // Stopped inside the device lock; if this or the executor constructor throws,
                    // the catch below logs it and returns false.
                    StopStatusMonitor();
                    V3SessionExecutor? r = null;
                    try
                    {
                        r = new V3SessionExecutor(_transport!, _proto, LatchDb25StopInterlock, RecordDb25StopOutput, RecordRedPointerOutput, ownsTransport: true)
                            { OnAuthReset = () => _lastAuthResetUtc = DateTime.UtcNow,
                              OnAuthInvalidated = InvalidateCachedAuth };
                        using var cts = new CancellationTokenSource(timeoutMs);
                        var ok = r.HandshakeOnly(cts.Token);
                        // A successful handshake also restarts the freshness window, so calls
                        // within AuthValiditySeconds skip the next handshake.
                        if (ok) _lastAuthResetUtc = DateTime.UtcNow;
                        AxisTrafficLog.Log("[Svc] pre-axis handshake (cipher activate): " + (ok ? "OK" : "FAILED"));
                        LogRotaryAxis("[V3Service] EnsureRotaryReady: handshake " + (ok ? "OK" : "FAILED"));
                        return ok;
                    }
                    finally
                    {
                        // The monitor is restarted only when the executor's EP4 reader is
                        // confirmed released, for success and failure alike.
                        if (ConfirmExecutorEp4ReaderReleased(r, "rotary handshake"))
                            StartStatusMonitor();
                    }
                }
                catch (Exception ex)
                {
                    LogRotaryAxis("[V3Service] EnsureRotaryReady error: " + ex.Message);
                    return false;
                }
                finally
                {
                    _deviceLock.Release();
                }
            }
            finally
            {
                EndAuxiliaryEp4Operation();
            }
        }

        /// <summary>
        /// Writes register 0x40 with the clamped half-period, or queues it on the focus-finder
        /// executor when one is active; returns false with no real transport or a failed write.
        /// </summary>
        public bool RotarySetSpeed(uint halfPeriod)
        {
            if (!HasRealTransport)
            {
                return false;
            }
            // The value is limited to 240..1048575; e.g. 100 becomes 240, which the log reports as
            // 24,000,000 / 240 = 100,000 pps, while the upper bound gives about 22.888 pps.
            halfPeriod = (uint)Math.Clamp((long)halfPeriod, 240L, 1048575L);

            // When set, the focus-finder executor gets the request and its queue result is
            // returned; nothing is written directly.
            var focusAxis = Volatile.Read(ref _focusFinderAxisExecutor);
            if (focusAxis is not null)
            {
                bool queued = focusAxis.TryQueueFocusAxisSpeed(halfPeriod);
                AxisTrafficLog.Log($"[Focus36B] TX 0x40 SPEED hp={halfPeriod} queued={queued}");
                return queued;
            }

            try
            {
                var frame = _proto.EncodeRegWrite(0x40, halfPeriod);
                int now = Environment.TickCount;
                // The detailed log is throttled to one entry per 100 ms; since the clamp keeps
                // halfPeriod at 240 or more, a stored 0 means nothing has been logged yet, and
                // unchecked subtraction keeps the interval right when Environment.TickCount wraps.
                if (_lastRotarySpeedLogHalfPeriod == 0 ||
                    unchecked(now - _lastRotarySpeedLogTick) >= 100)
                {
                    _lastRotarySpeedLogTick = now;
                    _lastRotarySpeedLogHalfPeriod = halfPeriod;
                    LogRotaryAxis(
                        $"[V3Service] RotarySetSpeed write REG 0x{0x40:X2}: " +
                        $"halfPeriod={halfPeriod}, freq={24_000_000.0 / halfPeriod:F3}pps, frame={HexBytes(frame)}");
                }
                _transport!.WriteEp2Async(frame, CancellationToken.None).GetAwaiter().GetResult();
                AxisTrafficLog.Log($"TX 0x40 SPEED hp={halfPeriod} (f={24_000_000.0 / halfPeriod:F0}pps)");   // hardware-dev ground truth
                return true;
            }
            catch (Exception ex)
            {
                AxisTrafficLog.Log($"TX 0x40 SPEED hp={halfPeriod} FAILED: {ex.Message}");
                LogRotaryAxis("[V3Service] RotarySetSpeed failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes register 0x41 with direction and pulse count, or queues them on the focus-finder
        /// executor; refuses with no real transport or when DB25 STOP blocks an idle-axis
        /// operation.
        /// </summary>
        public bool RotaryMove(bool dir, uint pulses)
        {
            if (!HasRealTransport)
            {
                LogRotaryAxis($"[V3Service] RotaryMove skipped: no real transport, dir={dir}, pulses={pulses}");
                return false;
            }
            if (!Db25StopAllowsOperation("rotary move", requireIdleAxis: true))
                return false;
            // Pulse counts above 23 bits are cut to 0x7FFFFF (8,388,607) rather than rejected.
            if (pulses > 0x7FFFFFu) pulses = 0x7FFFFF;

            var focusAxis = Volatile.Read(ref _focusFinderAxisExecutor);
            if (focusAxis is not null)
            {
                bool queued = focusAxis.TryQueueFocusAxisMove(dir, pulses);
                AxisTrafficLog.Log($"[Focus36B] TX 0x41 MOVE dir={(dir ? "+" : "-")} pulses={pulses} queued={queued}");
                return queued;
            }

            // Bit 31 holds the direction and the low 23 bits the count; e.g. dir=true, pulses=1000
            // gives 0x800003E8.
            uint val = (dir ? 0x80000000u : 0u) | (pulses & 0x7FFFFFu);
            try
            {
                var frame = _proto.EncodeRegWrite(0x41, val);
                LogRotaryAxis(
                    $"[V3Service] RotaryMove write REG 0x{0x41:X2}: " +
                    $"dir={dir}, pulses={pulses}, value=0x{val:X8}, frame={HexBytes(frame)}");
                _transport!.WriteEp2Async(frame, CancellationToken.None).GetAwaiter().GetResult();
                AxisTrafficLog.Log($"TX 0x41 MOVE dir={(dir ? "+" : "-")} pulses={pulses}");
                LogRotaryAxis("[V3Service] RotaryMove write OK");
                return true;
            }
            catch (Exception ex)
            {
                AxisTrafficLog.Log($"TX 0x41 MOVE dir={(dir ? "+" : "-")} pulses={pulses} FAILED: {ex.Message}");
                LogRotaryAxis("[V3Service] RotaryMove failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Requests register 0x42 and decodes busy and remaining pulses from the reply; both
        /// outputs are zero whenever it returns false, unless the focus-finder executor filled
        /// them.
        /// </summary>
        public bool RotaryReadStatus(out bool busy, out uint remainingPulses)
        {
            busy = false; remainingPulses = 0;
            if (!HasRealTransport)
            {
                LogRotaryAxis("[V3Service] RotaryReadStatus skipped: no real transport");
                return false;
            }

            var focusAxis = Volatile.Read(ref _focusFinderAxisExecutor);
            if (focusAxis is not null)
            {
                bool queued = focusAxis.TryQueueFocusAxisStatus(out busy, out remainingPulses);
                AxisTrafficLog.Log($"[Focus36B] RX 0x42 STATUS queued={queued} busy={(busy ? 1 : 0)} remain={remainingPulses}p");
                return queued;
            }
            try
            {
                // Observe the EP4 reader cache from its existing single-reader
                // path. This request deliberately does not acquire _ioLock or
                // clear the reader cache, avoiding contention with focus pulses.
                long prevSeq;
                // The sequence number is captured before the request is written, so any reply
                // recorded after the write shows up as a change.
                lock (_regCacheLock) prevSeq = _lastRegSeq;
                LogRotaryAxis(
                    $"[V3Service] RotaryReadStatus request REG 0x{0x42:X2}, seqBefore={prevSeq}");
                var statusFrame = _proto.EncodeRegRead(0x42);
                LogRotaryAxis("[V3Service] RotaryReadStatus frame=" + HexBytes(statusFrame));
                _transport!.WriteEp2Async(statusFrame, CancellationToken.None).GetAwaiter().GetResult();
                lock (_regCacheLock)
                {
                    var sw = Stopwatch.StartNew();
                    while (sw.ElapsedMilliseconds < 800)
                    {
                        // A moved sequence number alone isn't enough: the cached reply must be for
                        // 0x42, so replies for other registers are waited past.
                        if (_lastRegSeq != prevSeq && _lastRegAddr == 0x42)
                        {
                            uint v = _lastRegValue;
                            busy = (v & 0x1) != 0;
                            // Bit 0 is busy and the next 24 bits are halved; e.g. raw 0x00000065
                            // gives busy=true and (0x32 = 50) / 2 = 25 remaining pulses.
                            remainingPulses = ((v >> 1) & 0xFFFFFFu) / 2;
                            AxisTrafficLog.Log($"RX 0x42 STATUS busy={(busy ? 1 : 0)} remain={remainingPulses}p ({sw.ElapsedMilliseconds}ms)");
                            LogRotaryAxis(
                                $"[V3Service] RotaryReadStatus OK: raw=0x{v:X8}, busy={busy}, remainingPulses={remainingPulses}, seq={_lastRegSeq}");
                            return true;
                        }
                        // Monitor.Wait releases _regCacheLock for up to 20 ms per round, letting
                        // the cache owner update and signal, until 800 ms have passed.
                        Monitor.Wait(_regCacheLock, 20);
                    }
                }
                AxisTrafficLog.Log($"RX 0x42 STATUS timeout (800ms; regSeq {prevSeq}->{_lastRegSeq}, lastAddr=0x{_lastRegAddr:X2})");
                LogRotaryAxis(
                    $"[V3Service] RotaryReadStatus timeout: seqBefore={prevSeq}, seqNow={_lastRegSeq}, lastAddr=0x{_lastRegAddr:X2}");
                return false;
            }
            catch (Exception ex)
            {
                AxisTrafficLog.Log("RX 0x42 STATUS error: " + ex.Message);
                LogRotaryAxis("[V3Service] RotaryReadStatus failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Only bits 0..7 are accepted; invalid GPIO state reads as false, the same as an inactive
        /// input. E.g. state 0x0005 gives true for bit 2 and false for bit 1.
        /// </summary>
        public bool ReadDigitalInput(int bit)
        {
            if (bit < 0 || bit > 7) return false;
            return IsGpioInputStateValid && (_lastValidGpioInput & (1 << bit)) != 0;
        }

        /// <summary>
        /// Returns 0 while the GPIO input state isn't valid, so callers can't tell that apart from
        /// all inputs inactive.
        /// </summary>
        public ushort ReadDigitalInputState()
        {
            if (!IsGpioInputStateValid)
                return 0;
            return _lastValidGpioInput;
        }

        /// <summary>
        /// Reads identity register 0x6B and returns the model name, updating the cached identity;
        /// returns null with no real transport, when 0x6B or 0x80 can't be read, or when anything
        /// throws, and in those cases the cached identity is left unchanged.
        /// </summary>
        public string? ReadBoardModel()
        {
            if (!HasRealTransport) return null;
            try
            {
                if (!TryReadRegister(0x6B, out uint identity))
                    return null;
                if (identity == 0xB2000001u)
                {
                    if (!TryReadRegister(0x80, out uint deviceStatus))
                        return null;
                    // Bit 31 of register 0x80 marks the code as valid and the low 12 bits hold it;
                    // e.g. 0x80000123 gives valid with code 0x123 = 291.
                    bool valid = (deviceStatus & 0x80000000u) != 0;
                    int code = (int)(deviceStatus & 0xFFFu);
                    string serialNumber = "";
                    // The serial number is read only for a valid status and only if all three
                    // registers arrive; otherwise it stays empty while the model is still
                    // published.
                    if (valid
                        && TryReadRegister(0x81, out uint r81)
                        && TryReadRegister(0x82, out uint r82)
                        && TryReadRegister(0x83, out uint r83))
                    {
                        serialNumber = DecodeSnAscii(r81, r82, r83);
                    }
                    string modelName = valid ? BoardModelInfo.ModelName(code) : "";
                    UpdateBoardIdentity(valid ? code : -1, serialNumber, modelName);
                    return modelName;
                }
                // Identities other than the value checked above go through the older decoder; a
                // null result is stored as an empty name by UpdateBoardIdentity, with code -1.
                string? legacyModel = DecodeBoardModel(identity);
                UpdateBoardIdentity(-1, "", legacyModel!);
                return legacyModel;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Updates cached identity and, when started from the V3 app composition
        /// root, the Core LaserDeviceState compatibility surface.
        /// </summary>
        private void UpdateBoardIdentity(int code, string serialNumber, string modelName)
        {
            // Null strings are stored as empty, so the cached fields and the published state never
            // hold null.
            _boardModelCode = code;
            _boardSerialNumber = serialNumber ?? "";
            _boardModelName = modelName ?? "";
            if (!PublishDeviceState)
                return;
            LaserDeviceState.BoardModelCode = _boardModelCode;
            LaserDeviceState.BoardSn = _boardSerialNumber;
            LaserDeviceState.BoardModel = _boardModelName;
        }

        /// <summary>
        /// Reads a register over EP2 and waits for the EP4 reader callback to
        /// refresh <see cref="_lastRegValue"/>. Returns false on write failure or timeout.
        /// </summary>
        private bool TryReadRegister(byte addr, out uint val)
        {
            val = 0;
            long prevSeq;
            // As in RotaryReadStatus, the sequence is taken before the write so only a newer reply
            // for this address counts.
            lock (_regCacheLock) prevSeq = _lastRegSeq;
            // The 1000 ms token only bounds the write; the wait for the reply has its own 800 ms
            // limit.
            using (var cts = new CancellationTokenSource(1000))
            {
                try
                {
                    _transport!.WriteEp2Async(_proto.EncodeRegRead(addr), cts.Token).GetAwaiter().GetResult();
                }
                catch (Exception)
                {
                    return false;
                }
            }
            lock (_regCacheLock)
            {
                var sw = Stopwatch.StartNew();
                while (true)
                {
                    // The cache is checked before the elapsed time, so a reply already present is
                    // taken even after the limit has passed.
                    if (_lastRegSeq != prevSeq && _lastRegAddr == addr)
                    {
                        val = _lastRegValue;
                        return true;
                    }
                    if (sw.ElapsedMilliseconds >= 800)
                        return false;
                    Monitor.Wait(_regCacheLock, 20);
                }
            }
        }

        /// <summary>
        /// Takes 11 bytes, most significant first: all four of r81 and r82 and the top three of
        /// r83, whose low byte is unused; a zero byte ends the text, so a zero second byte in r81
        /// yields one character.
        /// </summary>
        private static string DecodeSnAscii(uint r81, uint r82, uint r83)
        {
            // Renders the serial number bytes from the three data registers,
            // preserving order and stopping at the first zero byte.
            var bytes = new byte[] {
                (byte)(r81 >> 24), (byte)(r81 >> 16), (byte)(r81 >> 8), (byte)r81,
                (byte)(r82 >> 24), (byte)(r82 >> 16), (byte)(r82 >> 8), (byte)r82,
                (byte)(r83 >> 24), (byte)(r83 >> 16), (byte)(r83 >> 8)
            };
            var sb = new System.Text.StringBuilder(11);
            foreach (var b in bytes)
            {
                if (b == 0)
                    break;
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns "XD-CC" only when the top byte is 0xB1 and the next byte is zero, e.g.
        /// 0xB1000005; 0xB1010000 or any other top byte gives null.
        /// </summary>
        private static string? DecodeBoardModel(uint raw)
        {
            if ((byte)(raw >> 24) != 0xB1)
                return null;
            if ((byte)(raw >> 16) == 0)
                return "XD-CC";
            return null;
        }

        /// <summary>
        /// Sends ABORT and then drives the red pointer low; does nothing with no real transport,
        /// and if either write throws it invalidates the cached auth, poisons the EP4 reader
        /// handoff and publishes an error instead of throwing.
        /// </summary>
        public void RotaryAbort()
        {
            if (!HasRealTransport)
                return;
            // Tells the error message which step failed: ABORT itself, or the cleanup after it.
            bool abortDelivered = false;
            try
            {
                var abortFrame = _proto.EncodeAbort();
                if (_transport is EncryptingTELVIBEXUsbTransport encryptingTransport)
                {
                    // The EP4 V3SessionExecutor may still own the cipher reader at this
                    // point. ABORT's own response can arrive while the executor is
                    // finishing cleanup, and the required uniform ABORT/REDPT cleanup
                    // must preserve byte order. Send the ABORT frame but bypass the
                    // encrypting transport's unconditional EP4 reader reset. The
                    // long-lived reader classifies the preceding terminal telemetry
                    // and this ABORT response in byte order.
                    encryptingTransport
                        .WritePlainAbortForRecoveryAsync(abortFrame, CancellationToken.None)
                        .GetAwaiter().GetResult();
                }
                else
                {
                    _transport!.WriteEp2Async(abortFrame, CancellationToken.None)
                        .GetAwaiter().GetResult();
                }
                abortDelivered = true;
                // Zeroing the timestamp means the next EnsureRotaryReady sees stale auth and runs
                // a full handshake.
                _lastAuthResetUtc = DateTime.MinValue;   // ABORT kills the chip's S_major -> next axis packet must re-handshake
                AxisTrafficLog.Log("TX 0x24 ABORT (clears remaining pulses, invalidates cipher + auth ledger)");
                _transport!.WriteEp2Async(_proto.EncodeRedPointer(false), CancellationToken.None)
                    .GetAwaiter().GetResult();
                RecordRedPointerOutput(false);
                // DOC §4 states that REDPT LOW resets the MCU-side cipher-session
                // sticky flag, but no response-side confirmation path has been
                // established.
                AxisTrafficLog.Log("TX GPIO4 REDPT LOW after ABORT (software expectation only)");
            }
            catch (Exception ex)
            {
                InvalidateCachedAuth();
                // Do not treat an explicit cleanup failure as permission to read
                // EP4 beside the long-lived evidence reader. The V3 process must
                // reconnect/reset and recreate a fresh V3SessionExecutor.
                _ep4ReaderHandoffFaulted = true;   // poison the lifecycle - see LatchDb25ProtocolFault()
                // The fault is latched before the error is logged and published, so the latch is
                // set even if publishing fails.
                LatchDb25ProtocolFault("rotary ABORT/REDPT delivery failure");
                string operation = abortDelivered ? "post-ABORT output cleanup" : "ABORT delivery";
                AxisTrafficLog.Log($"{operation} FAILED: " + ex.Message);
                string message =
                    $"Rotary {operation} failed: {ex.Message}. " +
                    "Reconnect or reset the board before further processing.";
                PublishTechnicalHardwareError("RotaryAbortCleanup", message, TELVIBEX.Core.Hardware.HardwareEventLevel.Error);
            }
        }

        /// <summary>
        /// Starts a background thread that runs PortMonitorLoop on a deep copy of the config; a
        /// null config is ignored, and an identical config on the same hardware connection with a
        /// live, uncancelled thread leaves the existing monitor running.
        /// </summary>
        public void StartPortMonitoring(PortMonitorConfig config)
        {
            if (config == null) return;
            lock (_portMonitorLifecycleLock)
            {
                // The snapshot isolates the thread and the equality check from later changes the
                // caller makes to its config object.
                var configSnapshot = config.DeepClone();
                long hardwareGen = Volatile.Read(ref _hardwareConnectionGeneration);
                if (_portMonitorThread?.IsAlive == true
                    && _portMonitorCts?.IsCancellationRequested == false
                    && Volatile.Read(ref _portMonitorHardwareGeneration) == hardwareGen
                    && _portMonitorConfig?.ContentEquals(configSnapshot) == true)
                {
                    return;
                }
                // Stopping first bumps the generation, so the old loop sees itself as stale before
                // the new one starts.
                StopPortMonitoringLocked();

                // Only ports 0..7 are accepted and any other value disables the ready input with
                // -1; a missing ready input defaults to active-high.
                _laserReadyInPort = config.LaserReadyInput?.PortIndex is int port && port >= 0 && port <= 7 ? port : -1;
                _laserReadyInActiveHigh = config.LaserReadyInput?.ActiveHigh ?? true;
                // The laser-ready output history is cleared so the new run syncs the output again
                // instead of trusting the previous run's last value.
                _lastLaserReadyOut = null;
                _laserReadyOutSynced = false;
                _portMonitorConfig = configSnapshot;
                Interlocked.Exchange(ref _portMonitorHardwareGeneration, hardwareGen);
                // This second increment, after the one in StopPortMonitoringLocked, gives the new
                // thread its own generation, which its checks compare against the shared counter.
                long gen = Interlocked.Increment(ref _portMonitorGeneration);
                var cts = new CancellationTokenSource();
                var baselineReady = new ManualResetEventSlim(false);
                _portMonitorCts = cts;
                _portMonitorBaselineReady = baselineReady;
                // The baseline stays unpublished (-1) until the new loop calls
                // MarkPortMonitorBaselineReady.
                Interlocked.Exchange(ref _portMonitorBaselineGeneration, -1);
                _portMonitorThread = new Thread(() =>
                {
                    PortMonitorLoop(configSnapshot, gen, hardwareGen, cts.Token, baselineReady);
                })
                {
                    IsBackground = true,
                    Name = "V3PortMonitor"
                };
                _portMonitorThread.Start();
            }
        }

        public void StopPortMonitoring()
        {
            lock (_portMonitorLifecycleLock)
            {
                StopPortMonitoringLocked();
            }
        }

        /// <summary>
        /// Waits for the current run's first GPIO baseline; returns true only if, after the event
        /// fires, the run generation, baseline generation and hardware connection are unchanged,
        /// the thread is alive and the inputs are valid.
        /// </summary>
        public bool WaitForPortMonitorBaseline(int timeoutMs)
        {
            // Negative timeouts become 0, which checks the event without waiting.
            int effectiveTimeout = Math.Max(0, timeoutMs);
            long generation = Volatile.Read(ref _portMonitorGeneration);
            long hardwareGeneration = Volatile.Read(ref _hardwareConnectionGeneration);
            var baselineReady = _portMonitorBaselineReady;
            if (baselineReady == null || !baselineReady.Wait(effectiveTimeout))
                return false;
            // The event is also set by StopPortMonitoringLocked to wake waiters, so being woken
            // alone doesn't prove a baseline; these generation checks tell the two apart.
            return Volatile.Read(ref _portMonitorGeneration) == generation
                && Volatile.Read(ref _portMonitorBaselineGeneration) == generation
                && Volatile.Read(ref _portMonitorHardwareGeneration) == hardwareGeneration
                && Volatile.Read(ref _hardwareConnectionGeneration) == hardwareGeneration
                && _portMonitorThread?.IsAlive == true
                && IsGpioInputStateValid;
        }

        /// <summary>
        /// Must be called while holding _portMonitorLifecycleLock; it invalidates the current run
        /// before cancelling it, so the loop and any waiters see it as stale.
        /// </summary>
        private void StopPortMonitoringLocked()
        {
            Interlocked.Increment(ref _portMonitorGeneration);
            Interlocked.Exchange(ref _portMonitorBaselineGeneration, -1);
            try
            {
                // Waiters are released here and then fail their generation checks instead of
                // waiting out their full timeout.
                _portMonitorBaselineReady?.Set();
            }
            catch
            {
            }
            try { _portMonitorCts?.Cancel(); } catch { }
            bool threadStopped = _portMonitorThread == null || !_portMonitorThread.IsAlive;
            if (!threadStopped)
            {
                // The join is limited to 500 ms; the fields are cleared either way, and a thread
                // still running is left to notice its cancelled token and stale generation.
                try { threadStopped = _portMonitorThread!.Join(500); }
                catch { }
            }
            _portMonitorThread = null;
            _portMonitorCts = null;
            _portMonitorConfig = null;
            // With -1 stored, the hardware-generation check in StartPortMonitoring can't match a
            // stopped monitor.
            Interlocked.Exchange(ref _portMonitorHardwareGeneration, -1);
        }

        /// <summary>
        /// A run counts as current only while its token is uncancelled and no later start or stop
        /// has changed the generation.
        /// </summary>
        private bool IsCurrentPortMonitor(long generation, CancellationToken cancellationToken)
            => !cancellationToken.IsCancellationRequested
                && Volatile.Read(ref _portMonitorGeneration) == generation;

        private void MarkPortMonitorBaselineReady(
            long generation,
            long hardwareGeneration,
            CancellationToken cancellationToken,
            ManualResetEventSlim? baselineReady)
        {
            // The baseline is published only by the current run, on the same hardware connection
            // it started with, and only once GPIO input state is valid; otherwise the event is
            // left as it is.
            if (!IsCurrentPortMonitor(generation, cancellationToken)
                || Volatile.Read(ref _hardwareConnectionGeneration) != hardwareGeneration
                || !IsGpioInputStateValid)
            {
                return;
            }
            Interlocked.Exchange(ref _portMonitorBaselineGeneration, generation);
            baselineReady?.Set();
        }

        private void ResetPortMonitorBaseline(long generation, ManualResetEventSlim? baselineReady)
        {
            // A superseded loop returns without touching the event, so it can't clear a newer
            // run's baseline.
            if (Volatile.Read(ref _portMonitorGeneration) != generation)
                return;
            Interlocked.Exchange(ref _portMonitorBaselineGeneration, -1);
            baselineReady?.Reset();
        }
    }
}
