/*
 * Configures CC3D test-laser runs and wraps USB transports so that safety-relevant frames are
 * tracked or restricted. ConfigureTestLaserAsync sends a fixed series of configuration frames,
 * with lease, recorded-failure and input-interlock checks at both ends. OwnedSafetyTransport
 * intercepts writes and exchanges. A failed shutdown-type frame is stored in the shared
 * OwnedSafetyFailures, and once any failure exists, a buffer holding a list start frame is
 * refused. OpticalPositionTransport allows only listed frames and dark gate values, and latches an
 * invalid state once a check fails. Both parse concatenated frames whose byte 1 is the length,
 * rounded up to even.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Laser.Protocol;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class CC3DHardwareExecutor : IDisposable
{
    /// <summary>
    /// The checks at the start and end make a lost lease or a failed owned safety write stop the
    /// sequence before it returns. The interlock is read before any write and again after the idle
    /// wait.
    /// </summary>
    private async Task ConfigureTestLaserAsync(
        ICC3DUsbTransport transport,
        CC3DTestLaserRequest request,
        (uint OnDelay, uint OffDelay, uint MaximumPulseWidth) timing,
        IDisposable lease,
        OwnedSafetyFailures failures,
        bool dark,
        CancellationToken ct)
    {
        EnsureCurrentOperationLease(lease, LaserOperationCapability.TestLaser, ct);
        if (failures.HasFailures) throw failures.CreateException();
        await CheckTestInputsAsync(transport, request, ct).ConfigureAwait(false);
        // Fiber sequences zero both delays and the first two extra-timing words, sending only the
        // latch time. The checked cast throws OverflowException on a negative latch value.
        if (request.UsesFiberSignalSequence)
        {
            await WriteAsync(transport, Frame(CC3DOpcode.LaserSetDelays, W().I32(0).I32(0)), ct).ConfigureAwait(false);
            await WriteAsync(transport, Frame(CC3DOpcode.LaserSetTimingExtra, W().U32(0).U32(0).U32(checked((uint)request.FiberPowerLatchMicroseconds))), ct).ConfigureAwait(false);
        }
        await WriteAsync(transport, Frame(CC3DOpcode.LaserSetFpk, W().U32(request.FirstPulseSuppressionMicroseconds).U32(0)), ct).ConfigureAwait(false);
        await WriteAsync(transport, CC3DFrameCodec.EncodeRequest(0xB1, W().U32(timing.OnDelay).U32(timing.OffDelay).ToArray()), ct).ConfigureAwait(false);
        uint mode = request.LaserModeFlags;
        // Only the low 16 bits of the mode flags are sent, low byte first. For example, flags
        // 0x0123 become payload 0x23, 0x01, 0, 0.
        await WriteAsync(transport, Frame(CC3DOpcode.LaserSetMode, W().U8(unchecked((byte)mode)).U8(unchecked((byte)(mode >> 8))).U8(0).U8(0)), ct).ConfigureAwait(false);
        // In a dark run, channels 2 and 3 are still written, but with 0 percent power instead of
        // being skipped.
        if (request.AnalogPowerOutput is { } analogOutput) await WriteAnalogPairAsync(transport, analogOutput.Code(2, dark ? 0 : request.PowerPercent), analogOutput.Code(3, dark ? 0 : request.PowerPercent), ct).ConfigureAwait(false);
        // Scan enable is sent only when the run is not dark.
        if (!dark) await WriteAsync(transport, Frame(CC3DOpcode.GalvoScanEnable, W().U16(1)), ct).ConfigureAwait(false);
        await RequireIdleBeforeConfigurationAsync(transport, ct).ConfigureAwait(false);
        await CheckTestInputsAsync(transport, request, ct).ConfigureAwait(false);
        EnsureCurrentOperationLease(lease, LaserOperationCapability.TestLaser, ct);
        if (failures.HasFailures) throw failures.CreateException();
    }

    /// <summary>
    /// Reads the I/O word with a zero 16-bit argument. It requires a 6-byte response with a 4-byte
    /// payload and rejects when bit 15 is set or the optional callback returns false. A null
    /// callback leaves only the bit 15 check.
    /// </summary>
    private static async Task CheckTestInputsAsync(ICC3DUsbTransport transport, CC3DTestLaserRequest request, CancellationToken token)
    {
        byte[] response = await ExchangeAsync(transport, Frame(CC3DOpcode.ReadIo, W().U16(0)), token).ConfigureAwait(false);
        ReadOnlyMemory<byte> data = CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.ReadIo, response, response.Length);
        if (response.Length != 6 || data.Length != 4) throw new CC3DProtocolException("CC3D 输入状态回包长度错误。");
        // The payload is read big-endian and truncated to its low 16 bits. For example, 00 01 80
        // 04 gives 0x00018004, then 0x8004, and bit 15 is set, so the test is rejected.
        var input = unchecked((ushort)CC3DBigEndian.ReadUInt32(data.Span));
        if ((input & 0x8000) != 0 || request.InputSafetyCheck?.Invoke(input) == false) throw new CC3DHostPreStartRejectedException("上位机读取到已启用的输入互锁，测试未启动或已停止。");
    }

    /// <summary>
    /// Checks the lease, then any start-recovery state for this lease and device path, then the
    /// request's connection delegate. The recovery step is skipped when ForLease returns null.
    /// </summary>
    private static void EnsureConnectionCurrent(ref BetweenSubmissionReadyWait wait)
    {
        EnsureCurrentOperationLease(wait.lease, wait.capability, wait.stop.Token);
        CC3DStartRecovery.ForLease(wait.lease, wait.request.DevicePath)?.EnsureConnectionCurrent();
        if (!wait.request.ConnectionCurrent.Invoke()) throw new InvalidOperationException("The selected CC3D connection changed during input wait.");
    }

    /// <summary>
    /// The first error becomes the wait's failure. Later errors go into its Data under one key,
    /// each overwriting the last, so only the most recent extra error is kept.
    /// </summary>
    private static void RecordCleanupFailure(Exception error, ref BetweenSubmissionReadyWait wait)
    {
        if (wait.failure is null) wait.failure = error;
        else wait.failure.Data["CC3D.InputWait.CleanupFailure"] = error;
    }

    /// <summary>
    /// Authorization tries the Start capability first and falls back to TestLaser. The token from
    /// whichever succeeds is then checked, and the optional current callback runs last.
    /// </summary>
    private static void Before(ref ReadyWaitOptions options)
    {
        options.ct.ThrowIfCancellationRequested();
        if (!LaserOperationLaunchGate.TryAuthorizeCurrentLease(options.lease, LaserOperationCapability.Start, out var authorized) && !LaserOperationLaunchGate.TryAuthorizeCurrentLease(options.lease, LaserOperationCapability.TestLaser, out authorized))
            throw new UnauthorizedAccessException("The explicit CC3D start lease is no longer current.");
        authorized.ThrowIfCancellationRequested();
        options.current?.Invoke();
    }
    /// <summary>
    /// FirmwareVersion and XyOnly are init-only extras set outside the positional constructor.
    /// </summary>
    private sealed record BetweenSubmissionOriginReturn(IDisposable Lease, LaserOperationCapability Capability, string DevicePath, CC3DEncodedPosition Origin, Mm3dCorGrid Grid, Mm3dGridDownloadPlan Plan, Func<bool> CanReturn, Func<ushort, bool> InputSafetyCheck, string SourceAuditPath) { internal uint FirmwareVersion { get; init; } internal bool XyOnly { get; init; } }

    /// <summary>
    /// Collects safety-write failures under one lock. _seen dedupes by exception instance, so one
    /// transport error passing through several layers is stored once.
    /// </summary>
    private sealed class OwnedSafetyFailures
    {
        private readonly object _gate = new();
        private readonly HashSet<Exception> _seen = new();
        private readonly List<Exception> _errors = new();
        internal volatile bool Owned;
        internal bool HasFailures { get { lock (_gate) return _errors.Count != 0; } }

        internal void Record(byte[]? frame, Exception error)
        {
            // Nothing is recorded until Owned is set.
            if (!Owned || frame is null) return;
            var offset = 0;
            while (offset + 2 <= frame.Length)
            {
                // A frame's length is its length byte rounded up to even. For example, 5 becomes 6
                // and 4 stays 4. A length below 2, or one running past the buffer, ends parsing
                // silently.
                int length = frame[offset + 1] + (frame[offset + 1] & 1);
                if (length < 2 || offset + length > frame.Length) return;
                byte opcode = frame[offset];
                bool stopScan = length == 4 && frame[offset + 2] == 0 && frame[offset + 3] == 0;
                // A 6-byte LaserSetMode counts only when its first payload byte is 0 or 0x10 and
                // the other three bytes are zero.
                bool disableOptical = opcode == (byte)CC3DOpcode.LaserSetMode && length == 6
                    && (frame[offset + 2] is 0 or 0x10)
                    && frame[offset + 3] == 0 && frame[offset + 4] == 0 && frame[offset + 5] == 0;
                // Opcodes 0xE5, 0x84 and 0xC5 match with any payload. GalvoScanEnable and 0xEB
                // match only as 4-byte frames with a zero payload. Only the first matching frame
                // in a buffer is recorded.
                if (opcode is 0xE5 or 0x84 || (opcode is (byte)CC3DOpcode.GalvoScanEnable or 0xEB && stopScan) || opcode == 0xC5 || disableOptical)
                {
                    lock (_gate)
                    {
                        // A repeat of the same exception leaves the loop without adding anything.
                        if (!_seen.Add(error)) break;
                        // Only the matching frame's bytes are kept, in the message and in Data.
                        string hex = Convert.ToHexString(frame.AsSpan(offset, length));
                        var failure = new IOException($"CC3D owned safety write failed (0x{opcode:X2}, frame {hex}); output shutdown is not confirmed.", error);
                        failure.Data["CC3D.Optical.SafetyFrame"] = hex;
                        _errors.Add(failure);
                    }
                    return;
                }
                offset += length;
            }
        }

        /// <summary>
        /// Cleanup errors are recorded whether or not Owned is set, still deduplicated.
        /// </summary>
        internal void RecordCleanup(Exception error)
        { lock (_gate) if (_seen.Add(error)) _errors.Add(error); }

        /// <summary>
        /// Returns null when the list is empty. Otherwise it wraps a snapshot array of the errors.
        /// </summary>
        internal AggregateException? CreateException()
        {
            lock (_gate)
                return _errors.Count == 0 ? null : new AggregateException("CC3D optical execution cleanup failed; shutdown cannot be reported as successful.", _errors.ToArray());
        }

        /// <summary>
        /// Returns at once while no failure exists, so normal traffic is not parsed.
        /// </summary>
        internal void CheckStart(byte[]? frames)
        {
            if (!HasFailures || frames is null) return;
            var offset = 0;
            while (offset + 2 <= frames.Length)
            {
                int length = frames[offset + 1] + (frames[offset + 1] & 1);
                if (length < 2 || offset + length > frames.Length) return;
                // Once any failure has been recorded, a buffer holding a list start (0x86) frame is
                // refused before it reaches the device. CreateException cannot return null here
                // because the error list is never cleared.
                if (frames[offset] == (byte)CC3DOpcode.ExecuteCurrentList)
                    throw CreateException()!;
                offset += length;
            }
        }
    }

    /// <summary>
    /// Decorator that adds start refusal and failure recording around an inner transport. Open and
    /// IsOpen pass through unchanged.
    /// </summary>
    private class OwnedSafetyTransport : ICC3DUsbTransport
    {
        protected readonly ICC3DUsbTransport Inner;
        internal readonly OwnedSafetyFailures Failures;
        private Exception? _firstTransportFailure;
        internal Exception? FirstTransportFailure => Volatile.Read(ref _firstTransportFailure);
        /// <summary>
        /// Only IOException or TimeoutException, excluding CC3DListSessionException, is kept, and
        /// CompareExchange keeps the first one.
        /// </summary>
        internal void RecordTransportFailure(Exception error)
        {
            bool transient = error is not CC3DListSessionException
                && error is IOException or TimeoutException;
            if (transient)
                Interlocked.CompareExchange(ref _firstTransportFailure, error, null);
        }
        protected OwnedSafetyTransport(ICC3DUsbTransport inner, OwnedSafetyFailures failures) { Inner = inner; Failures = failures; }
        /// <summary>
        /// Picks the prequeued subclass when the inner transport supports exchanges, so callers
        /// that type-test for ICC3DPrequeuedUsbTransport still find it.
        /// </summary>
        internal static ICC3DUsbTransport Wrap(ICC3DUsbTransport inner, OwnedSafetyFailures failures) =>
            inner is ICC3DPrequeuedUsbTransport exchange
                ? new OwnedPrequeuedSafetyTransport(inner, exchange, failures)
                : new OwnedSafetyTransport(inner, failures);
        public bool IsOpen => Inner.IsOpen;
        public Task<bool> OpenAsync(string path, CancellationToken ct = default)
            => Inner.OpenAsync(path, ct);
        public async Task WriteEp2Async(byte[] data, CancellationToken ct = default)
        {
            // The start check runs before the write, so no list start goes out after a shutdown
            // write has failed.
            Failures.CheckStart(data);
            // On failure, the transport error is noted and the sent buffer is scanned for safety
            // frames, then the original exception is rethrown.
            try { await Inner.WriteEp2Async(data, ct).ConfigureAwait(false); }
            catch (Exception error) { RecordTransportFailure(error); Failures.Record(data, error); throw; }
        }
        public async Task<int> ReadEp6Async(byte[] buffer, int offset, int count, int timeout, CancellationToken ct = default)
        {
            // Reads carry no frames to inspect, so only the transport failure is noted.
            try { return await Inner.ReadEp6Async(buffer, offset, count, timeout, ct).ConfigureAwait(false); }
            catch (Exception error) { RecordTransportFailure(error); throw; }
        }
        public void ResetPipes()
        {
            try { Inner.ResetPipes(); }
            catch (Exception error) { RecordTransportFailure(error); throw; }
        }
        public void Dispose()
        {
            try { Inner.Dispose(); }
            catch (Exception error) { RecordTransportFailure(error); throw; }
        }
    }
    private sealed class OwnedPrequeuedSafetyTransport(ICC3DUsbTransport inner, ICC3DPrequeuedUsbTransport exchange, OwnedSafetyFailures failures) : OwnedSafetyTransport(inner, failures), ICC3DPrequeuedUsbTransport
    {
        /// <summary>
        /// Exchanges get the same start refusal and failure recording as plain writes.
        /// </summary>
        public async Task<int> ExchangeEp2Ep6Async(byte[] request, byte[] response, int timeout, CancellationToken ct = default)
        {
            Failures.CheckStart(request);
            try { return await exchange.ExchangeEp2Ep6Async(request, response, timeout, ct).ConfigureAwait(false); }
            catch (Exception error) { RecordTransportFailure(error); Failures.Record(request, error); throw; }
        }
    }

    /// <summary>
    /// The check delegate runs on each CheckCurrent, and inputSafe judges the 16-bit input word.
    /// </summary>
    private sealed class OpticalPositionTransport(ICC3DUsbTransport inner, Action<CancellationToken> check, Func<ushort, bool> inputSafe, bool xyOnly = false, bool concurrentMotionAccepted = false) : ICC3DUsbTransport, ICC3DPrequeuedUsbTransport
    {
        /// <summary>
        /// The position opcode allowed through depends on xyOnly.
        /// </summary>
        private readonly byte _positionOpcode = xyOnly ? (byte)CC3DOpcode.GotoXY : (byte)CC3DOpcode.GotoXYZ;
        private Exception? _cleanupFailure;
        /// <summary>
        /// Set to 1 once a check fails, and not cleared by this class.
        /// </summary>
        private int _invalid;
        internal bool CheckInputsBeforePosition;
        internal bool AllowIdleRecovery;
        internal InvalidOperationException? VerifiedInputRejection { get; private set; }
        public bool IsOpen => inner.IsOpen;
        /// <summary>
        /// The order is cancellation, then a stored cleanup failure rethrown with its original
        /// stack, then the invalid latch, then the external check. A throwing external check
        /// latches the session invalid.
        /// </summary>
        internal void CheckCurrent(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (Volatile.Read(ref _cleanupFailure) is { } cleanupFailure) ExceptionDispatchInfo.Capture(cleanupFailure).Throw();
            if (Volatile.Read(ref _invalid) != 0) throw new InvalidOperationException("The optical positioning session is no longer valid.");
            try { check(ct); }
            catch { Interlocked.Exchange(ref _invalid, 1); throw; }
        }
        /// <summary>
        /// A dark cleanup frame is exactly 4 bytes with length byte 4, a zero payload and one of
        /// four gate opcodes.
        /// </summary>
        private static bool IsDarkCleanup(byte[] frame) =>
            frame.Length == 4 && frame[1] == 4 && frame[2] == 0 && frame[3] == 0
            && frame[0] is (byte)CC3DOpcode.GalvoScanEnable or (byte)CC3DOpcode.GalvoHpenSet
                or (byte)CC3DOpcode.LaserSetMode or (byte)CC3DOpcode.PositionStreamSet;

        private void ValidateFrame(byte[] frame)
        {
            // When enabled, idle-recovery frames skip all other validation.
            if (AllowIdleRecovery && frame is not null &&
                CC3DHardwareExecutor.IsIdleRecoveryFrame(frame)) return;
            // A session that accepts concurrent mechanical motion lets the rotary status, output
            // count and jog-stop frames through; no other mechanical command passes.
            if (concurrentMotionAccepted && frame is { Length: >= 2 } &&
                frame[0] is (byte)CC3DOpcode.MotorStatus or RotaryOutputPulseQuery or RotaryJogStop) return;
            // The array must be exactly one frame, so a 6-byte array with length byte 5 passes.
            // Its opcode must be the position opcode or one on this list.
            if (frame is null || frame.Length < 2 || frame.Length != frame[1] + (frame[1] & 1)
                || (frame[0] != _positionOpcode && frame[0] is not ((byte)CC3DOpcode.ReadIo or (byte)CC3DOpcode.WriteIo or (byte)CC3DOpcode.Abort or (byte)CC3DOpcode.SafetyControl or (byte)CC3DOpcode.IoStatus or (byte)CC3DOpcode.LaserDisable or (byte)CC3DOpcode.ListControl or (byte)CC3DOpcode.ListSpace or (byte)CC3DOpcode.ListQueueClear or (byte)CC3DOpcode.GetListProcess or (byte)CC3DOpcode.GalvoScanEnable or (byte)CC3DOpcode.PositionStreamSet or (byte)CC3DOpcode.GalvoHpenSet or (byte)CC3DOpcode.GalvoCall or (byte)CC3DOpcode.LaserSetMode or (byte)CC3DOpcode.DacWriteOutput or (byte)CC3DOpcode.ClearXyRecord or (byte)CC3DOpcode.NormalizedCorrectionGrid or (byte)CC3DOpcode.Mm3dCallibGo)))
                throw new InvalidOperationException("Optical positioning forbids mechanical, LIST and laser-output commands.");
            // Gate opcodes are allowed only as 4-byte frames with a zero payload.
            if (frame[0] is ((byte)CC3DOpcode.GalvoHpenSet or (byte)CC3DOpcode.LaserSetMode or (byte)CC3DOpcode.PositionStreamSet or 0xEE)
                && (frame.Length != 4 || frame[2] != 0 || frame[3] != 0))
                throw new InvalidOperationException("Optical positioning permits only dark/idle gate values.");
            // Scan enable must have byte 2 zero and byte 3 equal to 0 or 1.
            if (frame[0] == (byte)CC3DOpcode.GalvoScanEnable && (frame.Length != 4 || frame[2] != 0 || frame[3] > 1))
                throw new InvalidOperationException("Invalid optical scan-enable frame.");
        }

        /// <summary>
        /// Uses the inner transport directly, so this read does not go back through validation. A
        /// rejection latches the session invalid and keeps the exception in VerifiedInputRejection.
        /// </summary>
        internal async Task CheckInputsAsync(CancellationToken ct)
        {
            CheckCurrent(ct);
            byte[] response = await CC3DHardwareExecutor.ExchangeAsync(inner, CC3DHardwareExecutor.Frame(CC3DOpcode.ReadIo, CC3DHardwareExecutor.W().U16(0)), ct).ConfigureAwait(false);
            CheckCurrent(ct);
            ReadOnlyMemory<byte> data = CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.ReadIo, response, response.Length);
            if (data.Length != 4) throw new CC3DProtocolException("Invalid optical positioning input response.");
            if (!inputSafe(unchecked((ushort)CC3DBigEndian.ReadUInt32(data.Span))))
            {
                Interlocked.Exchange(ref _invalid, 1);
                VerifiedInputRejection = new InvalidOperationException("The optical positioning input safety interlock is active.");
                throw VerifiedInputRejection;
            }
        }

        private async Task BeforeAsync(byte[] frame, CancellationToken ct)
        {
            ValidateFrame(frame);
            CheckCurrent(ct);
            // Inputs are read only before a position frame or opcode 0xA1, and only when
            // CheckInputsBeforePosition is set.
            if (CheckInputsBeforePosition && (frame[0] == _positionOpcode || frame[0] == 0xA1))
                await CheckInputsAsync(ct).ConfigureAwait(false);
            CheckCurrent(ct);
        }
        public async Task<bool> OpenAsync(string path, CancellationToken ct = default)
        { CheckCurrent(ct); var r = await inner.OpenAsync(path, ct).ConfigureAwait(false); CheckCurrent(ct); return r; }
        public async Task WriteEp2Async(byte[] data, CancellationToken ct = default)
        {
            ValidateFrame(data);
            // Dark cleanup skips BeforeAsync, so a latched or failed session does not block it.
            // Its first failure is stored and rethrown by later CheckCurrent calls.
            if (IsDarkCleanup(data)) { try { await inner.WriteEp2Async(data, ct).ConfigureAwait(false); } catch (Exception error) { Interlocked.CompareExchange(ref _cleanupFailure, error, null); throw; } return; }
            await BeforeAsync(data, ct).ConfigureAwait(false); await inner.WriteEp2Async(data, ct).ConfigureAwait(false); CheckCurrent(ct);
        }
        /// <summary>
        /// BeforeAsync runs before the capability test, so validation and input checks happen even
        /// when the inner transport cannot exchange.
        /// </summary>
        public async Task<int> ExchangeEp2Ep6Async(byte[] request, byte[] response, int timeout, CancellationToken ct = default)
        { await BeforeAsync(request, ct).ConfigureAwait(false); if (inner is not ICC3DPrequeuedUsbTransport exchange) throw new NotSupportedException("Optical positioning requires EP6-first transactions."); var r = await exchange.ExchangeEp2Ep6Async(request, response, timeout, ct).ConfigureAwait(false); CheckCurrent(ct); return r; }
        public async Task<int> ReadEp6Async(byte[] buffer, int offset, int count, int timeout, CancellationToken ct = default)
        { CheckCurrent(ct); var r = await inner.ReadEp6Async(buffer, offset, count, timeout, ct).ConfigureAwait(false); CheckCurrent(ct); return r; }
        /// <summary>
        /// Pipe reset and disposal pass through without session checks.
        /// </summary>
        public void ResetPipes() => inner.ResetPipes();
        public void Dispose() => inner.Dispose();
    }
}
