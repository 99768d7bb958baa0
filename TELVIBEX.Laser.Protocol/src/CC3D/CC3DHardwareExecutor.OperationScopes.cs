/*
 * Holds the per-operation state for optical capture, optical positioning, GPIO output writes and
 * idle recovery on the CC3D executor. Lane scopes link the caller's token with a revocation token
 * and hand their frozen request and lease to executor methods. The other scopes re-check the
 * lease, the connection and the request's safety callbacks before hardware steps. They keep the
 * first failure as the primary error and attach later cleanup errors to its Data. The output scope
 * tracks which bits were confirmed written and whether the wire state is still certain. The
 * idle-recovery scope logs every exchanged frame and refuses recovery unless the controller and
 * its queue are idle.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using CyUSB;
using Microsoft.Win32.SafeHandles;
using TELVIBEX.Common;
using TELVIBEX.Core.Diagnostics;

namespace TELVIBEX.Laser.Protocol.CC3D
{
    internal sealed partial class CC3DHardwareExecutor : IDisposable
    {
        /// <summary>
        /// Cast to CC3DOpcode to build each single-bit GPIO write frame in WriteMaskAsync, with no
        /// named enum member.
        /// </summary>
        private const byte WriteIoBitOpcode = 0xAD;

        private sealed partial class OpticalCaptureLaneScope
        {
            /// <summary>
            /// Either the caller token or the revocation token cancels the capture; the linked
            /// source is disposed after the awaited capture completes.
            /// </summary>
            internal async Task<CC3DEncodedPosition> RunAsync()
            {
                using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, revoked);
                return await executor.CaptureFocusCommandConfiguredAsync(request, operationLease, linked.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Shared by the optical capture steps: the lease and request used for currency checks,
        /// plus the first recorded failure.
        /// </summary>
        private sealed class OpticalCaptureScope
        {
            public IDisposable lease;
            public CC3DOpticalCaptureRequest request;
            public Exception? failure;

            /// <summary>
            /// The lease is checked against SafeOutputOnly before the request's own safety
            /// callback, so a revoked lease is reported ahead of a calibration change.
            /// </summary>
            internal void EnsureCurrent(CancellationToken token)
            {
                EnsureCurrentOperationLease(lease, LaserOperationCapability.SafeOutputOnly, token);
                if (!request.SafetyCheck())
                    throw new InvalidOperationException("The optical capture connection or calibration changed.");
            }

            /// <summary>
            /// The first error becomes the primary failure. A later error is stored in its Data
            /// under one key, so a third error replaces the second.
            /// </summary>
            internal void RecordFailure(Exception error)
            {
                if (failure == null)
                {
                    failure = error;
                    return;
                }
                failure.Data["CC3D.OpticalCapture.CleanupFailure"] = error;
            }
        }

        /// <summary>
        /// Same linking as the capture lane, but also carries the capability that the positioning
        /// call is checked against.
        /// </summary>
        private sealed class OpticalPositionLaneScope
        {
            public CancellationToken ct;
            public CancellationToken revoked;
            public CC3DHardwareExecutor owner;
            public CC3DOpticalPositionRequest frozen;
            public IDisposable operationLease;
            public LaserOperationCapability capability;

            internal async Task<CC3DOpticalPositionResult> RunAsync()
            {
                using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, revoked);
                return await owner.PositionOpticalDarkAsync(frozen, operationLease, capability, linked.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Holds the positioning transport, the stop source and the capability for the positioning
        /// run. Also tracks whether this run has enabled control on the owner.
        /// </summary>
        private sealed class OpticalPositionScope
        {
            public Exception? failure;
            public IDisposable lease;
            public CC3DOpticalPositionRequest request;
            public LaserOperationCapability capability;
            public CC3DHardwareExecutor owner;
            public CancellationTokenSource stop;
            public OpticalPositionTransport transport;
            public bool controlled;

            /// <summary>
            /// Unlike the capture scope, the later cleanup error is stored as its ToString() text,
            /// not as the exception object. Only the last one is kept.
            /// </summary>
            internal void RecordFailure(Exception error)
            {
                if (failure == null)
                {
                    failure = error;
                    return;
                }
                failure.Data["CC3D.OpticalPosition.CleanupFailure"] = error.ToString();
            }

            /// <summary>
            /// Order of checks: the recovery connection check (skipped when ForLease returns null),
            /// then the lease with this scope's capability, then the request's safety callback.
            /// </summary>
            internal void EnsureCurrent(CancellationToken token)
            {
                CC3DStartRecovery.ForLease(lease, request.DevicePath)?.EnsureConnectionCurrent();
                EnsureCurrentOperationLease(lease, capability, token);
                if (!request.SafetyCheck())
                    throw new InvalidOperationException("The optical positioning connection or calibration changed.");
            }

            /// <summary>
            /// Stop is checked both before and after the input read, so a stop that arrives while
            /// the read is awaited still throws.
            /// </summary>
            internal async Task CheckReadinessAsync(CancellationToken token)
            {
                owner.EnsureRecoveryNotStopped(stop, token);
                await transport.CheckInputsAsync(token).ConfigureAwait(false);
                owner.EnsureRecoveryNotStopped(stop, token);
            }

            /// <summary>
            /// The local flag and the owner's shared flag are both set. The shared one is written
            /// under _activeGate so readers holding that lock see it consistently.
            /// </summary>
            internal void AllowControl()
            {
                controlled = true;
                lock (owner._activeGate)
                {
                    owner._activeControlAllowed = true;
                }
            }

            /// <summary>
            /// Either throws from the transport check under the stop token or returns true. It
            /// never returns false.
            /// </summary>
            internal bool CheckTransportCurrent()
            {
                transport.CheckCurrent(stop.Token);
                return true;
            }
        }

        private sealed class OutputWriteLaneScope
        {
            public CC3DHardwareExecutor owner;
            public CC3DOutputWriteRequest request;
            public IDisposable operationLease;
            public CancellationTokenSource stop;

            internal Task<CC3DOutputWriteReceipt> RunAsync()
            {
                return owner.RunOutputAsync(request, operationLease, stop);
            }
        }

        /// <summary>
        /// requested holds the bits the caller asked to drive and confirmed holds the bits whose
        /// write succeeded. channelCertain is cleared when a transfer fails without a controller
        /// verdict.
        /// </summary>
        private sealed class OutputWriteScope
        {
            public CC3DOutputWriteRequest request;
            public ushort requested;
            public IDisposable lease;
            public CancellationTokenSource stop;
            public Exception? failure;
            public ICC3DUsbTransport transport;
            public ushort confirmed;
            public bool channelCertain;

            /// <summary>
            /// Bits outside the request are kept only for a partial, non-clearing write. Example:
            /// mask 0x00FF with requested 0x0005 gives 0x00FA. Whole-port or clear-to-zero requests
            /// retain nothing.
            /// </summary>
            internal ushort RetainedMask(ushort mask)
            {
                if (!request.WholePort && !request.ClearToZero)
                    return (ushort)(mask & ~requested);
                return 0;
            }

            /// <summary>
            /// Throws if either the recovery connection check or the request's own connection
            /// callback reports a change.
            /// </summary>
            internal void EnsureConnectionCurrent()
            {
                CC3DStartRecovery.ForLease(lease, request.DevicePath)?.EnsureConnectionCurrent();
                if (!request.ConnectionCurrent())
                    throw new InvalidOperationException("The selected CC3D connection changed during output write.");
            }

            /// <summary>
            /// The lease is checked with the stop token before the connection, so cancellation or
            /// revocation surfaces first.
            /// </summary>
            internal void EnsureLeaseAndConnectionCurrent()
            {
                EnsureCurrentOperationLease(lease, LaserOperationCapability.SafeOutputOnly, stop.Token);
                EnsureConnectionCurrent();
            }

            /// <summary>
            /// The second error is stored directly. A third is combined with it into an
            /// AggregateException, and each further error wraps the previous aggregate again.
            /// </summary>
            internal void RecordFailure(Exception error)
            {
                if (failure == null)
                {
                    failure = error;
                    return;
                }
                if (failure.Data["CC3D.IoWrite.CleanupFailure"] is Exception previous)
                {
                    failure.Data["CC3D.IoWrite.CleanupFailure"] = new AggregateException(previous, error);
                    return;
                }
                failure.Data["CC3D.IoWrite.CleanupFailure"] = error;
            }

            /// <summary>
            /// Returns quietly when the detailed status shows no error. Otherwise it reads status a
            /// second time if a follow-up is required and throws with every status read. The fault
            /// counts as a rejection only when a command was sent and the failing opcode equals it.
            /// The stage label is IoWrite after a send and IoBeforeWrite when sent is null.
            /// </summary>
            internal async Task CheckDetailedStatusAsync(byte? sent, CancellationToken token)
            {
                byte[] response = await CC3DHardwareExecutor.ExchangeAsync(transport, CC3DListProtocol.QueryDetailedStatus(), token).ConfigureAwait(false);
                CC3DListDetailedStatus status = CC3DListProtocol.DecodeDetailedStatus(response, response.Length);
                if (!status.HasError) return;
                List<CC3DListDetailedStatus> diagnostics = new List<CC3DListDetailedStatus> { status };
                if (status.RequiresListErrorFollowup)
                {
                    response = await CC3DHardwareExecutor.ExchangeAsync(transport, CC3DListProtocol.QueryDetailedStatus(), token).ConfigureAwait(false);
                    diagnostics.Add(CC3DListProtocol.DecodeDetailedStatus(response, response.Length));
                }
                bool rejected = sent.HasValue && status.HasCommandError && status.FailingOpcode == sent;
                throw new CC3DListSessionException(
                    rejected ? "The CC3D controller rejected this GPIO output command." : "A controller fault was observed during the CC3D GPIO operation.",
                    diagnostics,
                    sent.HasValue ? new byte[] { sent.Value, 0x9F } : new byte[] { 0x9F },
                    null, null,
                    sent.HasValue ? "IoWrite" : "IoBeforeWrite",
                    null);
            }

            /// <summary>
            /// No read happens when no input callback is set. The reply must be exactly 6 bytes
            /// with a 4-byte payload. The connection is re-checked before the snapshot is trusted,
            /// and only its low 16 bits reach the callback.
            /// </summary>
            internal async Task CheckInputsAsync(CancellationToken token)
            {
                if (request.InputSafetyCheck == null) return;
                byte[] response = await CC3DHardwareExecutor.ExchangeAsync(transport, Frame(CC3DOpcode.ReadIo, W().U16(0)), token).ConfigureAwait(false);
                ReadOnlyMemory<byte> payload = CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.ReadIo, response, response.Length);
                if (response.Length != 6 || payload.Length != 4)
                    throw new CC3DProtocolException("CC3D input response must contain exactly one 32-bit input snapshot.");
                EnsureConnectionCurrent();
                if (!request.InputSafetyCheck((ushort)CC3DBigEndian.ReadUInt32(payload.Span)))
                    throw new InvalidOperationException("The DB25 STOP interlock latched during the CC3D run.");
            }

            /// <summary>
            /// One 2-second deadline covers the whole call, including every per-bit write. Clearing
            /// checks only the connection, not the lease, and never updates confirmed. A whole-port
            /// write marks all 16 bits confirmed.
            /// </summary>
            internal async Task WriteMaskAsync(ushort mask, ushort value, bool clearing)
            {
                using CancellationTokenSource deadline = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                if (request.WholePort)
                {
                    if (clearing) EnsureConnectionCurrent();
                    else EnsureLeaseAndConnectionCurrent();
                    await WriteFrameAsync(Frame(CC3DOpcode.WriteIo, W().U16(value)), deadline.Token).ConfigureAwait(false);
                    if (!clearing) confirmed = 0xFFFF;
                    return;
                }
                // Only bits 0–7 are written one at a time. Example: mask 0x0005 with value 0x0004
                // writes bit 0 as 0 and bit 2 as 1, then confirmed gains 0x0005.
                for (ushort bit = 0; bit < 8; bit++)
                {
                    ushort bitMask = (ushort)(1 << bit);
                    if ((mask & bitMask) == 0) continue;
                    if (clearing) EnsureConnectionCurrent();
                    else EnsureLeaseAndConnectionCurrent();
                    await WriteFrameAsync(Frame((CC3DOpcode)WriteIoBitOpcode, W().U16(bit).U16((ushort)((value & bitMask) != 0 ? 1 : 0))), deadline.Token).ConfigureAwait(false);
                    if (!clearing) confirmed |= bitMask;
                }
            }

            /// <summary>
            /// The first frame byte is the opcode passed to the status check. A controller verdict
            /// (CC3DListSessionException) is rethrown unchanged and leaves channelCertain as it
            /// was.
            /// </summary>
            internal async Task WriteFrameAsync(byte[] frame, CancellationToken token)
            {
                try
                {
                    await CC3DHardwareExecutor.WriteAsync(transport, frame, token).ConfigureAwait(false);
                    await CheckDetailedStatusAsync(frame[0], token).ConfigureAwait(false);
                }
                catch (CC3DListSessionException)
                {
                    throw;
                }
                catch (Exception error)
                {
                    // Any other failure means the write may or may not have reached the port, so
                    // the state is marked uncertain.
                    channelCertain = false;
                    // Cancellation is reworded by its source. If this token is not cancelled, the
                    // cancel came from elsewhere and becomes an IOException; if it is cancelled,
                    // the deadline expired and it becomes a TimeoutException.
                    Exception reported = error is not OperationCanceledException
                        ? error
                        : !token.IsCancellationRequested
                            ? new IOException("CC3D GPIO output transfer was interrupted; output state is uncertain.", error)
                            : new TimeoutException("CC3D GPIO output transaction timed out; output state is uncertain.", error);
                    reported.Data["CC3D.IoWrite.WireUncertain"] = true;
                    reported.Data["CC3D.IoWrite.Request"] = Convert.ToHexString(frame);
                    // Rethrowing through ExceptionDispatchInfo keeps the original stack trace when
                    // the error is passed through as is.
                    ExceptionDispatchInfo.Capture(reported).Throw();
                }
            }
        }

        /// <summary>
        /// State for recovering from a latched controller fault: the opcodes sent so far, a frame
        /// count, status diagnostics, and the earlier fault used for comparison.
        /// </summary>
        private sealed class IdleRecoveryScope
        {
            public CC3DStartRecovery? allowance;
            public Func<CancellationToken, Task> originalCheck;
            public List<byte> recent;
            public int frames;
            public ICC3DUsbTransport transport;
            public CancellationToken ct;
            public CC3DMarkingAudit? audit;
            public List<CC3DListDetailedStatus> diagnostics;
            public CC3DListSessionException previous;
            public Func<CancellationToken, Task> check;

            /// <summary>
            /// The recovery connection check runs before the wrapped check. When there is no
            /// allowance, only the wrapped check runs.
            /// </summary>
            internal Task CheckCurrentAsync(CancellationToken token)
            {
                allowance?.EnsureConnectionCurrent();
                return originalCheck(token);
            }

            /// <summary>
            /// The opcode is recorded before the exchange, so a failed exchange still appears in
            /// recent. Each response is written to the audit when present and always to the runtime
            /// log.
            /// </summary>
            internal async Task<byte[]> ExchangeRecordedAsync(byte[] request)
            {
                recent.Add(request[0]);
                frames++;
                byte[] response = await CC3DHardwareExecutor.ExchangeAsync(transport, request, ct).ConfigureAwait(false);
                audit?.Write("idle_recovery_response", new { request = Convert.ToHexString(request), response = Convert.ToHexString(response) }, null);
                HardwareRuntimeLog.Write("CC3D.IdleRecovery.Response", null, new Dictionary<string, object>
                {
                    ["request"] = Convert.ToHexString(request),
                    ["response"] = Convert.ToHexString(response)
                }, null);
                return response;
            }

            /// <summary>
            /// Task, VM and detailed status are read in that order, and every detailed status is
            /// kept in diagnostics. Idle means the VM is neither busy nor waiting, has no raw bits
            /// outside 0x0A (0x0A passes, 0x01 fails), and MarkBusy is clear.
            /// </summary>
            internal async Task<CC3DListDetailedStatus> ReadRecoverableStatusAsync(bool requireOriginal)
            {
                byte[] response = await ExchangeRecordedAsync(CC3DListProtocol.QueryTaskStatus()).ConfigureAwait(false);
                CC3DSummaryStatus summary = CC3DListProtocol.DecodeTaskStatus(response, response.Length);
                response = await ExchangeRecordedAsync(CC3DListProtocol.QueryVmStatus()).ConfigureAwait(false);
                CC3DListVmStatus vm = CC3DListProtocol.DecodeVmStatus(response, response.Length);
                response = await ExchangeRecordedAsync(CC3DListProtocol.QueryDetailedStatus()).ConfigureAwait(false);
                CC3DListDetailedStatus detailed = CC3DListProtocol.DecodeDetailedStatus(response, response.Length);
                diagnostics.Add(detailed);
                if (!vm.Busy && !vm.Waiting && (vm.RawStatus & ~0x0A) == 0 && (summary & CC3DSummaryStatus.MarkBusy) == 0)
                {
                    if (!requireOriginal)
                        return detailed;
                    // With requireOriginal, the fault must also be a known idle latch carrying the
                    // same list error tag as the first diagnostic of the earlier fault.
                    if (IsKnownIdleLatch(detailed, summary) &&
                        detailed.ListErrorTag == previous.Diagnostics[0].ListErrorTag)
                        return detailed;
                }
                // The reported status code is the OR of the summary bits and the detailed status
                // bits.
                throw new CC3DListSessionException("The existing controller fault changed or the task is active; recovery was refused.",
                    diagnostics, recent, null, null, "Preparation",
                    (ushort)((ushort)summary | (ushort)detailed.Status));
            }

            /// <summary>
            /// The queue must be empty and the write pointer a multiple of 10000. A reset
            /// additionally requires pointer 0, so 20000 passes without a reset but fails with one.
            /// The motor status payload must be 4 zero bytes.
            /// </summary>
            internal async Task CheckQueueIdleAsync(bool reset)
            {
                byte[] response = await ExchangeRecordedAsync(CC3DListProtocol.QueryTotalCapacity()).ConfigureAwait(false);
                uint capacity = CC3DListProtocol.DecodeTotalCapacity(response, response.Length);
                response = await ExchangeRecordedAsync(CC3DListProtocol.QueryFreeCapacity()).ConfigureAwait(false);
                uint free = CC3DListProtocol.DecodeFreeCapacity(response, response.Length, capacity);
                response = await ExchangeRecordedAsync(CC3DListProtocol.QueryWritePointer(false)).ConfigureAwait(false);
                uint writePointer = CC3DListProtocol.DecodeWritePointer(response, response.Length, false, capacity);
                if (free != capacity || writePointer % 10000u != 0u || reset && writePointer != 0u)
                    throw new CC3DHostPreStartRejectedException("控制器队列中还有未完成的数据，本次操作未开始。");
                response = await ExchangeRecordedAsync(Frame(CC3DOpcode.MotorStatus, W().U16(0))).ConfigureAwait(false);
                ReadOnlyMemory<byte> payload = CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.MotorStatus, response, response.Length);
                if (payload.Length != 4 || CC3DBigEndian.ReadUInt32(payload.Span) != 0u)
                    throw new CC3DHostPreStartRejectedException("机械轴尚未停止，本次操作未开始。");
            }

            /// <summary>
            /// The frame is validated before anything is sent. The currency check then runs, and
            /// the first two hex digits are recorded as the opcode. The frame goes out on EP2 with
            /// no response read.
            /// </summary>
            internal async Task WriteRecoveryFrameAsync(string hex)
            {
                if (!IsIdleRecoveryFrame(Convert.FromHexString(hex)))
                    throw new InvalidOperationException("Invalid idle recovery frame.");
                await check(ct).ConfigureAwait(false);
                recent.Add(Convert.ToByte(hex.Substring(0, 2), 16));
                frames++;
                await transport.WriteEp2Async(Convert.FromHexString(hex), ct).ConfigureAwait(false);
            }
        }
    }
}
